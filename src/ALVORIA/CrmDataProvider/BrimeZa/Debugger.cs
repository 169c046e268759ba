/*
 * Acts as the static hub of the debug logger: it keeps global settings, hands out UserDebug
 * loggers per identity and relays log events to subscribers. The identity string comes from the
 * current HTTP user when System.Web loads and a request is active, otherwise from the
 * environment's domain and user names, with fixed labels as the last fallback. UserDebugger,
 * PluginDebugger and the specific-log-file accessors key a shared dictionary by that string, while
 * PluginDebuggerNoSandbox keys by the request's extension data object. StaticDebugger lazily wraps
 * staticUserDebug in a TaggedDebugger whose four write events are forwarded to the matching static
 * events. Every event here keeps its subscriber list with a lock-free compare-and-swap, and the
 * accessors below read and fill the logger tables under m_SyncRoot.
 */
using System;
using System.Reflection;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;

namespace ALVORIA.CrmDataProvider.BrimeZa
{
    /// <summary>
    /// Provides debugging functionality
    /// </summary>
    public static class Debugger
    {
        #region Alternate Extensions / Delegates
        /// <summary>
        /// Handlers for the text forms take the message by ref, so a subscriber can replace the
        /// text that later subscribers in the same invocation list, and the raiser's caller, then
        /// see.
        /// </summary>
        public delegate void WriteLogLineExtension(ref string msg, IDebugDataExtensionBase dbgExtensionData);
        public delegate void WriteLogLine(ref string msg);
        public delegate void WriteLogLineSource(ref string msg, object source);
        public delegate void WriteLogObjectExtension(DebugLine msg, IDebugDataExtensionBase dbgExtensionData);
        public delegate void WriteLogObject(DebugLine msg);

        /// <summary>
        /// Backing fields for the events below; null means no subscribers, and each raiser copies
        /// its field into a local before testing it.
        /// </summary>
        private static WriteLogLineExtension m_OnStaticWriteLogLineExtension;
        private static WriteLogLine m_OnStaticWriteLogLine;
        private static WriteLogLineSource m_OnStaticWriteLogLineSource;

        private static WriteLogObjectExtension m_OnStaticWriteLogObjectExtension;
        private static WriteLogObject m_OnStaticWriteLogObject;
        private static WriteLogObject m_OnLogObjectCollectorEvent;
        private static WriteLogObjectExtension m_OnLogObjectExtensionCollectorEvent;


