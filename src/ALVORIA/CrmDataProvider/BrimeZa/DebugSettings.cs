using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ALVORIA.CrmDataProvider.BrimeZa
{
    /// <summary>
    /// Settings held by Debugger: a string collection, cleared when the debug folder changes, and
    /// the log files opened by this process, keyed by identity.
    /// </summary>
    [Serializable]
    public class DebugSettings
    {
        private StringCollection stringCollection = new StringCollection();

        private Dictionary<string, LogFileEntry> debugEntries = new Dictionary<string, LogFileEntry>();

        public StringCollection getStringCollection()
        {
            return stringCollection;
        }

        public Dictionary<string, LogFileEntry> GetDebugEntries()
        {
            return debugEntries;
        }
    }
}
