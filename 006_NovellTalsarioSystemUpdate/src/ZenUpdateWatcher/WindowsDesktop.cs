/*
 * Tracks whether the interactive desktop is locked and lets a thread block until it is unlocked.
 * The constructor subscribes to session switch events, which flip _isDesktopLocked, and the unlock
 * event also pulses desktopstatuslock to wake any thread waiting in WaitForUserToUnlock. The first
 * wait call seeds the flag by probing the input desktop, and later calls rely on the events.
 * Dispose must be called to detach from the static SystemEvents event, which otherwise keeps the
 * instance referenced.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace Novell.Talsario.SystemUpdate.ZenUpdateWatcher
{
    class WindowsDesktop : IDisposable
    {
        /// <summary>
        /// DESKTOP_READOBJECTS and DESKTOP_WRITEOBJECTS access rights, requested when probing the
        /// input desktop.
        /// </summary>
        const int desktop_ReadObjects = 0x00000001;
        const int desktop_WriteObjects = 0x00000080;

        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenInputDesktop(int dwFlags, bool fInherit, int dwDesiredAccess);

        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        private bool disposed = false;
        private bool _isDesktopStatusInited;
        private bool _isDesktopLocked;

        private object desktopstatuslock = new object();

        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
        public WindowsDesktop()
        {
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        }

        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                _isDesktopLocked = true;
                Logger.debug("User has locked the desktop.");
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                // The flag is cleared and the pulse sent under the same lock the waiter holds, so
                // the waiter cannot miss the unlock between its check and its Wait.
                lock (desktopstatuslock)
                {
                    _isDesktopLocked = false;
                    Monitor.PulseAll(desktopstatuslock);
                }
                Logger.debug("User has unlocked the desktop.");
            }
        }

        public bool IsLocked()
        {
            IntPtr hDesktop = IntPtr.Zero;

            try
            {
                hDesktop = OpenInputDesktop(0, false, desktop_ReadObjects | desktop_WriteObjects);

                // A zero handle, meaning the input desktop could not be opened with these rights,
                // is treated as locked. A failure for any other reason reads the same way.
                bool isLocked = (hDesktop == IntPtr.Zero);

                if (isLocked)
                {
                    // This only ever sets the flag; clearing it is left to the unlock event.
                    _isDesktopLocked = true;
                }

                return isLocked;
            }
            finally
            {
                if (hDesktop != IntPtr.Zero)
                    CloseDesktop(hDesktop);
            }
        }

        public void WaitForUserToUnlock()
        {          
            Logger.debug("Checking if user has locked the desktop.");

            // try to initialize the desktop status ,if it is the first time catching the SessionSwitchEvent 
            if (!_isDesktopStatusInited)
            {
                bool isLocked = IsLocked();
                lock (desktopstatuslock)
                {
                    _isDesktopLocked = isLocked;
                    _isDesktopStatusInited = true;
                }
            }
          
            if (_isDesktopLocked)
            {
                Logger.debug("User has locked the desktop.");
                // if the desktop is locked, wait until the unlock event signals that the desktop is unlocked.
                lock (desktopstatuslock)
                {
                    // Loops because Monitor.Wait can return on any pulse. It exits only once the
                    // unlock event has cleared the flag, and it blocks indefinitely if that event
                    // never arrives.
                    while (_isDesktopLocked)
                    {
                        Monitor.Wait(desktopstatuslock);
                    }
                }
            }
            Logger.debug("User has unlocked the desktop.");
                   
        }
        
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            }
            disposed = true;
        }

    }
}
