/*
 * Logging contracts: IDebugger raises three log-line events, records information, errors and inner
 * errors, ends member debugging with or without a closing message, and exposes Active and
 * LastException; IStaticDebugger adds StartMemberDebugging, which takes a member name and an extra
 * message.
 */
using System;

namespace ALVORIA.CrmDataProvider.BrimeZa
{
    public interface IDebugger
    {
        event Debugger.WriteLogLine OnWriteLogLine;
        event Debugger.WriteLogLineExtension OnWriteLogLineExtension;
        event Debugger.WriteLogLineSource OnWriteLogLineSource;

        void Information(string msg);
        void Error(Exception ex);
        void Error(string errorMessage);
        void Error(string Information, Exception ex);
        void Write(DebugLine msg);
        void InnerError(Exception ex);
        void StopMemberDebugging();
        void StopMemberDebugging(string dbgFinallyMsg);

        bool Active { get; }
        Exception LastException { get; set; }

    }

    public interface IStaticDebugger : IDebugger
    {
        void StartMemberDebugging(string memberName, string additionalMessage);

    }


}
