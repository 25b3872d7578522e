/*
 * Declares queries on native packages: installed state, version by name or upgrade code, and
 * package type.
 */
using System;

namespace Novell.Talsario.SystemUpdate
{
	public interface INativePackageUtils
	{
		bool IsProductInstalled(String packageName);
		String GetInstalledProductVersion(String packageName);
		string GetInstalledProductVersionEx(string upgradeCode);
		string GetPackageType();
	}
}
