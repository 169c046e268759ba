// Does the CRM platform's part for the workflow step, with the stand-ins, and runs the helper
// library's jobs on the user's input.
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ALVORIA.CrmDataProvider.BrimeZa;
using ALVORIA.Plugins;
using CrmPlatform;
using DownloadBackup;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using RevertExtractionOnline;

namespace Example
{
    /// <summary>
    /// Command-line front end for the workflow step and the helper library. Each command that needs
    /// a CRM builds a fresh in-memory OrganizationService. Static settings, such as the sign-in
    /// address and Debugger's settings, are the only state that outlives one call.
    /// </summary>
    public static class Program
    {
        private const string Usage = @"usage:
  Example.exe revert [--sts <sign-in url>] [--backup-share <folder>] <annotation file name> <document location> [Name=Value ...]
  Example.exe log <folder> <log file name> <message> ...
  Example.exe productlog <Enable_Logging value> <message> ...
  Example.exe compress <text>";

        public static int Main(string[] args)
        {
            // FirstOrDefault gives null when there are no arguments. Null matches no command, so
            // the call falls through to the usage text and exit code 2.
            var command = args.FirstOrDefault();
            if (command == "revert")
            {
                return Revert(args.Skip(1).ToList());
            }
            if (command == "log" && args.Length >= 3)
            {
                Log(args[1], args[2], args.Skip(3), Console.Out);
                return 0;
            }
            if (command == "productlog" && args.Length >= 2)
            {
                ProductLog(args[1], args.Skip(2), Console.Out);
                return 0;
            }
            if (command == "compress" && args.Length == 2)
            {
                var compressed = General.Compress(args[1]);
                Console.WriteLine("Compress:   " + compressed);
                Console.WriteLine("Decompress: " + General.Decompress(compressed));
                return 0;
            }
            Console.Error.WriteLine(Usage);
            return 2;
        }

        private static int Revert(List<string> args)
        {
            while (args.Count >= 2 && args[0].StartsWith("--"))
            {
                if (args[0] == "--sts")
                {
                    // The sign-in address is assigned through the type name, so it holds for the
                    // rest of the process, not just this run.
                    ManualADFS.office365STS = args[1];
                }
                else if (args[0] == "--backup-share")
                {
                    DownloadBackupApp.Start(args[1]);
                }
                // Unknown option names are dropped together with their value, without any message.
                args.RemoveRange(0, 2);
            }
            if (args.Count < 2 || args[0].StartsWith("--"))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            var service = new OrganizationService();
            // Any arguments after the file name and location are Name=Value settings. The email
            // must exist first because the annotation refers to its id.
            var email = AddEmail(service, args.Skip(2).ToArray());
            var annotation = AddAnnotation(service, email, args[0], args[1]);
            RunStep(service, email, Console.Out);

            var stored = service.Retrieve("annotation", annotation, new ColumnSet(true));
            Console.WriteLine();
            Console.WriteLine("filename: " + stored["filename"]);
            Console.WriteLine("alvoria_backedupexternally: " + stored["alvoria_backedupexternally"]);
            Console.WriteLine("documentbody: " + Encoding.UTF8.GetString(Convert.FromBase64String(stored["documentbody"].ToString())));
            return 0;
        }

        /// <summary>
        /// Puts an email into the CRM, with one alvoria_mso_adfs_configuration record per
        /// Name=Value, linked to the profile "AttachmentExtraction".
        /// </summary>
        public static Guid AddEmail(OrganizationService service, params string[] settings)
        {
            // One profile named AttachmentExtraction is created on every call, even when there are
            // no settings, and every setting row points at it by id.
            var profile = service.Create(new Entity("alvoria_mso_adfs_profile") { ["alvoria_name"] = "AttachmentExtraction" });
            foreach (var setting in settings)
            {
                // Splitting into at most two parts keeps any later '=' in the value:
                // MSOPassword=abc== gives name MSOPassword and value abc==. A setting with no '='
                // yields one part, and reading nameValue[1] then throws IndexOutOfRangeException.
                var nameValue = setting.Split(new[] { '=' }, 2);
                service.Create(new Entity("alvoria_mso_adfs_configuration")
                {
                    ["alvoria_name"] = nameValue[0],
                    ["alvoria_value"] = nameValue[1],
                    ["alvoria_mso_adfs_profileid"] = new EntityReference("alvoria_mso_adfs_profile", profile)
                });
            }
            // The id is fixed before Create so the email's own email attribute can refer to it.
            // The service keeps a non-empty id, so the id returned is this one.
            var email = new Entity("email", Guid.NewGuid());
            email["email"] = email.ToEntityReference();
            return service.Create(email);
        }

        /// <summary>
        /// Puts into the CRM an annotation of the email as an extraction leaves it: the document
        /// body is the stub that holds the original location between ## and @@.
        /// </summary>
        public static Guid AddAnnotation(OrganizationService service, Guid email, string fileName, string location)
        {
            return service.Create(new Entity("annotation")
            {
                ["filename"] = fileName,
                ["documentbody"] = Convert.ToBase64String(Encoding.Unicode.GetBytes("The attachment was extracted to##" + location + "@@")),
                ["alvoria_backedupexternally"] = "true",
                ["email"] = new EntityReference("email", email)
            });
        }

