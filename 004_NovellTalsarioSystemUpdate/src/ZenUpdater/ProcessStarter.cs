/*
 * Starts a program once for each session id that WTSApiUtil.GetActiveSessions returns, under that
 * session's user token and on its interactive desktop. Sessions whose token cannot be obtained are
 * skipped, and each token is closed after use. The caller gets back a count of the successful
 * starts and, through procInfo, the process information from the last one.
 */
using System;
using System.Runtime.InteropServices;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
    /// <summary>
    /// Starts a program as the user of each active session, on that user's desktop.
    /// </summary>
    public static class ProcessStarter
    {
        /// <summary>
        /// The fields must stay in this order because sequential layout marshals them in
        /// declaration order into the Win32 structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Unicode marshaling matches the Unicode CreateProcessAsUser import below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        private const int STARTF_USESHOWWINDOW = 1;
        private const short SW_HIDE = 0;
        private const short SW_SHOW = 5;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, int dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Starts application with arguments in every active session; procInfo gets the process
        /// of the last session it started in. Returns the number of sessions it started in.
        /// </summary>
        public static int launchProcessInAllSessions(string application, string arguments, bool hideWindow, ref PROCESS_INFORMATION procInfo)
        {
            int started = 0;
            foreach (int session in WTSApiUtil.GetActiveSessions())
            {
                IntPtr token;
                // If the user token for the session cannot be queried, that session is skipped and
                // is not counted.
                if (!WTSQueryUserToken(session, out token))
                {
                    continue;
                }
                STARTUPINFO si = new STARTUPINFO();
                // The API reads cb to learn the structure's size.
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // Names the user's interactive window station and desktop so that the window can
                // appear there.
                si.lpDesktop = @"winsta0\default";
                // Without this flag the API ignores wShowWindow.
                si.dwFlags = STARTF_USESHOWWINDOW;
                si.wShowWindow = hideWindow ? SW_HIDE : SW_SHOW;
                PROCESS_INFORMATION pi;
                // The quoted path is repeated as the first command-line token so that paths with
                // spaces parse, for example "C:\a b\x.exe" -q.
                if (CreateProcessAsUser(token, application, "\"" + application + "\" " + arguments, IntPtr.Zero, IntPtr.Zero,
                    false, 0, IntPtr.Zero, null, ref si, out pi))
                {
                    // Each successful start overwrites procInfo, so it keeps only the last
                    // session's process.
                    procInfo = pi;
                    started++;
                }
                // The token is closed whether or not the start succeeded.
                CloseHandle(token);
            }
            // The result is 0 when nothing started, and procInfo is then left as the caller passed
            // it.
            return started;
        }
    }
}
