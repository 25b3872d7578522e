/*
 * Closes standard Windows dialog boxes owned by this process. Each thread's top-level windows are
 * listed through user32, and any window whose class is #32770, the class Windows uses for dialogs
 * such as message boxes, is sent WM_CLOSE. CloseAll covers every thread of the process, while
 * CloseThreadBoxes covers one native thread id, such as the one GetThreadId returns.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Novell.Talsario.SystemUpdate.ZenUpdateWatcher
{
    public static class MessageBoxCloser
    {
        [DllImport("user32.dll")]
        static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn,
        IntPtr lParam);
        private delegate bool EnumThreadDelegate(IntPtr hwnd, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int
        nMaxCount);
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, Int32 msg, IntPtr wp, IntPtr lp);
        [DllImport("kernel32.dll")]
        static extern int GetCurrentThreadId();

        public static void CloseAll()
        {
            foreach (ProcessThread pT in Process.GetCurrentProcess().Threads)
            {
                // Mono lists the threads without filling them in (null entries).
                if (pT != null)
                    EnumThreadWindows(pT.Id, new EnumThreadDelegate(closeDialog), IntPtr.Zero);
            }
        }

        /// <summary>
        /// Returns the operating system thread id rather than the managed thread id, because
        /// EnumThreadWindows expects the native id.
        /// </summary>
        public static int GetThreadId()
        {
            return GetCurrentThreadId();
        }

        public static bool CloseThreadBoxes(int threadId)
        {
            return EnumThreadWindows(threadId, new EnumThreadDelegate(closeDialog), IntPtr.Zero);
        }

        /// <summary>
        /// Returns true in every case so that the enumeration goes on past windows that are not
        /// dialogs and past the ones it closes.
        /// </summary>
        private static bool closeDialog(IntPtr hWnd, IntPtr lp)
        {
            StringBuilder sb = new StringBuilder(256);
            GetClassName(hWnd, sb, sb.Capacity);
            if (sb.ToString() != "#32770")
                return true;
            // SendMessage returns only after the window's own thread has handled the close.
            SendMessage(hWnd, 0x0010/*WM_CLOSE*/, IntPtr.Zero, IntPtr.Zero);
            return true;
        }
    }
}
