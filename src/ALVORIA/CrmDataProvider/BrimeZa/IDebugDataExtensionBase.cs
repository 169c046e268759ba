/*
 * Contract for debug state: a log file counter, a message buffer and a request ID.
 */
using System;
using System.Text;

namespace ALVORIA.CrmDataProvider.BrimeZa
{
    public interface IDebugDataExtensionBase
    {
        int LogFileCounter { get; set; }
        StringBuilder DebugMessage { get;  }
        Guid LocalRequestID { get; }

    }
}
