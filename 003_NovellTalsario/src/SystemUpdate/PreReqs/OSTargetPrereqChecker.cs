/*
 * Decides whether an update's platform prerequisites fit this device. HasPrereqMet reads the
 * prereqs file. When both an arch and a platform tag are set, it checks the device's bitness and a
 * Windows product name. Otherwise it compares an ostarget tag with the device's OS target name,
 * and it passes when no such tag is set. The device OS target comes from parsing ostargets.xml in
 * the update directory, but only after the VC 11.0 redistributable MSIs found there are installed;
 * the product codes of what gets installed are kept in _msiProductCode and uninstalled again in a
 * finally block. Each failing step writes _failureMessage, which PrereqFailureMessage exposes.
 */
using System;
using Novell.Talsario.Registration;
using Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;

namespace Novell.Talsario.SystemUpdate.PreReqs
{
	internal class OSTargetPrereqChecker : IPrereqChecker
	{
		private const string PREREQ_NAME = "OS Target";
		private const string ARCH64 = "64";
		private const string ARCH32 = "32";

		/// <summary>
		/// Each failing step assigns this, so a later step can replace an earlier reason; for
		/// example, an uninstall failure in GetDeviceOSTarget's finally block replaces a parse
		/// failure. An empty string means no failure was recorded.
		/// </summary>
		private string _failureMessage = String.Empty;
		/// <summary>
		/// Static, so every instance shares it; it is set by the property setter and by
		/// GetDeviceOSTarget whenever parsing finds the device's OS target.
		/// </summary>
		private static string _deviceOSTargetName;
		/// <summary>
		/// Product codes of MSIs this instance installed itself; UninstallVC_11_0_Redist removes
		/// exactly these.
		/// </summary>
		private System.Collections.Generic.List<string> _msiProductCode = new System.Collections.Generic.List<string>();
		#region IPrereqChecker implementation

		public string Name
		{
			get { return PREREQ_NAME; }
		}

		/// <summary>
		/// The visual c++ redist is required for the agent update process, but can be removed later...
		/// That's why all the extra code here is only for checking OSTargets.
		/// </summary>
		private bool InstallVC_11_0_Redist()
		{
			// Starts true, so an update directory with no matching MSI counts as success and
			// ostargets.xml is still parsed.
			bool b = true;
			System.IO.DirectoryInfo updateDir = new System.IO.DirectoryInfo(StandaloneUpdater.StandaloneUpdater.GetUpdateDir());
			string pattern = "novell-talsario-vc110-redist*msi";
			System.IO.FileInfo[] msis = updateDir.GetFiles(pattern);
			if (msis != null && msis.Length > 0)
			{
				bool isDevice64Bit = StandaloneUpdater.Utility.Is64BitDevice();
				foreach (System.IO.FileInfo msi in msis)
				{
					// A 64-bit device takes every match; a 32-bit device skips any file whose full
					// path contains "x86_64". For example, with an x86 and an x86_64 package
					// present, a 32-bit device installs only the x86 one.
					if (isDevice64Bit || !msi.FullName.Contains("x86_64"))
					{
						// A package already installed at an equal or newer version is neither
						// reinstalled nor recorded, so the later uninstall leaves it on the
						// device.
						if (!isNewerVersionMsiInstalled(msi.FullName))
						{
							Logger.GeneralDebugMessage("The MSI " + msi.FullName + " is not already installed.");
							if (InstallMSI(msi))
							{
								Logger.GeneralDebugMessage("Installed MSi :" + msi.FullName);
							}
							else
							{
								Logger.GeneralDebugMessage("Failed installing MSI " + msi.FullName);
								// One failed install makes the overall result false, but the loop
								// still tries the remaining MSIs.
								b = false;
							}
						}
						else
						{
							Logger.GeneralDebugMessage("VC 110 Redistributable MSI is already installed ...");
						}
					}
				}
			}
			return b;
		}

		/// <summary>
		/// Reads ProductVersion and UpgradeCode from the package file, looks up the installed
		/// version for that upgrade code, and returns true when
		/// SharedUtilities.versionGreaterOrEqual says the installed version is at least the package
		/// version. Any exception is logged and yields false.
		/// </summary>
		public static bool isNewerVersionMsiInstalled(string packagePath)
		{
			Logger.GeneralDebugMessage("Checking if the msi " + packagePath + "is already installed");
			bool result = false;
			try
			{
				NativePackageUtilsWin32 nativePackageUtilsWin32 = new NativePackageUtilsWin32();
				string msiVersion = nativePackageUtilsWin32.GetPropertyFromPackage(packagePath, "ProductVersion");
				string upgradeCode = nativePackageUtilsWin32.GetPropertyFromPackage(packagePath, "UpgradeCode");
				string instVersion = nativePackageUtilsWin32.GetInstalledProductVersionEx(upgradeCode);
				
				if (string.IsNullOrEmpty(msiVersion) || string.IsNullOrEmpty(instVersion))
				{
					result = false;
				}
				if (SharedUtilities.versionGreaterOrEqual(instVersion, msiVersion))
				{
					result = true;
				}
			}
			catch (Exception ex)
			{
				Logger.DumpGeneralDebugException(ex, "Failed checking if the msi, " + packagePath + " is already installed", null);
			}
			return result;
		}

