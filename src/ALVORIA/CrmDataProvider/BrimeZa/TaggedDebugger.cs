/*
 * Builds structured log lines for one debugging session tied to a parent UserDebug object, and
 * hands each line to LogLine. LogLine sends it to string subscribers, to DebugLine subscribers and
 * to a log file, depending on the Debugger.Debugtarget flags. StartMemberDebugging writes a
 * start-block line whose header comes from a given name or from the call stack.
 * StopMemberDebugging writes an end-block line with the seconds elapsed since that start, then
 * lowers the parent's indent level. Error and InnerError go through LogException, which writes the
 * exception type, any extra information, the message, some Entity Framework details read by
 * reflection, and the stack trace. File state (current file name and bytes written) is kept in
 * Debugger.GetSettings().GetDebugEntries(), keyed by the parent's Identity, and a static lock lets
 * only one instance at a time choose, rotate or append to a file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ALVORIA.CrmDataProvider.BrimeZa
{
    /// <summary>
    /// Each instance stamps every line it builds with its own instanceID, its MethodName, the
    /// calling assembly name and the parent's Tag, so lines from different debugger instances
    /// sharing one file or one subscriber can be told apart.
    /// </summary>
    [Serializable]
    public class TaggedDebugger : IStaticDebugger, IDebugger
    {
        /// <summary>
        /// Source of Tag, LastException, DebugExtensionData, SourceParameters, DebugFileName,
        /// Identity, UserIdentity and the indent level. ParentTag and the LastException setter
        /// check it for null before use.
        /// </summary>
        private UserDebug parent;
        /// <summary>
        /// Starts empty and is set back to empty by ResetIndentLevel; its value is passed as the
        /// indent column of every line this instance creates.
        /// </summary>
        private string _indentLevel = string.Empty;
        /// <summary>
        /// A fresh GUID string per instance, passed to every DebugLine.CreateLine call so that all
        /// lines from one instance share an identifier.
        /// </summary>
        private string instanceID = Guid.NewGuid().ToString();
        private DateTime debugStartTS = DateTime.Now;
        /// <summary>
        /// Reset by StartMemberDebugging and subtracted from the current time by both
        /// StopMemberDebugging overloads; a start at 10:00:00.000 and a stop at 10:00:02.500 give
        /// ":Elapsed:2.5".
        /// </summary>
        private DateTime methodStartTS = DateTime.Now;
        /// <summary>
        /// Written only through SetMethodHeader from StartMemberLog: the given method name, or the
        /// reflected name plus "." and, with full stack trace, the caller chain.
        /// </summary>
        private string _methodHeader;
        /// <summary>
        /// Full name of the assembly that called into construction, read once as a field
        /// initializer and attached to every line as the assembly column.
        /// </summary>
        internal string callingAssemblyName = Assembly.GetCallingAssembly().FullName;

        /// <summary>
        /// When deal_with_events is true, both object-level events get Debugger's static collector
        /// handlers, so every DebugLine logged while eObjectEvent is set also reaches those
        /// collectors; pass false to leave them unsubscribed.
        /// </summary>
        internal TaggedDebugger(UserDebug parent, int level, bool deal_with_events = true)
        {
            this.parent = parent;
            if (deal_with_events)
            {
                this.OnWriteLogObject += Debugger.Debugger_OnLogObjectCollectorEvent;
                this.OnWriteLogObjectExtension +=
                    Debugger.Debugger_OnLogObjectExtensionCollectorEvent;
            }
        }

        #region EVENTS

        #region Events

        /// <summary>
        /// Static, so one lock is shared by every instance; LogLine holds it across choosing,
        /// rotating, opening and appending to the file and updating the shared debug-entry table.
        /// </summary>
        private static readonly object LockObj = new object();

        /// <summary>
        /// Read directly by LogLine and invoked with the line text by ref; null when nobody is
        /// subscribed.
        /// </summary>
        private Debugger.WriteLogLine _eventOnWriteLogLine;

        // Events - publicly accessible delegates
        public event Debugger.WriteLogLine OnWriteLogLine
        {
            // Lock-free add: take a snapshot, build a new combined delegate, and swap it in only
            // if the field still holds the snapshot. If another thread changed the field in
            // between, the loop retries with the value it found, so no concurrent subscription is
            // lost.
            add
            {
                Debugger.WriteLogLine eventOnWriteLogLine;
                var subscribers = _eventOnWriteLogLine;
                do
                {
                    eventOnWriteLogLine = subscribers;
                    var newSubscribers =
                        (Debugger.WriteLogLine)Delegate.Combine(eventOnWriteLogLine, value);
                    // CompareExchange returns the value it found; when that equals the snapshot
                    // the swap took place and the loop ends.
                    subscribers = Interlocked.CompareExchange(ref _eventOnWriteLogLine, newSubscribers,
                        eventOnWriteLogLine);
                } while (subscribers != eventOnWriteLogLine);
            }
            // Same retry loop as add, with Delegate.Remove. Removing a handler that was never
            // added produces an equal delegate, so the swap succeeds and the loop ends after one
            // pass.
            remove
            {
                Debugger.WriteLogLine eventOnWriteLogLine;
                var subscribers = _eventOnWriteLogLine;
                do
                {
                    eventOnWriteLogLine = subscribers;
                    var newSubscribers =
                        (Debugger.WriteLogLine)Delegate.Remove(eventOnWriteLogLine, value);
                    subscribers = Interlocked.CompareExchange(ref _eventOnWriteLogLine, newSubscribers,
                        eventOnWriteLogLine);
                } while (subscribers != eventOnWriteLogLine);
            }
        }

        /// <summary>
        /// Handlers receive the line text by ref plus parent.DebugExtensionData. LogLine raises
        /// them only when eEvent is set and parent is non-null.
        /// </summary>
        private Debugger.WriteLogLineExtension _eventOnWriteLogLineExtension;

        public event Debugger.WriteLogLineExtension OnWriteLogLineExtension
        {
            add
            {
                Debugger.WriteLogLineExtension eventOnWriteLogLineExtension;
                var subscribers = _eventOnWriteLogLineExtension;
                do
                {
                    eventOnWriteLogLineExtension = subscribers;
                    var newSubscribers =
                        (Debugger.WriteLogLineExtension)Delegate.Combine(eventOnWriteLogLineExtension, value);
                    subscribers = Interlocked.CompareExchange(ref _eventOnWriteLogLineExtension, newSubscribers,
                        eventOnWriteLogLineExtension);
                } while (subscribers != eventOnWriteLogLineExtension);
            }
            remove
            {
                Debugger.WriteLogLineExtension eventOnWriteLogLineExtension;
                var subscribers = _eventOnWriteLogLineExtension;
                do
                {
                    eventOnWriteLogLineExtension = subscribers;
                    var newSubscribers =
                        (Debugger.WriteLogLineExtension)
                        Delegate.Remove(eventOnWriteLogLineExtension, value);
                    subscribers = Interlocked.CompareExchange(ref _eventOnWriteLogLineExtension, newSubscribers,
                        eventOnWriteLogLineExtension);
                } while (subscribers != eventOnWriteLogLineExtension);
            }
        }

        /// <summary>
        /// Handlers receive the DebugLine object itself, after LegacyColumnInvokes has been set.
        /// Raised only when eObjectEvent is set; the constructor can subscribe Debugger's static
        /// collector here.
        /// </summary>
        private Debugger.WriteLogObject _eventOnWriteLogObject;

        public event Debugger.WriteLogObject OnWriteLogObject
        {
            add
            {
                Debugger.WriteLogObject eventOnWriteLogObject;
                var subscribers = _eventOnWriteLogObject;
                do
                {
                    eventOnWriteLogObject = subscribers;
                    var newSubscribers =
                        (Debugger.WriteLogObject)Delegate.Combine(eventOnWriteLogObject, value);
                    subscribers = Interlocked.CompareExchange(ref _eventOnWriteLogObject, newSubscribers,
                        eventOnWriteLogObject);
                } while (subscribers != eventOnWriteLogObject);
            }
            remove
            {
                Debugger.WriteLogObject eventOnWriteLogObject;
                var subscribers = _eventOnWriteLogObject;
                do
                {
                    eventOnWriteLogObject = subscribers;
                    var newSubscribers =
                        (Debugger.WriteLogObject)Delegate.Remove(eventOnWriteLogObject, value);
                    subscribers = Interlocked.CompareExchange(ref _eventOnWriteLogObject, newSubscribers,
                        eventOnWriteLogObject);
                } while (subscribers != eventOnWriteLogObject);
            }
        }

        /// <summary>
        /// Handlers receive the DebugLine object and parent.DebugExtensionData. Raised only when
        /// eObjectEvent is set and parent is non-null.
        /// </summary>
        private Debugger.WriteLogObjectExtension _eventOnWriteLogObjectExtension;

        public event Debugger.WriteLogObjectExtension OnWriteLogObjectExtension
        {
            add
            {
                Debugger.WriteLogObjectExtension eventOnWriteLogObjectExtension;
                var subscribers = _eventOnWriteLogObjectExtension;
                do
                {
                    eventOnWriteLogObjectExtension = subscribers;
                    var newSubscribers =
                        (Debugger.WriteLogObjectExtension)Delegate.Combine(eventOnWriteLogObjectExtension, value);
                    subscribers = Interlocked.CompareExchange(ref _eventOnWriteLogObjectExtension, newSubscribers,
                        eventOnWriteLogObjectExtension);
                } while (subscribers != eventOnWriteLogObjectExtension);
            }
            remove
            {
                Debugger.WriteLogObjectExtension eventOnWriteLogObjectExtension;
                var subscribers = _eventOnWriteLogObjectExtension;
                do
                {
                    eventOnWriteLogObjectExtension = subscribers;
                    var newSubscribers =
                        (Debugger.WriteLogObjectExtension)
                        Delegate.Remove(eventOnWriteLogObjectExtension, value);
                    subscribers = Interlocked.CompareExchange(ref _eventOnWriteLogObjectExtension, newSubscribers,
                        eventOnWriteLogObjectExtension);
                } while (subscribers != eventOnWriteLogObjectExtension);
            }
        }

        /// <summary>
        /// Handlers receive the line text by ref together with parent.SourceParameters. Raised only
        /// when eEvent is set.
        /// </summary>
        private Debugger.WriteLogLineSource _eventOnWriteLogLineSource;

        public event Debugger.WriteLogLineSource OnWriteLogLineSource
        {
            add
            {
                Debugger.WriteLogLineSource eventOnWriteLogLineSource;
                var subscribers = _eventOnWriteLogLineSource;
                do
                {
                    eventOnWriteLogLineSource = subscribers;
                    var newSubscribers =
                        (Debugger.WriteLogLineSource)Delegate.Combine(eventOnWriteLogLineSource, value);
                    subscribers = Interlocked.CompareExchange(ref _eventOnWriteLogLineSource, newSubscribers,
                        eventOnWriteLogLineSource);
                } while (subscribers != eventOnWriteLogLineSource);
            }
            remove
            {
                Debugger.WriteLogLineSource eventOnWriteLogLineSource;
                var subscribers = _eventOnWriteLogLineSource;
                do
                {
                    eventOnWriteLogLineSource = subscribers;
                    var newSubscribers =
                        (Debugger.WriteLogLineSource)Delegate.Remove(eventOnWriteLogLineSource, value);
                    subscribers = Interlocked.CompareExchange(ref _eventOnWriteLogLineSource, newSubscribers,
                        eventOnWriteLogLineSource);
                } while (subscribers != eventOnWriteLogLineSource);
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Null when there is no parent. Otherwise it is the last argument to every CreateLine
        /// call, and LogLine uses it as the LegacyColumnInvokes value when no extension data is
        /// present.
        /// </summary>
        public object ParentTag
        {
            get
            {
                if (parent != null)
                {
                    return parent.Tag;
                }
                return null;
            }
        }

        public string IndentLevel
        {
            get
            {
                return _indentLevel;
            }
        }

        /// <summary>
        /// Clears the indent text that later lines carry in their indent column.
        /// </summary>
        private void ResetIndentLevel(string indentLevel)
        {
            _indentLevel = string.Empty;
        }

        /// <summary>
        /// Example: with no method name given and a reflected name of "Save", the header is
        /// "Save.", or "Save.&lt;-Load(System.String):" once the stack chain is appended.
        /// </summary>
        public string MethodHeader
        {
            get
            {
                return _methodHeader;
            }
        }

        private void SetMethodHeader(string methodHeader)
        {
            _methodHeader = methodHeader;
        }

        /// <summary>
        /// Set by each StartMemberLog call and carried on every later line and in the Stop
        /// messages; null until the first start.
        /// </summary>
        public string MethodName { get; set; }

        #region IDebugger - various wrapper methods that call Debugger
        /// <summary>
        /// The setter does nothing when there is no parent; the getter reads the parent's value
        /// directly.
        /// </summary>
        public Exception LastException
        {
            get { return parent.LastException; }
            set
            {
                if (parent != null)
                {
                    parent.LastException = value;
                }
            }
        }
        /// <summary>
        /// The timer is reset only after the start line has been built and logged, so the time
        /// spent on stack reflection and file writing is not counted in the elapsed value reported
        /// at stop.
        /// </summary>
        public void StartMemberDebugging(string inOptionalMethodName, string inMessage)
        {
            StartMemberLog(inOptionalMethodName, inMessage);
            methodStartTS = DateTime.Now;
        }

        /// <summary>
        /// Frames are counted from a StackTrace built here, so frame 0 is StartMemberLog itself;
        /// when it is reached through StartMemberDebugging, frame 1 is that method and frame 3 is
        /// two calls above it.
        /// </summary>
        internal void StartMemberLog(string inMethodName, string inMessage)
        {
            string dbg_message;
            const int standardLevel = 3;
            var ind = standardLevel;
            System.Reflection.MethodBase method = null;
            StackTrace dbgStack = null;

            var header_message = string.Empty;
            // A stack trace is taken when no name is given or when full stack tracing is on.
            // Because of the OR, dbgStack is always set before the full-trace block below, even if
            // a name was supplied.
            if (string.IsNullOrEmpty(inMethodName) || Debugger.FullStackTrace)
            {
                dbgStack = new StackTrace();
                method = dbgStack.GetFrame(ind).GetMethod();
                var nameBasic = method.Name;

                var extraName = string.Empty;
                // A MethodName attribute on the reflected method overrides the reflected name; a
                // failure while reading it is ignored and the reflected name is kept.
                var ma = method.GetCustomAttributes(typeof(MethodName), false);
                if (ma.Length > 0)
                {
                    try
                    {
                        extraName = extraName + ((MethodName)ma[0]).Name;
                    }
                    catch
                    {
                        // dont want to stop debugging because of exception here
                    }
                }
                if (!string.IsNullOrEmpty(extraName))
                {
                    nameBasic = extraName;
                }
                MethodName = nameBasic;

                // Only this branch puts text into header_message, so the start line's message
                // begins with "Name." here. When a name was supplied, the header stays empty
                // unless full tracing appends to it.
                header_message = nameBasic + ".";
                SetMethodHeader(header_message);

            }
            else
            {
                // The supplied name is used as given, with no trailing dot.
                MethodName = inMethodName;
                SetMethodHeader(inMethodName);
            }

            // Moves one frame further out and appends up to StackTraceLogDepth caller frames to
            // the header.
            if (Debugger.FullStackTrace)
            {
                ind++;
                System.Reflection.ParameterInfo[] pi = null;

                // The end is clamped to the frame count. With depth 3 and 10 frames, frames 4, 5
                // and 6 are used; with only 5 frames, just frame 4.
                var last_level = ((ind + Debugger.StackTraceLogDepth) > dbgStack.FrameCount) ? (dbgStack.FrameCount) : ((ind + Debugger.StackTraceLogDepth));

                dbg_message = string.Empty;
                for (var i = ind; i < last_level; i++)
                {
                    method = dbgStack.GetFrame(i).GetMethod();
                    dbg_message = dbg_message + "<-" + method.Name;
                    pi = method.GetParameters();
                    dbg_message += "(";
                    foreach (var t in pi)
                    {
                        dbg_message = dbg_message + t.ParameterType + ",";
                    }
                    // Each frame adds "<-Name(Type1,Type2):". For a frame with no parameters
                    // TrimEnd finds no comma after "(", which gives "<-Run():".
                    dbg_message = dbg_message.TrimEnd(',') + "):";
                }
                // The chain follows whatever header_message already held, for example "Save."
                // becomes "Save.<-Load(System.String):".
                header_message += dbg_message;
                SetMethodHeader(header_message);
            }

            {
                var dl = DebugLine.CreateLine(
                    Debugger.eMsgType.StartBlock,
                    IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

                // The message is the header followed by inMessage. When a method name is given
                // and there is no full stack trace, the header is empty.
                dl.Message = header_message + inMessage;
                LogLine(dl);
            }
        }

        /// <summary>
        /// Writes several lines in a fixed order: the type, the optional information, the message,
        /// any reflected entity details, the stack trace, and a closing Error line. Only the
        /// stack-trace line receives extraIndent.
        /// </summary>
        private void LogException(string inInformation, Exception inException, string extraIndent)
        {
            var exceptionInfo = string.Empty;

            // A null exception is replaced by an ArgumentException so that the rest of the lines
            // can still be built.
            if (inException == null)
            {
                inException = new ArgumentException("Logging Null Exception");
            }

            // Produces text such as "Exception is Type of System.InvalidOperationException".
            exceptionInfo = exceptionInfo + "Exception is Type of " + inException.GetType();
            DebugLine dl = DebugLine.CreateLine(
                   Debugger.eMsgType.Error,
                    IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

            dl.Message = exceptionInfo;
            LogLine(dl);

            // The "Additional Information:" line is written only for non-empty text;
            // Error(Exception) and InnerError pass string.Empty and skip it.
            if (inInformation.Length > 0)
            {
                exceptionInfo = "Additional Information:" + inInformation;
                dl = DebugLine.CreateLine(
                    Debugger.eMsgType.Error,
                    IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

                dl.Message = exceptionInfo;
                LogLine(dl);
            }
            // The message line uses eMsgType.Exception, while the type and information lines above
            // use eMsgType.Error.
            exceptionInfo = string.Empty;
            exceptionInfo = exceptionInfo + "Message:" + inException.Message;

            dl = DebugLine.CreateLine(
                    Debugger.eMsgType.Exception,
                    IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

            dl.Message = exceptionInfo;
            LogLine(dl);

            //
            // step through inner exception
            //
            PropertyInfo systemPropInfo;
            var eType = inException.GetType();

            // Becomes true only when the entity-validation branch below runs to its end. Any
            // exception raised in the try block is swallowed and leaves it false, so the fallback
            // switch runs instead.
            var useReflectionStepDown = false;
            try
            {
                Type[] eiTypes = null;
                object eiTypeValue = null;
                // Reads the exception type's generic arguments through the GenericTypeArguments
                // property when Type exposes it, and otherwise through GetGenericArguments. Either
                // path leaves eiTypes null or holding the arguments.
                var pi = typeof(Type).GetProperty("GenericTypeArguments",
                    BindingFlags.Public | BindingFlags.Instance);
                if (pi != null)
                {
                    eiTypeValue = pi.GetValue(eType, null);
                    if (eiTypeValue != null)
                    {
                        eiTypes = (Type[])eiTypeValue;
                    }
                }
                else
                {
                    var mi = typeof(Type).GetMethod("GetGenericArguments",
                    BindingFlags.Public | BindingFlags.Instance);
                    if (mi != null)
                    {
                        eiTypeValue = mi.Invoke(eType, null);
                        if (eiTypeValue != null)
                        {
                            eiTypes = (Type[])eiTypeValue;
                        }
                    }
                }

                // Matching is done on full type-name strings: the base type must be
                // DbEntityValidationException and the type must have exactly one generic argument
                // named DbEntityValidationResult.
                if ((eType.BaseType.FullName == "System.Data.Entity.Validation.DbEntityValidationException" && eiTypes != null && eiTypes.Length == 1 && eiTypes[0].FullName == "System.Data.Entity.Validation.DbEntityValidationResult"))
                {
                    systemPropInfo = eType.GetProperty("EntityValidationErrors",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (systemPropInfo != null)
                    {
                        var value = systemPropInfo.GetValue(inException, null);

                        if (value != null)
                        {
                            // The three PropertyInfos come from the runtime type of the first
                            // EntityValidationErrors value and are reused for every later value in
                            // the loop.
                            systemPropInfo = value.GetType().GetProperty("PropertyName",
                               BindingFlags.Public | BindingFlags.Instance);
                            PropertyInfo err_propinfo = value.GetType().GetProperty("ErrorMessage",
                              BindingFlags.Public | BindingFlags.Instance);
                            PropertyInfo array_propinfo =
                                value.GetType()
                                    .GetProperty("ValidationErrors",
                                        BindingFlags.Public | BindingFlags.Instance);

                            if (systemPropInfo != null && array_propinfo != null)
                            {
                                // This loop follows ValidationErrors only while PropertyName or
                                // ErrorMessage is non-null, and ends when both are null.
                                while (value != null)
                                {
                                    dl = DebugLine.CreateLine(
                                        Debugger.eMsgType.Exception,
                                        IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

                                    dl.Message = "Entity Error: level:" + value.GetType();
                                    LogLine(dl);
                                    // Both values are read from the same object before either
                                    // advance. When both are non-null, value advances twice in one
                                    // pass, the second time starting from the already-advanced
                                    // object.
                                    object pn_value = systemPropInfo.GetValue(value, null);
                                    object av_value = err_propinfo.GetValue(value, null);
                                    if (pn_value != null)
                                    {
                                        exceptionInfo = "Message:" + pn_value;
                                        dl = DebugLine.CreateLine(
                                            Debugger.eMsgType.Exception,
                                            IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

                                        dl.Message = exceptionInfo;
                                        LogLine(dl);
                                        value = array_propinfo.GetValue(value, null);
                                    }
                                    if (av_value != null)
                                    {
                                        exceptionInfo = "nxt Error: Entity:" + av_value;
                                        dl = DebugLine.CreateLine(
                                            Debugger.eMsgType.Exception,
                                            IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

                                        dl.Message = exceptionInfo;
                                        LogLine(dl);
                                        value = array_propinfo.GetValue(value, null);
                                    }
                                    if (pn_value == null && av_value == null)
                                    {
                                        value = null;
                                    }
                                }
                            }
                        }
                    }
                    // Reached even when EntityValidationErrors or its inner properties were
                    // missing, so in that case no entity detail is written and the fallback is
                    // skipped.
                    useReflectionStepDown = true;
                }

            }
            catch (Exception)
            {
            }
            //
            // fallback
            //
            if (!useReflectionStepDown)
            {
                // The fallback matches the exception's own full type name exactly, so subclasses
                // of these types match no case and write nothing here.
                switch (eType.FullName)
                {
                    // Writes one line: "Conflicting Object:" plus a value when
                    // EntityValidationErrors yields something, otherwise "No Conflicting Object".
                    case "System.Data.OptimisticConcurrencyException":
                        object conflicting_object_value = null;
                        systemPropInfo = eType.GetProperty("EntityValidationErrors",
                            BindingFlags.Public | BindingFlags.Instance);
                        if (systemPropInfo != null)
                        {
                            conflicting_object_value = systemPropInfo.GetValue(inException, null);
                        }
                        exceptionInfo = string.Empty;

                        if (conflicting_object_value != null)
                        {
                            systemPropInfo = eType.GetProperty("ConflictingObject",
                                BindingFlags.Public | BindingFlags.Instance);
                            exceptionInfo = exceptionInfo + "Conflicting Object:" +
                                            systemPropInfo.GetValue(conflicting_object_value, null);
                        }
                        else
                        {
                            exceptionInfo = exceptionInfo + "No Conflicting Object";
                        }

                        dl = DebugLine.CreateLine(
                            Debugger.eMsgType.Exception, IndentLevel, instanceID, MethodName, callingAssemblyName,
                            ParentTag);
                        dl.Message = exceptionInfo;
                        LogLine(dl);

                        break;
                    // Writes "Conflicting Object:" followed by the inner exception text. When
                    // InnerException is null the line is still written, with an empty message.
                    case "System.Data.Entity.Validation.DbEntityValidationResult":

                        object entity_command_execution_inner_exception_value;
                        exceptionInfo = string.Empty;
                        systemPropInfo = eType.GetProperty("InnerException", BindingFlags.Public | BindingFlags.Instance);
                        if (systemPropInfo != null)
                        {
                            entity_command_execution_inner_exception_value =
                                systemPropInfo.GetValue(inException, null);

                            if (entity_command_execution_inner_exception_value != null)
                            {
                                exceptionInfo = exceptionInfo + "Conflicting Object:" +
                                                entity_command_execution_inner_exception_value;
                            }
                            dl = DebugLine.CreateLine(
                                Debugger.eMsgType.Exception,
                                IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

                            dl.Message = exceptionInfo;
                            LogLine(dl);
                        }
                        break;

                }
            }


            // The indent column here is IndentLevel plus extraIndent; for InnerError that is
            // "Inner Ex Msg: ". An exception that was never thrown has a null StackTrace, so the
            // text is just "Stack Trace:" and a newline.
            exceptionInfo = string.Empty;
            exceptionInfo = exceptionInfo + "Stack Trace:" + Environment.NewLine + inException.StackTrace;
            dl = DebugLine.CreateLine(
                   Debugger.eMsgType.StackTrace,
                    IndentLevel + extraIndent, instanceID, MethodName, callingAssemblyName, ParentTag);

            // Every literal _x000D__x000A_ sequence in the text becomes "\n"; exceptionInfo itself
            // keeps the original text.
            dl.Message = exceptionInfo.Replace("_x000D__x000A_", "\n");
            LogLine(dl);

            // exceptionInfo still holds the unreplaced stack-trace text, so the closing Error line
            // reads "Stack Trace:" and the trace, followed by "Exception: <type>".
            exceptionInfo = exceptionInfo + "Exception: " + inException.GetType();
            dl = DebugLine.CreateLine(
                   Debugger.eMsgType.Error,
                    IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

            dl.Message = exceptionInfo;
            LogLine(dl);
        }

        /// <summary>
        /// The wrapping Exception is created but never thrown, so its stack-trace line carries no
        /// trace.
        /// </summary>
        public void Error(string errorMessage)
        {
            Error(new Exception(errorMessage));

        }

        public void Error(Exception inException)
        {
            LogException(string.Empty, inException, string.Empty);
        }
        public void Error(string inInformation, Exception inException)
        {
            LogException(inInformation, inException, string.Empty);
        }

        /// <summary>
        /// Differs from Error(Exception) only in the extra indent text on the stack-trace line.
        /// </summary>
        public void InnerError(Exception inException)
        {
            LogException(string.Empty, inException, "Inner Ex Msg: ");
        }

        /// <summary>
        /// The line is logged as given, although LogLine may still overwrite its
        /// LegacyColumnInvokes.
        /// </summary>
        public void Write(DebugLine inMsg)
        {
            LogLine(inMsg);
        }
        /// <summary>
        /// Applies the same _x000D__x000A_ to "\n" replacement as the stack-trace line before
        /// logging.
        /// </summary>
        public void Information(string inMsg)
        {
            DebugLine dl = DebugLine.CreateLine(
                   Debugger.eMsgType.Information,
                    IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

            dl.Message = inMsg.Replace("_x000D__x000A_", "\n");
            LogLine(dl);
        }

        /// <summary>
        /// Example: MethodName "Save" stopped 2.5 s after the start gives ":Finally
        /// Save:Elapsed:2.5". The line is written before the parent's indent level is decremented,
        /// so it keeps the current indent.
        /// </summary>
        public void StopMemberDebugging()
        {
            var dbgFinallyMessage = ":Finally ";
            dbgFinallyMessage = dbgFinallyMessage + MethodName;
            dbgFinallyMessage = dbgFinallyMessage + ":Elapsed:" + (DateTime.Now - methodStartTS).TotalSeconds;
            DebugLine dl = DebugLine.CreateLine(
                   Debugger.eMsgType.EndBlock,
                    IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

            dl.Message = dbgFinallyMessage;
            LogLine(dl);
            // Lowers the parent's level by exactly one for each stop call.
            parent.SetIndentLevel(parent.GetIndentLevel() - 1);
        }

        public void StopMemberDebugging(string dbgFinallyMessage)
        {

            // Example: "done" with MethodName "Save" gives ":Finally Save:With
            // Message:done)::Elapsed:2.5", because the ")." suffix is followed directly by
            // ":Elapsed:".
            dbgFinallyMessage = ":Finally " + MethodName + ":With Message:" + dbgFinallyMessage + "):";
            dbgFinallyMessage = dbgFinallyMessage + ":Elapsed:" + (DateTime.Now - methodStartTS).TotalSeconds;
            DebugLine dl = DebugLine.CreateLine(
                   Debugger.eMsgType.EndBlock,
                    IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);

            dl.Message = dbgFinallyMessage;
            LogLine(dl);
            parent.SetIndentLevel(parent.GetIndentLevel() - 1);
        }
        #endregion

        /// <summary>
        /// Reads Debugger's static flag, so every instance reports the same value.
        /// </summary>
        public bool Active
        {
            get { return Debugger.DebuggingIsActive; }
        }

        #region internal logging
        /// <summary>
        /// Routes one line to the enabled targets. Every exception, including those from
        /// subscribers and file I/O, is swallowed by the outer catch, so logging never fails the
        /// caller.
        /// </summary>
        private void LogLine(DebugLine inLine)
        {
            try
            {
                // The text is captured before LegacyColumnInvokes is assigned, so string
                // subscribers and the file get ToString's output from before that assignment,
                // unless rotation below rebuilds it.
                string lineText = inLine.ToString();


                // A request ID from the extension data takes precedence; ParentTag is used only
                // when there is no extension data.
                if (parent.DebugExtensionData != null)
                {

                    // Extension data is held value - NOT passed by reference when included in the stream
                    inLine.LegacyColumnInvokes = parent.DebugExtensionData.LocalRequestID.ToString();

                }
                else if (ParentTag != null)
                {
                    inLine.LegacyColumnInvokes = ParentTag.ToString();
                }
                // use event listener to write out values
                if ((Debugger.Debugtarget & Debugger.eDebugTarget.eEvent) == Debugger.eDebugTarget.eEvent)
                {
                    if (_eventOnWriteLogLine != null)
                    {
                        _eventOnWriteLogLine(ref lineText);
                    }
                    if (_eventOnWriteLogLineSource != null)
                    {
                        _eventOnWriteLogLineSource(ref lineText, parent.SourceParameters);
                    }

                    if (_eventOnWriteLogLineExtension != null && parent != null)
                    {
                        _eventOnWriteLogLineExtension(ref lineText, parent.DebugExtensionData);
                    }
                }


                // Object subscribers are raised even when file logging is off or debugging is
                // inactive, because those checks come after this block.
                if ((Debugger.Debugtarget & Debugger.eDebugTarget.eObjectEvent) == Debugger.eDebugTarget.eObjectEvent)
                {
                    if (_eventOnWriteLogObject != null)
                    {
                        _eventOnWriteLogObject(inLine);
                    }
                    if (_eventOnWriteLogObjectExtension != null && parent != null)
                    {
                        _eventOnWriteLogObjectExtension(inLine, parent.DebugExtensionData);
                    }


                }
                // The rest of the method deals only with the file target.
                if ((Debugger.Debugtarget & Debugger.eDebugTarget.eFile) != Debugger.eDebugTarget.eFile)
                {
                    return;
                }

                // File output needs either the active flag or FetchDebuggingIsActive.
                if (!Active && !Debugger.FetchDebuggingIsActive)
                {
                    return;
                }

                // With no folder set, logging either stops here or switches the static folder to
                // the temp path for every instance from then on.
                if (Debugger.DebugFolderLocation == string.Empty)
                {
                    if (!Debugger.DebugToTempOnNoFolder)
                    {
                        return;
                    }
                    Debugger.DebugFolderLocation = Path.GetTempPath();
                }

                // lockTaken tells the finally block whether Enter actually acquired the lock, so
                // Exit is never called without it.
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(LockObj, ref lockTaken);
                    try
                    {
                        // This base path is used for naming and for the sweep below; the file
                        // actually written may differ.
                        var filename = Path.Combine(Debugger.DebugFolderLocation, parent.DebugFileName);

                        var identity = parent.Identity;
                        // Runs only while the shared entry table is empty, which is before any
                        // identity has been registered. Old files in the logs folder that match
                        // the base name and do not contain "stats" are zipped, and each one whose
                        // zip succeeded is deleted.
                        if (Debugger.GetSettings().GetDebugEntries().Count == 0)
                        {
                            // Example: DebugFileName "app.log" with Extension "log" gives rootName
                            // "app_", which matches earlier files such as "app_u1_031507.log".
                            string rootName = new FileInfo(filename).Name.Replace("." + Debugger.Extension, "_");
                            var di = new FileInfo(filename).Directory;
                            // Files are kept in a "logs" subfolder of the configured folder, which
                            // is created if it is missing, unless the folder is already named
                            // "logs".
                            if (di.Name.ToLower() != "logs")
                            {
                                di = new DirectoryInfo(Path.Combine(di.FullName, "logs"));
                                if (!di.Exists)
                                {
                                    di.Create();
                                }
                            }
                            // Calls the GetFiles(string, SearchOption) overload through
                            // reflection; the sweep is skipped when that overload is not found.
                            var getFilesMethod = di.GetType().GetMethod("GetFiles", new Type[] { typeof(string), typeof(SearchOption) });

                            if (getFilesMethod != null)
                            {
                                object[] parameters = { "*." + Debugger.Extension, SearchOption.TopDirectoryOnly };
                                foreach (FileInfo filesFound in (FileInfo[])getFilesMethod.Invoke(di, parameters))
                                {
                                    if (
                                        (!filesFound.Name.ToLower().Contains("stats") && filesFound.Name.StartsWith(rootName) &&
                                        Debugger.ZipLogFile(filesFound.FullName)))

                                    {
                                        System.IO.File.Delete(filesFound.FullName);

                                    }
                                }
                            }
                        }



                        // The first write for an identity creates a new file name and registers it
                        // with a length of 0.
                        if (!Debugger.GetSettings().GetDebugEntries().ContainsKey(identity))
                        {
                            string filename_to_use = string.Empty;
                            FileInfo fi = new FileInfo(filename);

                            if (fi.Directory.Name.ToLower() != "logs")
                            {

                                var di = new DirectoryInfo(Path.Combine(fi.DirectoryName, "logs"));
                                if (!di.Exists)
                                {
                                    di.Create();
                                }
                                filename_to_use = Path.Combine(di.FullName, fi.Name);
                            }
                            else
                            {
                                filename_to_use = fi.FullName;
                            }

                            // Example: "app.log", user "u1" at 15:15:07 gives "app_u1_031507.log".
                            // The "hh" format is 12-hour, so 03:15:07 gives the same name.
                            filename_to_use = filename_to_use.Replace("." + Debugger.Extension, "_" + parent.UserIdentity + "_" +
                                  DateTime.Now.ToString("hhmmss") + "." + Debugger.Extension);
                            Debugger.GetSettings().GetDebugEntries().Add(identity, new LogFileEntry(filename_to_use, 0));
                            filename = filename_to_use;
                        }
                        else
                        {
                            // Rotation happens when the recorded length exceeds 10,485,760 bytes.
                            // That length counts only bytes written through this entry, not the
                            // size of the file on disk.
                            if (Debugger.GetSettings().GetDebugEntries()[identity].GetLength() > 1024 * 1024 * 10) // 10MB max for normal files
                            {
                                DateTime cycle = DateTime.Now;

                                // The entry's current file is the one archived; the new name is
                                // built from the base file name, in the current file's directory.
                                var fromFile = new FileInfo(Debugger.GetSettings().GetDebugEntries()[identity].GetFileName());
                                var toFile = new FileInfo(filename);

                                var tmpdbgfilename = Path.Combine(fromFile.DirectoryName, toFile.Name.Replace("." + Debugger.Extension, "_" + parent.UserIdentity + "_" +
                                      DateTime.Now.ToString("hhmmss") + "." + Debugger.Extension));
                                Debugger.GetSettings().GetDebugEntries()[identity].SetFileName(tmpdbgfilename);
                                Debugger.GetSettings().GetDebugEntries()[identity].SetLength(0);

                                // The old file is deleted, and the line is annotated, only when
                                // zipping succeeds; a failed delete is ignored. If zipping fails,
                                // the old file stays and the line is written unchanged.
                                if (Debugger.ZipLogFile(fromFile.FullName))
                                {
                                    try
                                    {
                                        File.Delete(fromFile.FullName);
                                    }
                                    catch
                                    {
                                    }

                                    DateTime endTS = DateTime.Now;
                                    TimeSpan cycle_elapsed = endTS.Subtract(cycle);

                                    // Under a minute the time reads like "00:00:02.345"; from a
                                    // minute up, TimeSpan's default format is used.
                                    if (cycle_elapsed.TotalMinutes >= 1)
                                    {
                                        inLine.Message = "Timings not accurate " + cycle_elapsed + ": " + inLine.Message;
                                    }
                                    else
                                    {
                                        inLine.Message = "Timings not accurate " + cycle_elapsed.ToString(@"hh\:mm\:ss\.fff") + ".Full method timings over time:" + inLine.Message;
                                    }

                                    // Rebuilt so that the annotated message reaches the file;
                                    // subscribers above already received the earlier text.
                                    lineText = inLine.ToString();
                                }


                            }



                            // Existing identities always write to the entry's current name, which
                            // rotation may just have changed.
                            filename =
                                  Debugger.GetSettings().GetDebugEntries()[identity].GetFileName();

                        }

                        // Recreates the target directory if it was removed between writes.
                        var debugLogPath = Path.GetDirectoryName(filename);
                        var di1 = new DirectoryInfo(debugLogPath);
                        if (!di1.Exists)
                        {
                            di1.Create();
                        }

                        // A missing file is created; an existing one is opened for append.
                        FileStream fs = null;
                        if (!File.Exists(filename))
                        {
                            fs = new FileStream(filename, System.IO.FileMode.Create);
                        }
                        else
                        {
                            try
                            {
                                fs = new FileStream(filename, System.IO.FileMode.Append);
                            }
                            catch (IOException ioe)
                            {
                                // For an IOException with this one HResult, this single line is
                                // written to a freshly named file next to the entry's file. The
                                // entry is not updated, so the next call tries the entry's file
                                // again.
                                if (ioe.HResult == -2147024864)
                                {
                                    var fromFile = new FileInfo(Debugger.GetSettings().GetDebugEntries()[identity].GetFileName());
                                    var toFile = new FileInfo(filename);
                                    var tmpdbgfilename = Path.Combine(fromFile.DirectoryName, toFile.Name.Replace("." + Debugger.Extension, "_" + parent.UserIdentity + "_" +
                                            DateTime.Now.ToString("hhmmss") + "." + Debugger.Extension));

                                    fs = new FileStream(tmpdbgfilename, System.IO.FileMode.Append);
                                }

                                else
                                {
                                    // Any other IOException is rethrown wrapped; the catch around
                                    // the file block swallows it, so this line is lost.
                                    throw new Exception("A file handle error occurred while loging", ioe);
                                }
                            }
                        }

                        // Each line is preceded by CRLF. GetBytes does not emit the byte-order
                        // mark even though the encoding is built with it enabled, so only the text
                        // bytes are written.
                        var info = new UTF8Encoding(true).GetBytes("\r\n" + lineText);
                        // The stream is closed even when Write throws, so the next call can open
                        // the file again.
                        try
                        {
                            fs.Write(info, 0, info.Length);
                        }
                        finally
                        {
                            fs.Close();
                        }
                        // Adds the bytes just written, including the two CRLF bytes; 100 ASCII
                        // characters add 102. This running total drives the 10 MB rotation check.
                        var entry = Debugger.GetSettings().GetDebugEntries()[identity];
                        entry.SetLength(entry.GetLength() + info.Length);
                    }
                    catch (Exception)
                    {
                    }
                }
                finally
                {
                    // Released only when acquired, so a failed Enter does not cause Exit to throw.
                    if (lockTaken) Monitor.Exit(LockObj);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

    }
}
