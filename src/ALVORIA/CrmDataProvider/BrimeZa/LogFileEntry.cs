using System;

namespace ALVORIA.CrmDataProvider.BrimeZa
{
    /// <summary>
    /// An open log file: its name and the bytes this process has written to it.
    /// </summary>
    [Serializable]
    public class LogFileEntry
    {
        private string fileName;

        private long length;

        public LogFileEntry(string fileName, long length)
        {
            this.fileName = fileName;
            this.length = length;
        }

        public string GetFileName()
        {
            return fileName;
        }

        public void SetFileName(string value)
        {
            fileName = value;
        }

        public long GetLength()
        {
            return length;
        }

        public void SetLength(long value)
        {
            length = value;
        }
    }
}
