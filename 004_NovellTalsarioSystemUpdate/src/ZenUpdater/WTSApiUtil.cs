using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
    /// <summary>
    /// The user sessions of this machine, as the terminal services API lists them.
    /// </summary>
    public static class WTSApiUtil
    {
        private const int WTSActive = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public int SessionId;
            public IntPtr pWinStationName;
            public int State;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// The ids of the sessions that a user is logged on to and active in.
        /// </summary>
        public static int[] GetActiveSessions()
        {
            List<int> sessions = new List<int>();
            IntPtr info;
            int count;
            // IntPtr.Zero is the local server; reserved must be 0 and version 1. A failed
            // enumeration gives an empty array.
            if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, out info, out count))
            {
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    // Entries lie size bytes apart. 64-bit arithmetic keeps the address whole on
                    // both pointer widths.
                    WTS_SESSION_INFO session = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(info.ToInt64() + i * size), typeof(WTS_SESSION_INFO));
                    // Disconnected and other non-active sessions are left out.
                    if (session.State == WTSActive)
                    {
                        sessions.Add(session.SessionId);
                    }
                }
                // The buffer is freed once, after every entry has been copied out.
                WTSFreeMemory(info);
            }
            return sessions.ToArray();
        }

        public static bool AtLeastOneUserLoggedIn()
        {
            return GetActiveSessions().Length > 0;
        }
    }
}