        /// <summary>
        /// Subscribing builds a new combined delegate from a snapshot and publishes it only if the
        /// field still holds that snapshot. If another thread changed it first, CompareExchange
        /// returns the newer value and the loop retries with it, so concurrent adds and removes are
        /// not lost and no lock is taken.
        /// </summary>
        public static event WriteLogLineExtension OnStaticWriteLogLineExtension
        {
            add
            {
                WriteLogLineExtension comparand = m_OnStaticWriteLogLineExtension;
                WriteLogLineExtension previous;
                do
                {
                    previous = comparand;
                    WriteLogLineExtension updated = (WriteLogLineExtension)Delegate.Combine(previous, value);
                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogLineExtension>(ref m_OnStaticWriteLogLineExtension, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }
            // Uses the same retry loop with Delegate.Remove; removing a handler that is not
            // subscribed leaves the list unchanged, and removing the last one sets the field back
            // to null.
            remove
            {
                WriteLogLineExtension comparand = m_OnStaticWriteLogLineExtension;
                WriteLogLineExtension previous;
                do
                {
                    previous = comparand;
                    WriteLogLineExtension updated = (WriteLogLineExtension)Delegate.Remove(previous, value);

                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogLineExtension>(ref m_OnStaticWriteLogLineExtension, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }

        }

        /// <summary>
        /// Same compare-and-swap subscription as OnStaticWriteLogLineExtension; StaticDebugger's
        /// plain text output reaches these handlers through RaiseStaticWriteLogLine.
        /// </summary>
        public static event WriteLogLine OnStaticWriteLogLine
        {
            add
            {
                WriteLogLine comparand = m_OnStaticWriteLogLine;
                WriteLogLine previous;
                do
                {
                    previous = comparand;
                    WriteLogLine updated = (WriteLogLine)Delegate.Combine(previous, value);
                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogLine>(ref m_OnStaticWriteLogLine, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }
            remove
            {
                WriteLogLine comparand = m_OnStaticWriteLogLine;
                WriteLogLine previous;
                do
                {
                    previous = comparand;
                    WriteLogLine updated = (WriteLogLine)Delegate.Remove(previous, value);

                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogLine>(ref m_OnStaticWriteLogLine, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }

        }
        /// <summary>
        /// Same compare-and-swap subscription as the events above; this file has no raiser for it.
        /// </summary>
        public static event WriteLogLineSource OnStaticWriteLogLineSource
        {
            add
            {
                WriteLogLineSource comparand = m_OnStaticWriteLogLineSource;
                WriteLogLineSource previous;
                do
                {
                    previous = comparand;
                    WriteLogLineSource updated = (WriteLogLineSource)Delegate.Combine(previous, value);
                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogLineSource>(ref m_OnStaticWriteLogLineSource, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }
            remove
            {
                WriteLogLineSource comparand = m_OnStaticWriteLogLineSource;
                WriteLogLineSource previous;
                do
                {
                    previous = comparand;
                    WriteLogLineSource updated = (WriteLogLineSource)Delegate.Remove(previous, value);

                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogLineSource>(ref m_OnStaticWriteLogLineSource, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }

        }

        /// <summary>
        /// Same compare-and-swap subscription; RaiseStaticWriteLogObjectExtension passes each
        /// DebugLine from StaticDebugger here together with its extension data.
        /// </summary>
        public static event WriteLogObjectExtension OnStaticWriteLogObjectExtension
        {
            add
            {
                WriteLogObjectExtension comparand = m_OnStaticWriteLogObjectExtension;
                WriteLogObjectExtension previous;
                do
                {
                    previous = comparand;
                    WriteLogObjectExtension updated = (WriteLogObjectExtension)Delegate.Combine(previous, value);
                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogObjectExtension>(ref m_OnStaticWriteLogObjectExtension, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }
            remove
            {
                WriteLogObjectExtension comparand = m_OnStaticWriteLogObjectExtension;
                WriteLogObjectExtension previous;
                do
                {
                    previous = comparand;
                    WriteLogObjectExtension updated = (WriteLogObjectExtension)Delegate.Remove(previous, value);

                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogObjectExtension>(ref m_OnStaticWriteLogObjectExtension, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }
        }

        /// <summary>
        /// Same compare-and-swap subscription; subscribers receive the DebugLine object itself
        /// rather than its rendered text.
        /// </summary>
        public static event WriteLogObject OnStaticWriteLogObject
        {
            add
            {
                WriteLogObject comparand = m_OnStaticWriteLogObject;
                WriteLogObject previous;
                do
                {
                    previous = comparand;
                    WriteLogObject updated = (WriteLogObject)Delegate.Combine(previous, value);
                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogObject>(ref m_OnStaticWriteLogObject, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }
            remove
            {
                WriteLogObject comparand = m_OnStaticWriteLogObject;
                WriteLogObject previous;
                do
                {
                    previous = comparand;
                    WriteLogObject updated = (WriteLogObject)Delegate.Remove(previous, value);

                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogObject>(ref m_OnStaticWriteLogObject, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }
        }

        /// <summary>
        /// Same compare-and-swap subscription; it is raised through
        /// Debugger_OnLogObjectCollectorEvent, not by StaticDebugger.
        /// </summary>
        public static event WriteLogObject OnLogObjectCollectorEvent
        {
            add
            {
                WriteLogObject comparand = m_OnLogObjectCollectorEvent;
                WriteLogObject previous;
                do
                {
                    previous = comparand;
                    WriteLogObject updated = (WriteLogObject)Delegate.Combine(previous, value);
                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogObject>(ref m_OnLogObjectCollectorEvent, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }
            remove
            {
                WriteLogObject comparand = m_OnLogObjectCollectorEvent;
                WriteLogObject previous;
                do
                {
                    previous = comparand;
                    WriteLogObject updated = (WriteLogObject)Delegate.Remove(previous, value);

                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogObject>(ref m_OnLogObjectCollectorEvent, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }
        }

        /// <summary>
        /// Same compare-and-swap subscription; it is raised through
        /// Debugger_OnLogObjectExtensionCollectorEvent.
        /// </summary>
        public static event WriteLogObjectExtension OnLogObjectExtensionCollectorEvent
        {
            add
            {
                WriteLogObjectExtension comparand = m_OnLogObjectExtensionCollectorEvent;
                WriteLogObjectExtension previous;
                do
                {
                    previous = comparand;
                    WriteLogObjectExtension updated = (WriteLogObjectExtension)Delegate.Combine(previous, value);
                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogObjectExtension>(ref m_OnLogObjectExtensionCollectorEvent, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }
            remove
            {
                WriteLogObjectExtension comparand = m_OnLogObjectExtensionCollectorEvent;
                WriteLogObjectExtension previous;
                do
                {
                    previous = comparand;
                    WriteLogObjectExtension updated = (WriteLogObjectExtension)Delegate.Remove(previous, value);

                    comparand = System.Threading.Interlocked.CompareExchange<WriteLogObjectExtension>(ref m_OnLogObjectExtensionCollectorEvent, updated, previous);
                }
                while ((object)comparand != (object)previous);
            }
        }


        #endregion

        #region Properties
        /// <summary>
        /// Determines the maximum age that a log file should potentially remain onsite.  Default is 30 days.
        /// </summary>
        public static int MaximumZipFileAgeInDays = 30;

        /// <summary>
        /// Determines the search option used to delete old Zip files.  Default is
        /// top directory.
        /// </summary>
        public static SearchOption DeleteOldZipFilesSearchOption = SearchOption.TopDirectoryOnly;
        /// <summary>
        /// Single lock shared by directory creation, StaticDebugger setup, Identity and every
        /// logger accessor below; these call into one another while holding it, which works because
        /// Monitor locks are reentrant.
        /// </summary>
        private static object m_SyncRoot = new object();
        /// <summary>
        /// Off by default; while false, CreateDirectoryTree and the DebugFolderLocation setter
        /// write no tracing of their own.
        /// </summary>
        private static bool m_DebuggingIsActive = false;

        /// <summary>
        /// Defaults to true, so a failure in CreateDirectoryTree reaches its caller, including the
        /// DebugFolderLocation setter, which then keeps the old folder.
        /// </summary>
        private static bool m_ThrowOnException = true;

        private static bool m_FullStackTrace = false;

        private static bool m_RestrictToTempFolder;
        private static string m_GuidIdentifier = Guid.Empty.ToString();

        /// <summary>
        /// Loggers keyed by Identity, sometimes with a GUID or file-name suffix; an entry is
        /// created on the first lookup of its key and returned on every later one.
        /// </summary>
        internal static Dictionary<string, UserDebug> userDebuggers
            = new Dictionary<string, UserDebug>();
        /// <summary>
        /// One UserDebug per request's extension data, held only as long as that data lives.
        /// </summary>
        private static ConditionalWeakTable<IDebugDataExtensionBase, UserDebug> requestDebuggers
            = new ConditionalWeakTable<IDebugDataExtensionBase, UserDebug>();
        /// <summary>
        /// Logger behind StaticDebugger; the static constructor gives it the identity StaticDebug
        /// before any other member runs.
        /// </summary>
        internal static UserDebug staticUserDebug 
            = new UserDebug(@"ExceptionWhileSandboxed");


        /// <summary>
        /// Built on the first read of StaticDebugger and reused for every later read.
        /// </summary>
        internal static TaggedDebugger taggedStaticDebugger = null;

        /// <summary>
        /// Cached result of loading System.Web; while it stays null, Identity's HTTP lookup fails
        /// inside its try block and falls back to environment names.
        /// </summary>
        internal static Assembly principalAssembly = null;
        private static string m_DebugFolderLocation = null;
        public static bool DebugToTempOnNoFolder = false;

        /// <summary>
        /// Reflection handles for Environment.UserDomainName and Environment.UserName, fetched on
        /// first use by the properties below.
        /// </summary>
        private static PropertyInfo userDomainProperty = null;
        private static PropertyInfo userNameProperty = null;
        private static int maxDebugLineSize = 0;

        /// <summary>
        /// May be used to identify the debug level explicitly by the application
        /// </summary>
        private static eDebugTarget debugtarget = eDebugTarget.eEvent | eDebugTarget.eFile;
        /// <summary>
        /// Default depth of 2; read and written only through StackTraceLogDepth.
        /// </summary>
        private static int stackTraceLogDepth = 2;
        private static bool m_FetchDebuggingIsActive = false;

        /// <summary>
        /// Runs before Debugger is first used. It defaults the folder to a Debug directory under
        /// the system temp path and creates it when missing. If that throws, the folder becomes the
        /// executing assembly's directory. If that also throws, the folder keeps whatever was
        /// assigned before the failure.
        /// </summary>
        static Debugger()
        {
            staticUserDebug.SetIdentity(@"StaticDebug");
            try
            {
                // The backing field is always null here, because field initializers run before
                // this body, so the temp default is always attempted.
                if (DebugFolderLocation == null)
                {
                    m_DebugFolderLocation = Path.Combine(Path.GetTempPath(), @"Debug");
                    if (!Directory.Exists(m_DebugFolderLocation))
                    {
                        Directory.CreateDirectory(m_DebugFolderLocation);
                    }
                }
            }
            catch
            {
                try
                {
                    m_DebugFolderLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the debug target type
        /// </summary>
        /// <remarks>
        /// May be used to identify the debug level explicitly by the application
        /// </remarks>
        /// <seealso cref="eDebugTarget"/>     
        public static eDebugTarget Debugtarget
        {
            get { return debugtarget; }
            set { debugtarget = value; }
        }

        /// <summary>
        /// Setting determines the depth of stacktraces that may be used in debug statements 
        /// and output to either the event log or the log file.
        /// </summary>
        /// <remarks>Default is 2.</remarks>
        public static int StackTraceLogDepth
        {
            get { return Debugger.stackTraceLogDepth; }
            set { Debugger.stackTraceLogDepth = value; }
        }
        /// <summary>
        /// When true, the DebugFolderLocation setter ignores every assignment, so the folder stays
        /// as the static constructor or an earlier assignment left it.
        /// </summary>
        public static bool RestrictToTempFolder
        {
            get
            {
                return m_RestrictToTempFolder;
            }
            set
            {
                m_RestrictToTempFolder = value;
            }
        }
        private static Assembly m_AlternateEntryPoint = null;
        /// <summary>
        /// Will assist in finding the real calling assembly in cases of plug-ins
        /// </summary>
        public static Assembly AlternateEntryAssembly
        {
            get { return m_AlternateEntryPoint; }
            set { m_AlternateEntryPoint = value; }
        }

        /// <summary>
        /// Can be replaced through SetSettings; the DebugFolderLocation setter clears its string
        /// collection whenever the folder actually changes.
        /// </summary>
        private static DebugSettings m_Settings = new DebugSettings();

        internal static DebugSettings GetSettings() { return m_Settings; }
        internal static void SetSettings(DebugSettings st) { m_Settings = st; }

        /// <summary>
        /// Configures the Debug Logger to throw any exception generated while writing a debug statement.
        /// </summary>
        public static bool ThrowOnException
        {
            get { return m_ThrowOnException; }
            set { m_ThrowOnException = value; }
        }

        /// <summary>
        /// The Environment.Tracestacktrace does not provide deep enough diagnostics for some uses.
        /// This setting allows developers to explicitly make a choice to go deeper or not
        /// </summary>
        public static bool FullStackTrace
        {
            get { return m_FullStackTrace; }
            set { m_FullStackTrace = value; }
        }

        /// <summary>
        /// Configures the root folder where the debug information should be located
        /// </summary>
        /// <remarks>
        /// This does not include the specific Assembly or User information.
        /// </remarks>
        public static string DebugFolderLocation
        {
            get { return m_DebugFolderLocation; }
            set
            {
                // Assigning the current value does nothing. A new value is announced through
                // StaticDebugger while the old folder is still in place, its directory tree is
                // created, and the settings collection is cleared; only after all of that is the
                // path stored. If CreateDirectoryTree throws, the assignment is abandoned.
                if (m_RestrictToTempFolder) { return; }
                if (value != Debugger.DebugFolderLocation)
                {
                    if (Debugger.DebuggingIsActive)
                    {
                        StaticDebugger.Information(@"DebugFolderLocation changed to " + value);
                    }

                    if (!Directory.Exists(value))
                    {
                        if (Debugger.DebuggingIsActive)
                        {
                            StaticDebugger.Information(@"DebugFolder does not exist.  Ensuring it exists.");
                        }
                        Debugger.CreateDirectoryTree(value);
                    }

                    if (m_DebugFolderLocation != value)
                    {
                        GetSettings().getStringCollection().Clear();
                    }

                    m_DebugFolderLocation = value;
                }

            }
        }

        /// <summary>
        /// Walks the path from its root one component at a time and creates each missing directory,
        /// all under m_SyncRoot. Tracing starts only when debugging is active and disableDebug is
        /// false. On failure it logs the exception chain, then rethrows if ThrowOnException is set
        /// and otherwise returns normally.
        /// </summary>
        [MethodName(@"CreateDirectoryTree")]
        /// <summary>
        /// Ensures that the File Path of a complete file path exists before permitting file writes to it
        /// </summary>
        /// <param name="inPath">A File Path string</param>
        /// <param name="disableDebug">Set to true to disable messaging/logging</param>
        public static void CreateDirectoryTree(string inPath, bool disableDebug = false)
        {
            lock (m_SyncRoot)
            {

                IDebugger debugger = null;


                if (!disableDebug)
                {
                    if (Debugger.DebuggingIsActive)
                    {
                        debugger = UserDebugger.StartMemberDebugging(@"CreateDirectoryTree", (string)null);
                    }
                }


                try
                {
                    string[] dirComponents = null;
                    string dirName;

                    // For C:\Logs\App the root is C:\ and the parts are Logs and App, giving
                    // C:\Logs and then C:\Logs\App. A path with no backslash has IndexOf -1, so
                    // the root is empty and the whole string is the only part.
                    dirComponents = inPath.Substring(inPath.IndexOf(@"\") + 1).Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                    dirName = inPath.Substring(0, inPath.IndexOf(@"\") + 1);
                    // UNC paths keep the server in the root: for \\srv\share\Logs the search
                    // starts past the leading pair, so the root is \\srv\ and the parts are share
                    // and Logs.
                    if (inPath.StartsWith(@"\\"))
                    {

                        dirComponents = inPath.Substring(inPath.IndexOf(@"\", 2) + 1).Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                        dirName = inPath.Substring(0, inPath.IndexOf(@"\", 2) + 1);
                    }


                    foreach (string subdir in dirComponents)
                    {
                        // Each step builds on the previous one, so parents always exist before
                        // their children are created.
                        dirName = Path.Combine(dirName, subdir);

                        if (!Directory.Exists(dirName))
                        { Directory.CreateDirectory(dirName); }
                    }

                    if ((Debugger.DebuggingIsActive) && (debugger != null))
                    { debugger.Information(@"Assured Directory Exists"); }
                }
                catch (Exception e)
                {
                    // Logs the exception, then each nested inner exception from outermost to
                    // innermost, and records the outer one as the tracer's last exception.
                    if ((Debugger.DebuggingIsActive)     && (debugger != null))
                    {
                        # region "Exception Block"
                        debugger.Error(e);

                        Exception ie = e.InnerException;
                        while (ie != null)
                        {
                            debugger.InnerError(ie);
                            ie = ie.InnerException;
                        }

                        debugger.LastException = e;
                        # endregion
                    }


                    // When set, the caller receives the exception after the finally block has
                    // closed tracing; otherwise execution goes on to the message below and the
                    // method returns.
                    if (Debugger.ThrowOnException) { throw e; }


                    if ((Debugger.DebuggingIsActive) && (debugger != null))
                    { debugger.Information(@"This directory, or its subdirectories, already exists."); }
                }
                finally
                {
                    // Closes the member tracing opened above on success, on a swallowed failure
                    // and on a rethrow alike.
                    if ((Debugger.DebuggingIsActive) && (debugger != null))
                    {
                        debugger.StopMemberDebugging();
                    }
                }
            }
        }

        private static string m_Extension = @"log";
        /// <summary>
        /// The extension of the log files, without its dot.  Default is log.
        /// </summary>
        public static string Extension
        {
            get { return m_Extension; }
            set { m_Extension = value; }
        }

        /// <summary> A property to assist with testing </summary>
        public static string StaticDebugFileName
        {
            get { return staticUserDebug.DebugFileName; }
            set { staticUserDebug.DebugFileName = value; }
        }

        public static void Debugger_OnLogObjectCollectorEvent(DebugLine msg)
        {
            // Each raiser reads its field once, so a subscriber removed meanwhile on another
            // thread can't leave a null to invoke.
            WriteLogObject handler = m_OnLogObjectCollectorEvent;
            if (handler != null)
            {
                handler(msg);
            }
        }

        /// <summary>
        /// Passes the line and its extension data unchanged to every collector subscriber, reading
        /// the field once as the raiser above does.
        /// </summary>
        public static void Debugger_OnLogObjectExtensionCollectorEvent(DebugLine msg, IDebugDataExtensionBase dbgExtensionData)
        {
            WriteLogObjectExtension handler = m_OnLogObjectExtensionCollectorEvent;
            if (handler != null)
            {
                handler(msg, dbgExtensionData);
            }
        }

        /// <summary>
        /// Property returns an IStaticDebugger interface that may be used to Debug output without
        /// having to a) worry about the currently/last method your debugging w/in/from or b) needing
        /// to post a method name to the trace statement record.
        /// </summary>
        public static IStaticDebugger StaticDebugger
        {
            // Builds the TaggedDebugger once under the lock, so concurrent first reads share one
            // instance and its four handlers are attached only once.
            get
            {
                lock (m_SyncRoot) // in case code already holds lock
                {
                    if (taggedStaticDebugger == null)
                    {
                        taggedStaticDebugger = new TaggedDebugger(staticUserDebug, 0, false);
                        taggedStaticDebugger.MethodName = @"StaticDebugger";
                        // Linking the instance events to the Raise methods below is what makes the
                        // static OnStaticWriteLog events fire for output written through
                        // StaticDebugger.
                        taggedStaticDebugger.OnWriteLogLine += RaiseStaticWriteLogLine;
                        taggedStaticDebugger.OnWriteLogLineExtension += RaiseStaticWriteLogLineExtension;
                        taggedStaticDebugger.OnWriteLogObject += RaiseStaticWriteLogObject;
                        taggedStaticDebugger.OnWriteLogObjectExtension += RaiseStaticWriteLogObjectExtension;
                    }

                    return taggedStaticDebugger;
                }
            }

        }

        /// <summary>
        /// Each Raise method snapshots its backing field before testing it for null, the same way
        /// the collector raisers do.
        /// </summary>
        private static void RaiseStaticWriteLogObjectExtension(DebugLine msg, IDebugDataExtensionBase dbgExtensionData)
        {
            WriteLogObjectExtension handler = m_OnStaticWriteLogObjectExtension;
            if (handler != null)
            {
                handler(msg, dbgExtensionData);
            }
        }

        /// <summary>
        /// The ref is passed straight through, so edits made by subscribers reach the
        /// TaggedDebugger that raised the event.
        /// </summary>
        private static void RaiseStaticWriteLogLineExtension(ref String msg, IDebugDataExtensionBase dbgExtensionData)
        {
            WriteLogLineExtension handler = m_OnStaticWriteLogLineExtension;
            if (handler != null)
            {
                handler(ref msg, dbgExtensionData);
            }
        }

        private static void RaiseStaticWriteLogObject(DebugLine msg)
        {
            WriteLogObject handler = m_OnStaticWriteLogObject;
            if (handler != null)
            {
                handler(msg);
            }
        }

        private static void RaiseStaticWriteLogLine(ref String msg)
        {
            WriteLogLine handler = m_OnStaticWriteLogLine;
            if (handler != null)
            {
                handler(ref msg);
            }
        }

        /// <summary>
        /// Looked up by reflection on first read and cached; Identity calls GetValue on it with
        /// null because the property is static.
        /// </summary>
        public static PropertyInfo UserDomainProperty
        {
            get
            {
                if (userDomainProperty == null)
                { userDomainProperty = typeof(Environment).GetProperty(@"UserDomainName", BindingFlags.Static | BindingFlags.Public); }
                return userDomainProperty;
            }
        }

        public static PropertyInfo UserNameProperty
        {
            get
            {
                if (userNameProperty == null)
                { userNameProperty = typeof(Environment).GetProperty(@"UserName", BindingFlags.Static | BindingFlags.Public); }
                return userNameProperty;
            }
        }

        /// <summary>
        /// [internal] Retrieves the developer user identity
        /// </summary>
        /// <remarks>
        /// Note:  Should be named 'userIdentity' 
        /// </remarks>
        public static string Identity
        {
            // Tries these sources in order: the current HTTP user's name, then domain_user from
            // the environment, then the user name alone, then a fixed label. Any failure that
            // escapes these steps returns UnknownIdentity.
            get
            {
                lock (m_SyncRoot)
                {
                    try
                    {
                        IPrincipal principal = null;
                        string identityStr = string.Empty;

                        try
                        {
                            // A failed load is swallowed and leaves the field null, so loading is
                            // tried again on every call until it succeeds.
                            if (principalAssembly == null)
                            {
                                principalAssembly = Assembly.Load(@"System.Web");
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            // Any failure in this lookup, including a null principalAssembly,
                            // leaves principal null and falls through to the environment names.
                            Type hcType = principalAssembly.GetType(@"System.Web.HttpContext", false);
                            if (hcType != null)
                            {
                                PropertyInfo hcProperty = hcType.GetProperty("Current", BindingFlags.Static | BindingFlags.Public);
                                object hc = hcProperty.GetValue(null, null);

                                // HttpContext.Current is null outside a request, which also leads
                                // to the environment names.
                                if (hc != null)
                                {
                                    hcProperty = hcType.GetProperty(@"User", BindingFlags.Instance | BindingFlags.Public);
                                    principal = (IPrincipal)hcProperty.GetValue(hc, null);
                                }
                            }
                        }
                        catch
                        { }

                        if (principal != null)
                        { identityStr = principal.Identity.Name.Replace('\\', '_'); }
                        else
                        {
                            try
                            { identityStr = (UserDomainProperty.GetValue(null, null).ToString()) + @"_" + UserNameProperty.GetValue(null, null); }
                            catch
                            {
                                try
                                { identityStr = (UserNameProperty.GetValue(null, null)).ToString(); }
                                catch
                                {
                                    try
                                    {
                                        // Reached only when no user name can be read; the label
                                        // depends only on whether that type name resolves in the
                                        // executing assembly.
                                        Type exType = System.Reflection.Assembly.GetExecutingAssembly().GetType("ALVORIA.CrmDataProvider.Debugger.Debugger");

                                        if (exType != null)
                                        {
                                            identityStr= (@"Sandbox");
                                        }
                                        else
                                        {
                                            identityStr = (@"HostedIISDefault"); 
                                        }

                                    }
                                    catch
                                    {
                                        identityStr = (@"HostedIISDefault"); 
                                    }
                                }
                                
                            }
                        }

                        return identityStr;
                    }
                    catch
                    {
                        return @"UnknownIdentity";
                    }
                }
            }
        }

        /// <summary>
        /// [internal] Returns the UserDebug object associated with the Developers identity
        /// </summary>
        public static UserDebug UserDebugger
        {
            // Returns one UserDebug per identity, created on first use and then returned for every
            // later call from the same identity.
            get
            {
                lock (m_SyncRoot)
                {
                    // Identity takes m_SyncRoot again; that is allowed because the lock is
                    // reentrant.
                    string identity = Identity;
                    if (!userDebuggers.ContainsKey(identity))
                    {
                        UserDebug udb = new UserDebug();
                        userDebuggers.Add(identity, udb);
                    }

                    return userDebuggers[identity];
                }
            }
        }

        /// <summary>
        /// Shares keys with UserDebugger, so inParams matters only when this call is the first for
        /// its identity; later calls return the existing logger whatever they pass.
        /// </summary>
        public static UserDebug UserDebuggerSource(Object inParams)
        {
            lock (m_SyncRoot)
            {
                string identity = Identity;
                if (!userDebuggers.ContainsKey(identity))
                {
                    UserDebug udb = new UserDebug(inParams);
                    userDebuggers.Add(identity, udb);
                }

                return userDebuggers[identity];
            }
        }

        /// <summary>
        /// [public] Returns a UserDebug Object based on Plugin Instance GUID
        /// </summary>
        /// <param name="inInstanceDelimiter">Guid</param>
        /// <param name="source">object</param>
        public static UserDebug PluginDebugger(Guid inInstanceDelimiter, Object source)
        {
            lock (m_SyncRoot)
            {
                // The key is the identity plus the GUID's default hyphenated text, so each plugin
                // instance gets its own logger; the GUID is also stored as the logger's Tag.
                string identity = Identity + @"_" + inInstanceDelimiter.ToString();
                if (!userDebuggers.ContainsKey(identity))
                {
                    UserDebug udb = new UserDebug(source);
                    udb.Tag = inInstanceDelimiter;
                    userDebuggers.Add(identity, udb);
                }

                return userDebuggers[identity];
            }
        }

        /// <summary>
        /// Shares keys with the overload above, so whichever of the two runs first for a GUID
        /// decides whether the logger was built with a source.
        /// </summary>
        public static UserDebug PluginDebugger(Guid inInstanceDelimiter)
        {
            lock (m_SyncRoot)
            {
                string identity = Identity + @"_" + inInstanceDelimiter.ToString();
                if (!userDebuggers.ContainsKey(identity))
                {
                    UserDebug udb = new UserDebug();
                    udb.Tag = inInstanceDelimiter;
                    userDebuggers.Add(identity, udb);
                }

                return userDebuggers[identity];
            }
        }

        /// <summary>
        /// Sets up a UserDebugger without using the Sandbox.
        /// </summary>
        /// <param name="inDebugExtensionBase">
        /// Use this to ensure your log file reflects the same
        /// file name as you extension.
        /// </param>
        public static UserDebug PluginDebuggerNoSandbox(IDebugDataExtensionBase inDebugExtensionBase)
        {
            lock (m_SyncRoot)
            {
                // Kept with the extension data, so one request keeps one logger no matter how
                // often this is called, and the logger goes when the request does.
                string identity = Identity+@"_"+inDebugExtensionBase.LocalRequestID.ToString();
                UserDebug udb;
                // The identity is applied only when the logger is created, and this logger is kept
                // in requestDebuggers rather than userDebuggers. A null argument fails at
                // LocalRequestID before the table is consulted.
                if (!requestDebuggers.TryGetValue(inDebugExtensionBase, out udb))
                {
                    udb = new UserDebug(string.Empty,inDebugExtensionBase);
                    udb.SetIdentity(identity);
                    requestDebuggers.Add(inDebugExtensionBase, udb);
                }

                return udb;
            }
        }

        public static UserDebug UserDebuggerWithSpecificLogFile(string logFileName)
        {
            lock (m_SyncRoot)
            {
                string identity = Identity;
                // The file name is appended with no separator, so DOMAIN_user and app.log give the
                // key DOMAIN_userapp.log, which also becomes the logger's identity.
                identity += logFileName; 
                if (!userDebuggers.ContainsKey(identity))
                {
                    UserDebug udb = new UserDebug(logFileName);
                    udb.SetIdentity(identity); 
                    userDebuggers.Add(identity, udb);
                }

                return userDebuggers[identity];
            }
        }

        /// <summary>
        /// UserDebuggerWithSpecificLogFileNoSandbox
        /// </summary>
        /// <param name="logFileName"></param>
        /// <param name="inDbgExtensionBase">
        /// Use this to ensure your log file reflects the same
        /// file name as you extension.
        /// </param>
        public static UserDebug UserDebuggerWithSpecificLogFileNoSandbox(string logFileName, IDebugDataExtensionBase inDbgExtensionBase)
        {
            // Uses the same key as UserDebuggerWithSpecificLogFile, so for a given name the first
            // of the two to run decides whether the logger carries extension data.
            lock (m_SyncRoot)
            {
                string identity = Identity;
                identity += logFileName; 
                if (!userDebuggers.ContainsKey(identity))
                {
                    UserDebug udb = new UserDebug(logFileName, inDbgExtensionBase);
                    udb.SetIdentity(identity); 
                    userDebuggers.Add(identity, udb);
                }

                return userDebuggers[identity];
            }
        }
        /// <summary>
        /// Maximum size of a debug line.  A zero disables this message truncation. Default is Zero.
        /// </summary>
        public static int MaxDebugLineSize
        {
            get
            {
                return maxDebugLineSize;
            }
            set
            {
                maxDebugLineSize = value;
            }
        }

        /// <summary>
        /// Gate for this class's own tracing: CreateDirectoryTree and the DebugFolderLocation
        /// setter check it before writing anything.
        /// </summary>
        public static bool DebuggingIsActive
        {
            get { return m_DebuggingIsActive; }
            set { m_DebuggingIsActive = value; }
        }
        public static bool FetchDebuggingIsActive
        {
            get { return m_FetchDebuggingIsActive; }
            set { m_FetchDebuggingIsActive = value; }
        }

        #endregion
        #region Debugging Helper Functions

        /// <summary>
        /// Both overloads forward to ZipFunctions and return its result unchanged.
        /// </summary>
        internal static bool ZipLogFile(string ofFile)
        {
            return ZipFunctions.ZipLogFile(ofFile);
        }
        internal static bool ZipLogFile(string ofFile, bool addDateToZipFileName)
        {
            return ZipFunctions.ZipLogFile(ofFile, addDateToZipFileName);
        }

        #region ENUMS
        /// <summary>Debugging message type constants</summary>
        public enum eMsgType
        {
            /// <summary>
            /// Member names are written into each DebugLine's MessageType column, padded with
            /// underscores to 12 characters.
            /// </summary>
            Information,
            Error,
            InnerError,
            StartBlock,
            EndBlock,
            StackTrace,
            Exception,
            LegacyDebug,
            Static
        }

        #endregion

        /// <summary>
        /// Flags combine bitwise; the default target, eEvent together with eFile, has the value 3.
        /// </summary>
        [Flags]
        public enum eDebugTarget
        {
            eEvent = 0x01,
            eFile = 0x02,
            eObjectEvent = 0x04
        }

        #endregion 

    }

    #region Attributes

    /// <summary>
    /// Carries a fixed name string, as on CreateDirectoryTree; ToString returns that name
    /// unchanged.
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Method | AttributeTargets.Property |
                              AttributeTargets.Class | AttributeTargets.Constructor |
                              AttributeTargets.Enum)]
    public class MethodName : Attribute
    {
        private string m_Name;
        public MethodName(string name)
        {
            m_Name = name;
        }
        public string Name
        {
            get { return m_Name; }
        }
        public override string ToString()
        {
            return Name;
        }
    }

    #endregion

}
