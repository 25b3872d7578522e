/*
 * Abstracts queries about installed native packages: whether one is installed, its installed
 * version by package name or by upgrade code, and the package type.
 */
namespace Novell.Talsario.SystemUpdate
{
    public interface INativePackageUtils
    {
        bool IsProductInstalled(string packageName);

        string GetInstalledProductVersion(string packageName);

        string GetInstalledProductVersionEx(string upgradeCode);

        string GetPackageType();
    }
}
