/*
 * Finds which satellite roles the device already has and checks them against the comma-separated
 * "roles" tag of an update's prereqs file. Each role is detected by up to three tests, tried in
 * turn until one succeeds: an installed product from the role's MSI list, an existing file from
 * its file list, or a Satellite/<role>.lock file containing "ENABLED". Content and Collection use
 * only the lock file, and Authentication has no file test. The check is skipped, as success,
 * whenever generic arch/platform tags are set. Every check that is not skipped also refreshes the
 * static DetectedRoles cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Novell.Talsario.SystemUpdate.StandaloneUpdater;
using Novell.Talsario.Resolver;

namespace Novell.Talsario.SystemUpdate.PreReqs
{
	internal class SatellitePrereqChecker : IPrereqChecker
	{
		#region Private Members

		private const string PREREQ_NAME = "Satellite Roles";

		/// <summary>
		/// Product names looked up as installed products; finding any one of them marks the role as
		/// present.
		/// </summary>
		private string[] JOINPROXY_ROLE_MSIS = new string[]{"Novell TalsaRio Join Proxy"};
		private string[] JOINPROXY_ROLE_FILES = new string[] { BuildConfig.CONF_DIR + "/joinproxy.properties" };
		/// <summary>
		/// Finding any one of these installed marks the Imaging role.
		/// </summary>
		private string[] IMAGING_ROLE_MSIS = new string[] { "Novell TFTP Service", "Novell TalsaRio Preboot Service", "Novell Proxy DHCP Service", "Novell TalsaRio Preboot Policy Service", "TalsaRio PXE Client Files", "TalsaRio Preboot Partition Updates", "TalsaRio Image Multicast Utlity" };
		/// <summary>
		/// The existence of any one of these files marks Imaging, and the check stops at the first
		/// one found.
		/// </summary>
		private string[] IMAGING_ROLE_FILES = new string[] { BuildConfig.CONF_DIR + "/novell-proxydhcp.conf", BuildConfig.CONF_DIR + "/novell-tftp.conf",
															BuildConfig.CONF_DIR + "/novell-pbserv.conf", BuildConfig.CONF_DIR + "/novell-zmgprebootpolicy.conf", BuildConfig.CONF_DIR + "/novell-zenimgweb.conf" };
		private string[] AUTHROLE_MSIS = new string[] { "TalsaRio Xplat Casaats", "novell-talsario-jre", "TalsaRio Equinox Jetty Container" };

		/// <summary>
		/// These strings are the entries of the detected list and the base names of the lock files;
		/// entries in the "roles" tag must be spelled the same way to match.
		/// </summary>
		public const string IMAGING_ROLE = "Imaging";
		public const string CONTENT_ROLE = "Content";
		public const string COLLECTION_ROLE = "Collection";
		public const string AUTH_ROLE = "Authentication";
		public const string JOINPROXY_ROLE = "JoinProxy";

		private string _failureMessage = String.Empty;
		/// <summary>
		/// Static cache, filled lazily by DetectedRoles and overwritten by each HasPrereqMet call
		/// that is not skipped.
		/// </summary>
		private static List<string> _detectedRoles;
		#endregion

		#region IPrereqChecker implmentation

		public string Name
		{
			get { return PREREQ_NAME; }
		}

		private bool IsPrereqTobeSkipped(string prereqsFile)
		{
			bool skip = false;
			string arch = null;
			string platform = null;
			if (OSTargetPrereqChecker.HasGenericPlatformPrereq(prereqsFile, out arch, out platform))
			{
				Logger.GeneralDebugMessage(string.Format("Skipping satellite pre-requisite check since generic platform prerequisites platform {0} and arch {1} are set.", platform, arch));
				skip = true;
			}
			return skip;
		}

		public PrerequisiteStatus HasPrereqMet(string prereqsFile)
		{
			PrerequisiteStatus status = PrerequisiteStatus.FAILURE;

			if (!IsPrereqTobeSkipped(prereqsFile))
			{
				string roleCollection = Utility.GetFirstXmlTagValue(prereqsFile, "roles");
				List<string> installedSatRoles = AreSatelliteRolesDetected();
				// The fresh detection replaces the cache, so later readers of DetectedRoles see
				// this result instead of running detection again.
				DetectedRoles = installedSatRoles;

				if (!string.IsNullOrEmpty(roleCollection))
				{
					// Splits on commas only, without trimming, so each entry is compared exactly
					// as written.
					List<string> roles = new List<string>(roleCollection.Split(','));
					// When roles are required but none are detected, the check fails with a
					// message listing the required roles.
					if (installedSatRoles.Count > 0)
					{
						if (Utility.AreListsEqual(roles, installedSatRoles))
						{
							status = PrerequisiteStatus.SUCCESS;
						}
						else
						{
							this._failureMessage = string.Format("Satellite roles {0} detected on device, do not match required roles {1}",
									Utility.IEnumerabletoString<string>(installedSatRoles), Utility.IEnumerabletoString<string>(roles));
						}
					}
					else
					{
						this._failureMessage = string.Format("No satellite roles detected on device. Required roles are " + string.Join(",", roles.ToArray()));
					}
				}
				else
				{
					Novell.Talsario.SystemUpdate.StandaloneUpdater.PrereqCheckerUtil.LogPrereqNotSet(PREREQ_NAME);
					// With no roles required, a device that has any detected role fails; only a
					// device with no roles passes.
					if (installedSatRoles.Count > 0)
					{
						_failureMessage = string.Format("Satellite roles {0} detected on device, though no prerequisite set.", string.Join(",", installedSatRoles.ToArray()));
					}
					else
					{
						status = PrerequisiteStatus.SUCCESS;
					}
				}
			}
			else
			{
				status = PrerequisiteStatus.SUCCESS;
			}
			return status;
		}

		/// <summary>
		/// A null cache triggers detection on a new instance; an empty result is still a list and
		/// is cached, so detection is not repeated.
		/// </summary>
		public static List<string> DetectedRoles
		{
			get
			{
				if (_detectedRoles == null)
				{
					_detectedRoles = new SatellitePrereqChecker().AreSatelliteRolesDetected();
					Logger.GeneralDebugMessage("Satellite roles detected : " + Utility.IEnumerabletoString<string>(_detectedRoles));
				}
				return _detectedRoles;
			}
			set
			{
				_detectedRoles = value;
			}
		}

		/// <summary>
		/// Find out if the device is a satellite.
		/// </summary>
		private List<string> AreSatelliteRolesDetected()
		{
			// Roles are appended in a fixed order: Imaging, Content, Collection, Authentication,
			// JoinProxy. An empty list means the device has no satellite role.
			List<string> roles = new List<string>();

			if (ImagingRoleDetected())
			{
				roles.Add(IMAGING_ROLE);
			}
			if (ContentRoleDetected())
			{
				roles.Add(CONTENT_ROLE);
			}
			if (CollectionRoleDetected())
			{
				roles.Add(COLLECTION_ROLE);
			}
			if (AuthRoleDetected())
			{
				roles.Add(AUTH_ROLE);
			}
			if (JoinProxyRoleDetected())
			{
				roles.Add(JOINPROXY_ROLE);
			}

			if (roles.Count > 0)
			{
				Logger.GeneralDebugMessage("Following roles are detected on the device: " + Utility.IEnumerabletoString<string>(roles));
			}

			return roles;
		}

		/// <summary>
		/// Returns true at the first product with a non-empty installed version. A lookup that
		/// throws is logged and counted as not installed, and the loop moves on to the next
		/// product.
		/// </summary>
		private bool AreRoleMSIsInstalled(string role, string[] msis)
		{
			bool installed = false;
			NativePackageUtilsWin32 nativePackageUtils = new NativePackageUtilsWin32();
			foreach (string msi in msis)
			{
				try
				{
					if (!string.IsNullOrEmpty(nativePackageUtils.GetInstalledProductVersion(msi)))
					{
						installed = true;
						Logger.GeneralDebugMessage("Detected " + role + " : MSI " + msi + " found to be installed.");
						break;
					}
				}
				catch (Exception ex)
				{
					Logger.DumpGeneralDebugException(ex, "Detecting " + role + " : error checking if " + msi + " is installed.", null);
				}
			}
			if (!installed)
			{
				Logger.GeneralDebugMessage("No packages found installed for role " + role);
			}
			return installed;
		}

		private bool AreRoleFilesPresent(string role, string[] files)
		{
			bool installed = false;
			foreach (string file in files)
			{
				FileInfo fi = new FileInfo(file);
				if (fi.Exists)
				{
					installed = true;
					Logger.GeneralDebugMessage("Detecting " + role + " : file " + fi.FullName + " found.");
					break;
				}
			}
			if (!installed)
			{
				Logger.GeneralDebugMessage("No files found for role " + role);
			}
			return installed;
		}

		/// <summary>
		/// The file test runs only when no MSI matched, and the lock-file test only when both
		/// earlier tests failed.
		/// </summary>
		private bool JoinProxyRoleDetected()
		{
			bool roleEnabled = false;
			roleEnabled = AreRoleMSIsInstalled(JOINPROXY_ROLE, JOINPROXY_ROLE_MSIS);
			if (!roleEnabled)
			{
				roleEnabled = AreRoleFilesPresent(JOINPROXY_ROLE, JOINPROXY_ROLE_FILES);
			}
			if (!roleEnabled)
			{
				roleEnabled = IsRoleEnabled(JOINPROXY_ROLE);
			}

			return roleEnabled;
		}

		private bool AuthRoleDetected()
		{
			bool roleEnabled = AreRoleMSIsInstalled(AUTH_ROLE, AUTHROLE_MSIS);
			if (!roleEnabled)
			{
				roleEnabled = IsRoleEnabled(AUTH_ROLE);
			}
			return roleEnabled;
		}

		private bool CollectionRoleDetected()
		{
			return IsRoleEnabled(COLLECTION_ROLE);
		}

		private bool ContentRoleDetected()
		{
			return IsRoleEnabled(CONTENT_ROLE);
		}

		private bool ImagingRoleDetected()
		{
			bool roleEnabled = AreRoleMSIsInstalled(IMAGING_ROLE, IMAGING_ROLE_MSIS);
			if (!roleEnabled)
			{
				roleEnabled = AreRoleFilesPresent(IMAGING_ROLE, IMAGING_ROLE_FILES);
			}
			if (!roleEnabled)
			{
				roleEnabled = IsRoleEnabled(IMAGING_ROLE);
			}
			return roleEnabled;
		}

		public string PrereqFailureMessage
		{
			get { return _failureMessage; }
		}
		#endregion

		#region Private Methods

		private bool IsRoleEnabled(string roleName)
		{
			bool enabled = false;
			// For "Imaging", for example, this is <CONF_DIR>/Satellite/Imaging.lock.
			string lockFile = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "Satellite"), roleName + ".lock");
			if (File.Exists(lockFile))
			{
				try
				{
					using (StreamReader rd = new StreamReader(lockFile))
					{
						string line = rd.ReadToEnd();
						if (!string.IsNullOrEmpty(line))
						{
							// A substring match, so any content containing "ENABLED" counts. A
							// missing or empty file, or a read error, leaves the role disabled.
							enabled = line.Contains("ENABLED");
							Logger.GeneralDebugMessage("Satellite Status in file " + lockFile + " is " + enabled);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.DumpGeneralDebugException(ex, "Exception reading file, " + lockFile, null);
				}
			}
			return enabled;
		}
		#endregion
	}
}
