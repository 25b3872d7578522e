using System;

namespace Novell.Talsario.Registration
{
    public class NativeOSVersion
    {
        /// <summary>
        /// The release of the running OS: its major and minor version, then its patch level
        /// (service pack), if any, after a space, e.g. "6.1 Service Pack 1".
        /// </summary>
        public static string GetOSVersion()
        {
            OperatingSystem os = Environment.OSVersion;
            string version = os.Version.Major + "." + os.Version.Minor;
            return string.IsNullOrEmpty(os.ServicePack) ? version : version + " " + os.ServicePack;
        }
    }
}
