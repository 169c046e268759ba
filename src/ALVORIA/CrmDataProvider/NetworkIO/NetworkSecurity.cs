/*
 * Logs a Windows account on through the advapi32 LogonUser call and impersonates it. The two enums
 * hold the logon type and provider numbers that ImpersonateUser casts to int for that call, and on
 * success the returned token becomes a WindowsIdentity whose Impersonate result is handed back.
 */
using System;
using System.Runtime.InteropServices;
using ALVORIA.CrmDataProvider.BrimeZa;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Xrm.Sdk;

namespace ALVORIA.CrmDataProvider.NetworkIO
{
    /// <summary>
    /// The values are the Win32 LOGON32_LOGON_* constants; only the integer reaches LogonUser, so
    /// renumbering a member changes the logon that is requested.
    /// </summary>
    public enum LogonType
    {

        LOGON32_LOGON_INTERACTIVE = 2,
        LOGON32_LOGON_NETWORK = 3,
        LOGON32_LOGON_BATCH = 4,
        LOGON32_LOGON_SERVICE = 5,
        LOGON32_LOGON_UNLOCK = 7,
        LOGON32_LOGON_NETWORK_CLEARTEXT = 8,
        LOGON32_LOGON_NEW_CREDENTIALS = 9

    }

    public enum LogonProvider
    {
        LOGON32_PROVIDER_DEFAULT = 0,
        LOGON32_PROVIDER_WINNT35 = 1,
        LOGON32_PROVIDER_WINNT40 = 2,
        LOGON32_PROVIDER_WINNT50 = 3
    }    

    public static class NetworkSecurity
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        /// <summary>
        /// Logs the user on and impersonates it; the caller undoes the returned context. A failed
        /// logon is traced and gives null.
        /// </summary>
        public static WindowsImpersonationContext ImpersonateUser(string domain, string userName, string password, LogonType logonType, LogonProvider logonProvider, ITracingService trace)
        {
            IntPtr token;
            // SetLastError = true on the import is what lets Marshal.GetLastWin32Error report the
            // Win32 failure code in the trace line below.
            if (!LogonUser(userName, domain, password, (int)logonType, (int)logonProvider, out token))
            {
                trace.Trace("Logon failed for " + domain + "\\" + userName + ", error " + Marshal.GetLastWin32Error());
                return null;
            }
            return new WindowsIdentity(token).Impersonate();
        }
    }
}