		private bool InstallMSI(System.IO.FileInfo msi)
		{
			var nativeUtils = new NativePackageUtilsWin32();
			UpdateCommand msiInstall = new UpdateCommand();
			// The ${...} placeholders are passed through as they are; filling them in is left to
			// the CommandRunner built below.
			msiInstall.command = @"-i ""${content.0.path}"" TARGETDIR=""${TALSARIO_TARGET_DIR}"" ";
			msiInstall.type = "MSI";
			msiInstall.options = "";

			Content content = new Content();
			content.name = msi.Name;
			content.uid = msi.FullName;
			content.location = msi.DirectoryName;
			msiInstall.content = new Content[] { content };

			// The runner is chosen by the command's "MSI" type, and its status output goes to the
			// status directory of the current update.
			CommandRunner runner = CommandRunner.factoryRunner(msiInstall, Paths.GetStatusDir(StandaloneUpdater.StandaloneUpdater.CurrentUpdateUid));
			bool success = runner.runCommand();
			if (success)
			{
				// The product code is read from the package only after a successful install, so
				// the uninstall step acts only on what this instance put on the device.
				_msiProductCode.Add(nativeUtils.GetPropertyFromPackage(msi.FullName, "ProductCode"));
			}
			return success;
		}

		/// <summary>
		/// Runs an MSI "-x &lt;ProductCode&gt;" command for each recorded code. A failure makes the
		/// result false, but the later codes are still tried; with nothing recorded it returns
		/// true.
		/// </summary>
		private bool UninstallVC_11_0_Redist()
		{
			bool b = true;
			if (_msiProductCode != null && _msiProductCode.Count > 0)
			{
				foreach (string productCode in _msiProductCode)
				{
					CommandRunner uninstaller =
						CommandRunner.factoryRunner(
							new UpdateCommand() { type = "MSI", command = "-x " + productCode },
							Paths.GetStatusDir(StandaloneUpdater.StandaloneUpdater.CurrentUpdateUid));
					if (uninstaller.runCommand())
					{
						Logger.GeneralDebugMessage("Uninstalled VC 110 Redistributable, MSi code:" + productCode);
					}
					else
					{
						b = false;
					}
				}
			}
			return b;
		}
		
		/// <summary>
		/// On first use, or while the cached name is null or empty, a throwaway instance runs the
		/// full GetDeviceOSTarget, including the temporary install and uninstall, and its failure
		/// message is discarded. If detection fails, the field stays empty and the next read tries
		/// again.
		/// </summary>
		public static string DeviceOSTargetName
		{
			get
			{
				if (string.IsNullOrEmpty(_deviceOSTargetName))
				{
					OSTarget os = new OSTargetPrereqChecker().GetDeviceOSTarget();
					if ( os != null)
					{
						_deviceOSTargetName = os.Name;
					}
				}
				return _deviceOSTargetName;
			}
			set { _deviceOSTargetName = value; }
		}

		/// <summary>
		/// Returns null when the file is missing, the install fails or parsing finds no supported
		/// target, with _failureMessage set in each case. Parsing runs only after a successful
		/// install.
		/// </summary>
		private OSTarget GetDeviceOSTarget()
		{
			OSTarget deviceOS = null;
			System.IO.FileInfo osFile = new System.IO.FileInfo(System.IO.Path.Combine(StandaloneUpdater.StandaloneUpdater.GetUpdateDir(), "ostargets.xml"));
			if (osFile.Exists)
			{
				try
				{
					bool installed = false;
					try
					{
						installed = InstallVC_11_0_Redist();
					}
					catch (Exception ex)
					{
						// The log keeps the exception text, but because installed stays false,
						// _failureMessage is then replaced by the plain install-failed message
						// below.
						_failureMessage = string.Format("Installation of VC 110 Redistributable MSI failed. Exception : : {0}", ex.Message);
						Logger.DumpGeneralDebugException(ex, _failureMessage, null);
					}
					if (installed)
					{
						// Routes the parser's debug output through DebugMessage into the general
						// log.
						OSTargetLogger.DebugMessage += DebugMessage;
						OSTargetParser otParser = new OSTargetParser();
						deviceOS = otParser.Parse(osFile.FullName);
						if (deviceOS != null)
						{
							Logger.GeneralDebugMessage("Device platform is " + deviceOS.Name);
							DeviceOSTargetName = deviceOS.Name;
						}
						else
						{
							this._failureMessage = "Device not a supported platform.";
						}
					}
					else
					{
						_failureMessage = "Installation of VC 110 Redistributable MSI failed";
					}
				}
				catch (Exception ex)
				{
					this._failureMessage = string.Format("Exception parsing OS targets from file {0} : {1}", osFile.FullName, ex.Message);
					Logger.DumpGeneralDebugException(ex, _failureMessage);
				}
				finally
				{
					// Sits in finally so the redistributables are removed whether parsing
					// succeeded, failed or threw. An uninstall failure sets _failureMessage even
					// when deviceOS is still returned.
					try
					{
						if (!UninstallVC_11_0_Redist())
						{
							_failureMessage = "UnInstallation of VC 110 Redistributable MSI failed";
						}
					}
					catch (Exception ex)
					{
						_failureMessage = string.Format("UnInstallation of VC 110 Redistributable MSI failed. Exception : : {0}", ex.Message);
					}
				}
			}
			else
			{
				_failureMessage = "Could not find OS targets file at " + osFile.FullName;
			}
			return deviceOS;
		}

