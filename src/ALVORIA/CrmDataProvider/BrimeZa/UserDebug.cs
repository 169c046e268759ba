/*
 * Holds per-user debug settings (file name, identity, extension data and source parameters) and
 * creates TaggedDebugger instances for member-level tracing. StartMemberDebugging raises an indent
 * level shared by all instances and hands the previous level to the new debugger. It also relays
 * each event that debugger raises to the matching event here, so subscribers attach once to this
 * object. Exceptions are kept on a stack, and each read of LastException removes the newest one.
 */
using System;
using System.Collections.Generic;

namespace ALVORIA.CrmDataProvider.BrimeZa
{
    [Serializable]
    public class UserDebug
    {
        private string debugFileLocation;

        private string _identity;

        private string identityPrefix;

        private string debugFileName;

        internal UserDebug() : this(string.Empty)
        {
        }

        /// <summary>
        /// The chained call runs with an empty name, so the file name becomes "Debug.txt"; a null
        /// argument leaves SourceParameters unset.
        /// </summary>
        internal UserDebug(object sourceParameters) : this(string.Empty)
        {
            if (sourceParameters != null)
            {
                this.SourceParameters = sourceParameters;
            }
        }

        internal UserDebug(string debugFileName) : this(debugFileName, null)
        {
        }

        /// <summary>
        /// Defaults are assigned before the arguments: a null or empty file name keeps "Debug.txt",
        /// and a null extension leaves DebugExtensionData null.
        /// </summary>
        internal UserDebug(string debugFileName, IDebugDataExtensionBase debugExtensionData)
        {
            this.debugFileLocation = Debugger.DebugFolderLocation;
            this._identity = Guid.Empty.ToString();
            this.identityPrefix = string.Empty;
            this.debugFileName = "Debug.txt";
            this.DebugExtensionData = null;
            this.exceptions = new Stack<Exception>();
            if (!string.IsNullOrEmpty(debugFileName))
            {
                this.debugFileName = debugFileName;
            }
            if (debugExtensionData != null)
            {
                this.DebugExtensionData = debugExtensionData;
            }
            // Computed once, e.g. Debugger.Identity "u1" with no file name gives "u1/Debug.txt";
            // later changes to DebugFileName do not update it, only SetIdentity does.
            this._identity = Debugger.Identity + "/" + this.DebugFileName;
        }

        public event Debugger.WriteLogLine OnWriteLogLine;

        public event Debugger.WriteLogLineExtension OnWriteLogLineExtension;

        public event Debugger.WriteLogObject OnWriteLogObject;

        public event Debugger.WriteLogObjectExtension OnWriteLogObjectExtension;

        public event Debugger.WriteLogLineSource OnWriteLogLineSource;

        public string Identity
        {
            get
            {
                // The prefix is joined at read time, so setting IdentityPrefix after construction
                // still changes the returned value.
                return this.identityPrefix + this._identity;
            }
        }

        internal void SetIdentity(string value)
        {
            this._identity = value;
        }

        public string IdentityPrefix
        {
            get
            {
                return this.identityPrefix;
            }
            set
            {
                this.identityPrefix = value;
            }
        }

        public string DebugFileName
        {
            get
            {
                return this.debugFileName;
            }
            set
            {
                this.debugFileName = value;
            }
        }

        public object Tag { get; set; }

        public IDebugDataExtensionBase DebugExtensionData { get; set; }

        public object SourceParameters { get; set; }

        /// <summary>
        /// Behaves as a stack: each set pushes and each get pops, so reading twice after one set
        /// returns the exception and then null.
        /// </summary>
        public Exception LastException
        {
            get
            {
                if (this.exceptions.Count > 0)
                {
                    return this.exceptions.Pop();
                }
                return null;
            }
            set
            {
                this.exceptions.Push(value);
            }
        }

        [NonSerialized]
        private Stack<Exception> exceptions;

        internal int GetIndentLevel()
        {
            return UserDebug.indentLevel;
        }

        internal void SetIndentLevel(int value)
        {
            UserDebug.indentLevel = value;
        }

        /// <summary>
        /// Static, so the indent depth is shared by every UserDebug instance in the process rather
        /// than kept per object.
        /// </summary>
        private static int indentLevel;

        public string UserIdentity
        {
            get
            {
                return Debugger.Identity;
            }
        }

        public IDebugger StartMemberDebugging(string inMemberName)
        {
            return this.StartMemberDebugging(inMemberName, null);
        }

        public IDebugger StartMemberDebugging(string inMemberName, string inMessage)
        {
            // The depth before the increment goes to the new debugger: with a level of 0 it
            // receives 0 and leaves 1 behind.
            int level = this.GetIndentLevel();
            this.SetIndentLevel(level + 1);
            TaggedDebugger taggedDebugger = new TaggedDebugger(this, level, true);
            // Each handler checks this instance's event only when the debugger raises, so
            // subscribers added after this call still receive relayed messages.
            taggedDebugger.OnWriteLogLine += delegate(ref string message)
            {
                if (this.OnWriteLogLine != null)
                {
                    this.OnWriteLogLine(ref message);
                }
            };
            taggedDebugger.OnWriteLogLineExtension += delegate(ref string message, IDebugDataExtensionBase debugData)
            {
                if (this.OnWriteLogLineExtension != null)
                {
                    // Extension data passed by the caller wins, and a null falls back to this
                    // instance's DebugExtensionData.
                    this.OnWriteLogLineExtension(ref message, (debugData != null) ? debugData : this.DebugExtensionData);
                }
            };
            taggedDebugger.OnWriteLogObject += delegate(DebugLine debugLine)
            {
                if (this.OnWriteLogObject != null)
                {
                    this.OnWriteLogObject(debugLine);
                }
            };
            taggedDebugger.OnWriteLogObjectExtension += delegate(DebugLine debugLine, IDebugDataExtensionBase debugData)
            {
                if (this.OnWriteLogObjectExtension != null)
                {
                    this.OnWriteLogObjectExtension(debugLine, (debugData != null) ? debugData : this.DebugExtensionData);
                }
            };
            taggedDebugger.OnWriteLogLineSource += delegate(ref string message, object parameters)
            {
                if (this.OnWriteLogLineSource != null)
                {
                    this.OnWriteLogLineSource(ref message, parameters);
                }
            };
            // The handlers are wired before the start call, so lines written while starting are
            // already relayed.
            taggedDebugger.StartMemberDebugging(inMemberName, inMessage);
            return taggedDebugger;
        }
    }
}
