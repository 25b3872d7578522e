/*
 * Wraps the Win32 MoveFileEx call so a file can be registered for deletion at the next reboot.
 */
using System;
using System.Runtime.InteropServices;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
    public class NativeTools
    {
        const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        [DllImport("kernel32.dll")]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName,
                                       int dwFlags);

        [DllImport("kernel32.dll")]
        static extern UInt32 GetLastError();

        public static bool MarkFileToDeleteOnReboot (string fileName) 
        {
            // A null new name with MOVEFILE_DELAY_UNTIL_REBOOT asks Windows to delete the file at
            // reboot. A false return means it was not registered.
            return MoveFileEx(fileName, null, MOVEFILE_DELAY_UNTIL_REBOOT);
        }

        public static UInt32 GetLastErrorForMoveFileEx()
        {
            return GetLastError();
        }


    }
}
