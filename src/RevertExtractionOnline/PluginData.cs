/*
 * Carries per-run state for a workflow activity: the organization service, workflow context,
 * tracer, debugger, execution context, and two string settings named for home realm and ADFS. It
 * also holds buffers for debug text and critical-exception text. The organization service is fixed
 * at construction; the other members are public fields or settable properties that the creating
 * code fills in. Each instance gets its own request id and a zero-padded start tick when it is
 * created.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using ALVORIA.CrmDataProvider.BrimeZa;
using System.Text;


namespace RevertExtractionOnline
{
    public class PluginData: IDebugDataExtensionBase
    {
        public ITracingService ITracing;
        public int logfilecounter =0;
        public IWorkflowContext context;
        public bool filedebugging = false;
        public IDebugger IDebug;
        public StringBuilder debugmessage = new StringBuilder();
        public System.Activities.CodeActivityContext ExecutionContext;
        public Guid UserId;  // Performing Application User id

        /// <summary>
        /// Set once per instance at construction; RequestID and LocalRequestID both read this same
        /// field.
        /// </summary>
        public Guid localRequestID = Guid.NewGuid();
        private IOrganizationService localService;  // Organization Service stored in private variable
        private String localOrgName;  // Organization name stored in private variable
        public string filedebuggingpath = string.Empty;
        /// <summary>
        /// Ticks padded with leading zeros to 20 characters, so values of different digit counts
        /// compare in numeric order as text. For example, 12345 becomes "00000000000000012345".
        /// </summary>
        public string startingtick = DateTime.Now.Ticks.ToString().PadLeft(20).Replace(' ', '0');
        public StringBuilder criticalExceptions = new StringBuilder();
        public string productName = "Revert_Extraction_OnlinePlugin";
        public string pluginName = "ALVORIA.CrmDataProvider.BrimeZa.RevertExtractionOnline";
        public string SharePointHomeRealmAdfs = string.Empty;
        public string SharePointAuthAdfs = string.Empty;
        private RevertExtractionOnlineWorkflow m_ActiveWorkflowInstance;

        public PluginData(IOrganizationService inService)
        {
            // Service has a private setter, and in this class only the constructor assigns it.
            this.Service = inService;
        }

        //Organization Service name - Private variable with public accessor
        public IOrganizationService Service
        {
            get { return localService; }
            private set { localService = value; }
        }

        public Guid RequestID
        {
            get { return localRequestID; }
        }

        //Organization Name - Private variable with public accessor
        public string OrgName
        {
            get { return localOrgName; }
            set { localOrgName = value; }
        }

        public RevertExtractionOnlineWorkflow ActiveWorkflowInstance
        {
            get { return m_ActiveWorkflowInstance; }
            set { m_ActiveWorkflowInstance = value; }
        }

        /// <summary>
        /// Reads and writes the public logfilecounter field, so the property and the field always
        /// hold the same count.
        /// </summary>
        public int LogFileCounter
        {
            get { return this.logfilecounter; }
            set { this.logfilecounter = value; }
        }

        /// <summary>
        /// Returns the same StringBuilder instance each time, so callers append to one shared
        /// buffer rather than a copy.
        /// </summary>
        public StringBuilder DebugMessage
        {
            get { return debugmessage;  }
        }

        public Guid LocalRequestID
        {
            get { return localRequestID; }
        }
    }
}
