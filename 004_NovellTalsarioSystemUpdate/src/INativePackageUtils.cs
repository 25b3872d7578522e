using System;
using System.Linq;

namespace Novell.Talsario.SystemUpdate
{
    public interface INativePackageUtils
    {
        /// <summary>
        /// whether a specified package (name) is installed on device
        /// </summary>
        /// <param name="packageName">package name</param>
        /// <returns></returns>
        bool IsProductInstalled(String packageName);

        /// <summary>
        /// get the version of the specified package (name) if it's installed on device, 
        /// otherwise, return null if it's not installed
        /// </summary>
        /// <param name="packageName">package name</param>
        /// <returns>version of the specified package if installed, otherwise null</returns>
        String GetInstalledProductVersion(String packageName);

        /// <summary>
        /// Get the version of an installed product using the product GUID. Should only be used with
        /// Windows Products. Everything else should use the other function
        /// </summary>
        /// <param name="upgradeCode">microsoft upgrade code (guid) (obtained from registry)</param>
        /// <returns>version string if installed, otherwise null</returns>
        String GetInstalledProductVersionEx(String upgradeCode);

        /// <summary>
        /// The return value names the package system in use on the device.
        /// </summary>
        String GetPackageType();
    }
}
