/*
 * Holds one structured log record as a dictionary keyed by column and renders it as a single
 * comma-separated line. Records are built only through CreateLine, which fills every column from
 * the caller's arguments, the current time and the current thread. After that, the properties can
 * change only Message, LegacyColumnInvokes and Tag, although Attribute hands out the dictionary
 * itself. ToString writes the columns in a fixed order and cuts Message to
 * Debugger.MaxDebugLineSize when that setting is positive.
 */
using System;
using System.Collections.Generic;

namespace ALVORIA.CrmDataProvider.BrimeZa
{
    public class DebugLine
    {
        /// <summary>
        /// Column keys for the attribute dictionary; ToString writes them in ascending order and
        /// puts EOLIdentifier last as the line terminator field.
        /// </summary>
        public enum eColumn
        {
            TimeStamp = 0,
            MessageType = 1,
            MethodName = 2,
            Message = 3,
            ThreadNameAndID = 4,
            LegacyColumnInvokes = 5,
            MethodInstanceID = 6,
            CallingAssembly = 7,
            EOLIdentifier = 99
        }

        string legacyString;
        object m_Tag;
        /// <summary>
        /// Every key is added by the constructor, so the indexer writes in CreateLine replace
        /// entries and the property getters never look up a missing key.
        /// </summary>
        Dictionary<eColumn, object> attribute = new Dictionary<eColumn, object>();
        #region Constructor

        /// <summary>
        /// Private so that instances come only from CreateLine; seeding all nine columns with null
        /// means later indexer writes overwrite rather than add.
        /// </summary>
        private DebugLine()
        {
            attribute.Add(eColumn.TimeStamp, null);
            attribute.Add(eColumn.MessageType, null);
            attribute.Add(eColumn.MethodName, null);
            attribute.Add(eColumn.Message, null);
            attribute.Add(eColumn.ThreadNameAndID, null);
            attribute.Add(eColumn.LegacyColumnInvokes, null);
            attribute.Add(eColumn.MethodInstanceID, null);
            attribute.Add(eColumn.CallingAssembly, null);
            attribute.Add(eColumn.EOLIdentifier, null);
        }
        #endregion
        #region Properties
        public object Tag
        {
            get
            {
                return this.m_Tag;
            }
            set { m_Tag = value; }
        }
        /// <summary>
        /// Builds a fully populated line whose Message starts empty and is set afterwards. The
        /// message type is padded with underscores to 12 characters, so Information (11 letters)
        /// becomes Information_ and Error becomes Error followed by seven underscores, which keeps
        /// that column aligned.
        /// </summary>
        static internal DebugLine CreateLine(Debugger.eMsgType msgType, string indentLevel, string methodInstanceID,
            string methodName, string callingAssembly, object tag)
        {
            DebugLine dl = new DebugLine();
            dl.Attribute[eColumn.TimeStamp] = DateTime.Now;
            dl.Attribute[eColumn.MessageType] = msgType.ToString().PadRight(12, '_');
            dl.Attribute[eColumn.MethodName] = methodName;
            dl.Attribute[eColumn.Message] = string.Empty;
            // E.g. a thread named "Main" with ID 7 gives "Main [7]"; an unnamed thread gives " [7]".
            dl.Attribute[eColumn.ThreadNameAndID] = System.Threading.Thread.CurrentThread.Name + @" [" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + @"]";
            dl.Attribute[eColumn.LegacyColumnInvokes] = @"dmInvokes";
            // The instance ID is joined to the method name, so "42" and "Load" give "42_Load".
            dl.Attribute[eColumn.MethodInstanceID] = methodInstanceID + @"_" + methodName;
            dl.Attribute[eColumn.CallingAssembly] = callingAssembly;
            dl.Attribute[eColumn.EOLIdentifier] = @"#";
            dl.legacyString = string.Empty;
            dl.Tag = tag;
            return dl;
        }
        public Dictionary<eColumn, object> Attribute
        {
            get
            {
                return this.attribute;
            }
        }

        public DateTime TimeStamp
        {
            // Casts straight back to DateTime, because CreateLine always stores one here.
            get { return (DateTime)Attribute[eColumn.TimeStamp]; }
        }
        public string MessageType
        {
            get
            {
                return Attribute[eColumn.MessageType].ToString();
            }
        }
        public string MethodName
        {
            get { return Attribute[eColumn.MethodName].ToString(); }
        }
        public string CallingAssembly
        {
            get { return Attribute[eColumn.CallingAssembly].ToString(); }
        }
        public string Message
        {
            // Trims on read as well as on write, so text placed through Attribute directly also
            // comes back trimmed; ToString reads the dictionary and does not trim.
            get { return Attribute[eColumn.Message].ToString().Trim(); }
            set
            {
                // A null message is stored as empty, so this getter and ToString never call
                // ToString on null.
                if (value != null) { Attribute[eColumn.Message] = value.Trim(); }
                else { Attribute[eColumn.Message] = string.Empty; }
            }
        }
        public string ThreadNameAndID
        {
            get { return Attribute[eColumn.ThreadNameAndID].ToString(); }
        }
        public string LegacyColumnInvokes
        {
            get { return Attribute[eColumn.LegacyColumnInvokes].ToString(); }
            set { Attribute[eColumn.LegacyColumnInvokes] = value; }
        }
        public string MethodInstanceID
        {
            get { return Attribute[eColumn.MethodInstanceID].ToString(); }
        }
        #endregion
        /// <summary>
        /// Joins eight fields with commas and writes each value as it is, with no quoting.
        /// </summary>
        public override string ToString()
        {
            // Timestamp with millisecond precision in a year-first form that sorts as text.
            string logLine = ((DateTime)Attribute[eColumn.TimeStamp]).ToString(@"yyyy-MM-dd HH:mm:ss.fff");
            logLine += @",";
            logLine += Attribute[eColumn.MessageType].ToString();
            logLine += @",";
            logLine += Attribute[eColumn.MethodName].ToString();
            logLine += @",";

            // Truncation applies only when MaxDebugLineSize is positive. For example, with 100 a
            // 250-character message keeps its first 100 characters, while 0 or a negative value
            // writes the message whole.
            if (Debugger.MaxDebugLineSize > 0)
            {
                if (Attribute[eColumn.Message].ToString().Length > Debugger.MaxDebugLineSize)
                { logLine += Attribute[eColumn.Message].ToString().Substring(0, Debugger.MaxDebugLineSize); }
                else
                { logLine += Attribute[eColumn.Message].ToString(); }
            }
            else
            {
                logLine += Attribute[eColumn.Message].ToString();
            }
            
            logLine += @",";
            logLine += Attribute[eColumn.ThreadNameAndID].ToString();
            logLine += @",";
            logLine += Attribute[eColumn.LegacyColumnInvokes].ToString();
            logLine += @",";
            logLine += Attribute[eColumn.MethodInstanceID].ToString();
            logLine += @",";
            logLine += Attribute[eColumn.CallingAssembly].ToString();
            logLine += @",";
            logLine += Attribute[eColumn.EOLIdentifier].ToString();
            return logLine;
        }

    }

}