		/// <summary>
		/// Generic arch/platform tags take precedence over ostarget. The ostarget value must equal
		/// the device's OS target name exactly, case-sensitively. If the device OS can't be
		/// determined, the status stays FAILURE and the message comes from GetDeviceOSTarget.
		/// </summary>
		public PrerequisiteStatus HasPrereqMet(string prereqsFile)
		{
			PrerequisiteStatus status = PrerequisiteStatus.FAILURE;
			string arch = null;
			string platform = null;
			if (HasGenericPlatformPrereq(prereqsFile, out arch, out platform))
			{
				Logger.GeneralDebugMessage("Prerequisite required : platform = " + platform + ", arch = " + arch);
				status = CheckPlatformAndArch(arch, platform);
			}
			else
			{
				string ostarget = StandaloneUpdater.Utility.GetFirstXmlTagValue(prereqsFile, "ostarget");
				if (!string.IsNullOrEmpty(ostarget))
				{
					Logger.GeneralDebugMessage("Checking if os target " + ostarget + " matches.");
					OSTarget deviceOS = GetDeviceOSTarget();
					if (deviceOS != null)
					{
						if(ostarget.Equals(deviceOS.Name))
						{
							Logger.GeneralDebugMessage(string.Format("Prerequisite target platform {0} matches device platform {1}", ostarget, deviceOS.Name));
							status = PrerequisiteStatus.SUCCESS;
						}
						else
						{
							_failureMessage = string.Format("Prerequisite target platform {0} does not match device platform {1}", ostarget, deviceOS.Name);
						}
					}
				}
				else
				{
					Novell.Talsario.SystemUpdate.StandaloneUpdater.PrereqCheckerUtil.LogPrereqNotSet(PREREQ_NAME);
					status = PrerequisiteStatus.SUCCESS;
				}
			}
			return status;
		}

		/// <summary>
		/// From the prereq file gets the required platform and os type.
		/// </summary>
		public static bool HasGenericPlatformPrereq(string prereqsFile, out string arch, out string platform)
		{
			arch = StandaloneUpdater.Utility.GetFirstXmlTagValue(prereqsFile, "arch");
			platform = StandaloneUpdater.Utility.GetFirstXmlTagValue(prereqsFile, "platform");
			// Both tags must be non-empty; with only one set, callers fall back to other checks.
			// Here that is the ostarget comparison, and in SatellitePrereqChecker it means no
			// skip.
			return !string.IsNullOrEmpty(arch) && !string.IsNullOrEmpty(platform);
		}

		/// <summary>
		/// Checks if the device platform and architecture match
		/// the required architecture and platform.
		/// </summary>
		/// <returns>true if matches, false if not</returns>
		private PrerequisiteStatus CheckPlatformAndArch(string arch, string platform)
		{
			PrerequisiteStatus status = PrerequisiteStatus.FAILURE;
			// The expected value is "64" on a 64-bit device and "32" otherwise, compared ignoring
			// case. For example, arch "64" on a 32-bit device fails at once, and OS targets are
			// never parsed.
			bool archMatches = (StandaloneUpdater.Utility.Is64BitDevice() ?
								ARCH64.Equals(arch, StringComparison.OrdinalIgnoreCase)
								: ARCH32.Equals(arch, StringComparison.OrdinalIgnoreCase));
			if (archMatches)
			{
				OSTarget deviceOS = GetDeviceOSTarget();
				if (deviceOS != null)
				{
					// Only a "windows" platform can pass, and the parsed ProductName must also
					// start with "windows" ignoring case; any other platform value, such as
					// "linux", fails here.
					if ("windows".Equals(platform, StringComparison.OrdinalIgnoreCase)
						&& deviceOS.ProductName.ToLower().StartsWith("windows"))
					{
						status = PrerequisiteStatus.SUCCESS;
						Logger.GeneralDebugMessage("Device matches platform = " + platform + " and arch = " + arch);
					}
					else
					{
						_failureMessage = "Device does not match required platform " + platform;
					}
				}
			}
			else
			{
				_failureMessage = "Device does not match required architecture " + arch;
			}
			return status;
		}
		#endregion

		#region private methods

		/// <summary>
		/// Formats the message with its args through string.Format before logging, matching the
		/// handler shape OSTargetLogger.DebugMessage expects.
		/// </summary>
		public static void DebugMessage(string message, params object[] args)
		{
			Logger.GeneralDebugMessage(string.Format(message, args));
		}
		#endregion

		#region Properties

		public string PrereqFailureMessage
		{
			get { return _failureMessage; }
		}
		#endregion
	}
}