        /// <summary>
        /// Runs the workflow step for the email as the CRM platform does.
        /// </summary>
        public static void RunStep(OrganizationService service, Guid email, TextWriter trace)
        {
            // WorkflowInvoker runs the activity synchronously on this thread, and an exception
            // from the step comes back out of Invoke. The extensions give the step tracing to
            // trace, an execution context and the service factory.
            var invoker = new WorkflowInvoker(new RevertExtractionOnlineWorkflow());
            invoker.Extensions.Add(new TracingService(trace));
            invoker.Extensions.Add(new WorkflowContext { MessageName = "ExecuteWorkflow", UserId = Guid.NewGuid() });
            invoker.Extensions.Add(new OrganizationServiceFactory(service));
            invoker.Invoke(new Dictionary<string, object> { { "EMail", new EntityReference("email", email) } });
        }

        /// <summary>
        /// Writes a start line, each message and a stop line into the named log under the folder,
        /// printing each line that reaches a subscriber, then the files under the folder.
        /// </summary>
        public static void Log(string folder, string logFileName, IEnumerable<string> messages, TextWriter output)
        {
            // Debugger's settings are static. Once set here, they hold for every later debugger in
            // the process, which is why the tests reset them between runs.
            Debugger.DebugFolderLocation = folder;
            Debugger.DebuggingIsActive = true;
            var userDebug = Debugger.UserDebuggerWithSpecificLogFile(logFileName);
            // The handler is kept in a variable so that the same delegate can be removed after the
            // stop line. A lambda written out again at removal would be a different delegate, and
            // the subscription would stay.
            Debugger.WriteLogLine print = (ref string line) => output.WriteLine(line);
            userDebug.OnWriteLogLine += print;
            var debugger = userDebug.StartMemberDebugging("log", null);
            foreach (var message in messages)
            {
                debugger.Information(message);
            }
            // The debugger is stopped before unsubscribing, so the stop line also reaches output.
            debugger.StopMemberDebugging();
            userDebug.OnWriteLogLine -= print;
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                output.WriteLine(file + " (" + new FileInfo(file).Length + " bytes)");
            }
        }

        /// <summary>
        /// A CRM that holds one Enable_Logging setting of the settings group "BrimeZa Plugins" per
        /// value.
        /// </summary>
        public static OrganizationService LoggingSettings(params string[] values)
        {
            // Each value becomes its own Enable_Logging row in one group. LoggingSettings("true",
            // "true") therefore gives two rows, which the tests use to show that ReadLogStatus
            // then returns false.
            var service = new OrganizationService();
            var group = service.Create(new Entity("alvoria_settingsgroup") { ["alvoria_name"] = "BrimeZa Plugins" });
            foreach (var value in values)
            {
                service.Create(new Entity("alvoria_globalsetting")
                {
                    ["alvoria_name"] = "Enable_Logging",
                    ["alvoria_value"] = value,
                    ["alvoria_settingsgroupid"] = new EntityReference("alvoria_settingsgroup", group)
                });
            }
            return service;
        }

        /// <summary>
        /// Collects a plugin debugger's lines in the request's PluginData and, when the CRM's
        /// Enable_Logging setting is on, stores them as product log records, then prints them.
        /// </summary>
        public static void ProductLog(string enableLogging, IEnumerable<string> messages, TextWriter output)
        {
            var service = LoggingSettings(enableLogging);
            var pd = new PluginData(service);
            var userDebug = Debugger.PluginDebuggerNoSandbox(pd);
            // Each line is appended to the DebugMessage of the debug data handed along with it.
            // WriteLogtoEntity below stores pd.DebugMessage.
            userDebug.OnWriteLogLineExtension += (ref string line, IDebugDataExtensionBase data) => data.DebugMessage.AppendLine(line);
            var debugger = userDebug.StartMemberDebugging("productlog", null);
            foreach (var message in messages)
            {
                debugger.Information(message);
            }
            // The setting is read before the debugger is stopped. When logging is off, the method
            // returns at once, so no stop line is written and no record is stored.
            if (!General.ReadLogStatus(service, debugger))
            {
                output.WriteLine("Logging is off: no product log written.");
                return;
            }
            debugger.StopMemberDebugging();
            // The tests show WriteLogtoEntity splitting the text into records of at most 100000
            // characters and emptying the builder afterwards.
            General.WriteLogtoEntity(service, pd.DebugMessage, pd.productName, pd.RequestID, pd.startingtick, pd.LogFileCounter, pd.pluginName, false);
            foreach (var record in service.RetrieveMultiple(new QueryExpression("alvoria_productlog") { ColumnSet = new ColumnSet(true) }).Entities)
            {
                output.WriteLine();
                foreach (var attribute in record.Attributes)
                {
                    output.WriteLine(attribute.Key + ": " + attribute.Value);
                }
            }
        }
    }
}
