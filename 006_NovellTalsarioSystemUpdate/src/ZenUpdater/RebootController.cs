/*
 * Restarts the local machine, or cancels a pending shutdown, through Win32 calls. Both public
 * operations first enable the shutdown privilege on the current process token, since Windows
 * refuses either request without it. Win32 failures become RebootControllerException, carrying a
 * message key and the error from Marshal.GetLastWin32Error; that error is valid because every
 * import sets SetLastError.
 */
using System;
using System.Runtime.InteropServices;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
#region win32 API wrapper

    public class RebootController
    {
        #region constants
        private int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private int TOKEN_QUERY = 8;
        private string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        private int SE_PRIVILEGE_ENABLED = 0x00000002;
        private uint SHTDN_REASON_MAJOR_OPERATINGSYSTEM = 0x00020000;
        private uint SHTDN_REASON_MINOR_RECONFIG = 0x00000004;
        private uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;
        private uint SHTDN_REASON_FLAG_CLEAN_UI = 0x04000000;
        #endregion
        #region win32 apis
        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr pHandle, int desired, ref IntPtr accessTok);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string computer, string privName, ref LUID luid);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr hToken, bool disableAll, ref TOKEN_PRIVILEGES tkp, int bufferLen,
            int prevState, int prevStateSizeOut);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool InitiateSystemShutdownEx(string computer,string message,int timeout,bool forceAppsClosed,bool restart,uint reason);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool AbortSystemShutdown(string computer);
        #endregion

        #region win32 datatypes
        /// <summary>
        /// A 64-bit locally unique identifier split into two 32-bit halves, filled in by
        /// LookupPrivilegeValue.
        /// </summary>
        public struct LUID
        {
            public int LowPart;
            public int HighPart;
        }

        public struct LUID_AND_ATTRIBUTES
        {
            public LUID Luid;
            public int Attributes;
        }

        /// <summary>
        /// Native layout for a privilege list holding exactly one entry, so PrivilegeCount must be
        /// 1.
        /// </summary>
        public struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public LUID_AND_ATTRIBUTES Privileges;
        }
        #endregion


        /// <summary>
        /// abort a pending system shutdown
        /// </summary>
        /// <returns>a value indicating success</returns>
        public bool abortShutdown()
        {
            // setShutdownPrivilege throws RebootControllerException on failure, so privilege
            // problems reach the caller as exceptions.
            if (!setShutdownPrivilege())
                return false;
            // A null computer name targets the local machine.
            return AbortSystemShutdown(null);
        }


        /// <summary>
        /// reboot the machine with the allow interrupt flag set.
        /// if allowGrace is true, begins a 120 grace period before reboot.
        /// </summary>
        /// <param name="allowGrace">begin a 120 grace period</param>
        /// <returns>a value indicating success</returns>
        public bool reboot(bool allowGrace, string shutdownMessage)
        {
            if (!setShutdownPrivilege())
                return false;

            // The timeout is in seconds. With 120, the shutdown message shows for two minutes
            // before the restart, and abortShutdown can cancel it during that time; with 0, the
            // restart begins at once.
            int timeout = allowGrace ? 120 : 0;
            // The arguments force open applications to close, request a restart instead of a
            // power-off, and record a planned operating-system reconfiguration as the reason.
            bool result = InitiateSystemShutdownEx(null, shutdownMessage, timeout, true, true, SHTDN_REASON_MAJOR_OPERATINGSYSTEM | SHTDN_REASON_MINOR_RECONFIG | SHTDN_REASON_FLAG_PLANNED | SHTDN_REASON_FLAG_CLEAN_UI);
            if (!result)
            {
                throw new RebootControllerException("SHUTDOWN_INIT_FAILED", Marshal.GetLastWin32Error());
            }
            return true;
        }

        private bool setShutdownPrivilege()
        {

            IntPtr hToken = IntPtr.Zero;
            TOKEN_PRIVILEGES tkp = new TOKEN_PRIVILEGES();

            // -1 is the pseudo-handle for the current process; the token is opened with rights to
            // query and adjust its privileges.
            bool val = OpenProcessToken(new IntPtr(-1), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref hToken);
            if (!val)
            {
                int errCode = Marshal.GetLastWin32Error();
                throw new RebootControllerException("SHUTDOWN_TOKEN_FAILED", errCode);
            }

            // Writes the shutdown privilege's LUID straight into the single entry of tkp.
            val = LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tkp.Privileges.Luid);
            if (!val)
            {
                int errCode = Marshal.GetLastWin32Error();
                throw new RebootControllerException("SHUTDOWN_LUID_FAILED", errCode);
            }

            tkp.PrivilegeCount = 1;
            tkp.Privileges.Attributes = SE_PRIVILEGE_ENABLED;

            val = AdjustTokenPrivileges(hToken, false, ref tkp, 0, 0, 0);
            // AdjustTokenPrivileges can return true without enabling the privilege and report that
            // through the last error, so a nonzero last error after success also counts as
            // failure.
            int err = val ? Marshal.GetLastWin32Error() : 0;
            if (!val || err != 0)
                throw new RebootControllerException("SHUTDOWN_ADJUST_FAILED", err);
            return true;
        }
    }
#endregion

#region custom exception

    /// <summary>
    /// The message is a key, such as SHUTDOWN_INIT_FAILED, naming the step that failed; errorCode
    /// holds the Win32 error from that step.
    /// </summary>
    public class RebootControllerException : Exception
    {
        private int _errorCode;
        public int errorCode { set { _errorCode = value; } get { return _errorCode; } }


        public RebootControllerException(string message, int errorCode) : base(message)
        {
            this.errorCode = errorCode;
        }

    }
#endregion

}
