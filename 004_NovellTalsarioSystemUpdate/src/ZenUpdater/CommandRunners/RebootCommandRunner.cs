/*
 * Reads the first option of a reboot command and, when it asks to suppress the reboot, records
 * that in two static flags that other code reads through SuppressReboot and StartServices. A
 * suppressed reboot also runs zac.exe config-location with its output aimed at a file under the
 * working path, then creates a volatile key under HKEY_LOCAL_MACHINE holding a rebootless marker
 * value. The flags are static, so once one runner sets them they stay set for the rest of the
 * process; nothing here clears them. Failures of the zac call or the registry write are only
 * logged, and runCommand returns true in every case.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Debug;
using Microsoft.Win32;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
using Novell.Talsario.Resolver;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
	/// <summary>
	/// Handles the reboot control options of an update
	/// </summary>
	public class RebootCommandRunner : CommandRunner
	{
		/// <summary>
		/// Suppress a reboot
		/// </summary>
		public static bool SuppressReboot
		{
			get
			{
				return _suppressReboot;
			}
		}
	    /// <summary>
	    /// Whether the services are started after the update
	    /// </summary>
		public static bool StartServices
		{
			get
			{
				return _startServices;
			}
		}
	    /// <summary>
	    /// Path to the location of the config-location command output
	    /// </summary>
		readonly string CONFIG_LOCATION_OUTPUT_FILE = Path.Combine(BuildConfig.WORKING_PATH, "zmd" + Path.DirectorySeparatorChar + "previous-config-location.txt");
	    /// <summary>
	    /// Name of the volatile registry key name 
	    /// </summary>
		readonly string VOLATILE_REG_KEY = @"SOFTWARE\Novell\ZCM\Volatile";
	    /// <summary>
	    /// Name of the rebootless flag marker in the volatile registry key
	    /// </summary>
		readonly string REBOOTLESS_REG_KEY = @"RebootlessSystemUpdate";
		/// <summary>
		/// Predefined hive handle passed to RegCreateKeyEx; unchecked is needed because the
		/// constant is above int.MaxValue and becomes a negative int.
		/// </summary>
		private static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int) 0x80000002));

		/// <param name="command"></param>
		/// <param name="logDir"></param>
		public RebootCommandRunner( UpdateCommand command, string logDir ) : base( command, logDir ) 
		{ 
			;
		}
		/// <summary>
		/// Starts false and is only ever set to true in runCommand, never reset, so it holds for
		/// all later runner instances too.
		/// </summary>
		private static bool _suppressReboot = false;
		private static bool _startServices = true;

		public override bool runCommand()
		{
			bool retVal = true;
			String[] options = command.CommandOptions;
			if(options!=null && options.Length > 0)
			{
				debugMessage("Reboot command options = " + String.Join(",", options));
				// Only the first option decides the outcome; any further options are just logged.
				String option = options[0];
				if ( !string.IsNullOrEmpty( option ) )
				{
					// Comparison ignores case, so "suppressreboot" also matches; an unrecognized
					// value leaves both flags as they were.
					if(RebootControl.SuppressRebootWithoutStartServices.ToString().Equals(option,StringComparison.OrdinalIgnoreCase))
					{
						debugMessage("Suppressing reboot and disabling the starting of TalsaRio services.");
				    	// do not start TalsaRio services as well.
						_startServices = false;
						// now suppress reboot
						_suppressReboot = true;
					}
					else if (RebootControl.SuppressReboot.ToString().Equals(option,StringComparison.OrdinalIgnoreCase))
					{
						// suppress reboot
						_suppressReboot = true;
					}
				}

				// Reads the static flag, so an earlier runner's suppression makes a later reboot
				// command with any non-empty options repeat the persist and marker steps.
				if(SuppressReboot)
				{
					//persist agent config-location & NE
					PersistAgentLocationAndNE();
					//Marker to indicate that a rebootless run is being done
					MarkRebootlessSystemUpdate();
				}
			}
			return retVal;
		}

		void PersistAgentLocationAndNE()
		{
			int exitCode=0;
			string zaccmd=Path.Combine(BuildConfig.BINDIR, "zac.exe");
			try
			{
				// Passes config-location, a limit of 120*1000 = 120000 ms and the output file; the
				// exit code is only logged, so a nonzero code does not stop the marker from being
				// written.
				exitCode = launchProcess(zaccmd, "config-location", null, 120*1000,CONFIG_LOCATION_OUTPUT_FILE);
				debugMessage ("Command " + zaccmd + " config-location returned with exit code " + exitCode);
			}
			catch(Exception e)
			{
				debugMessage("Exception writing zac cl output to " + CONFIG_LOCATION_OUTPUT_FILE + " : " + e.Message);
			}
		}

		private void MarkRebootlessSystemUpdate()
		{
			IntPtr regResult=IntPtr.Zero;
			RegResult createOpenResult = RegResult.CreatedNewKey;
			IntPtr securityAttributes = IntPtr.Zero;
			try
			{
				// RegOption.Volatile makes Windows keep the key only in memory, so the marker is
				// gone after the next restart; a return of 0 means success.
				int callResult = RegCreateKeyEx(HKEY_LOCAL_MACHINE, VOLATILE_REG_KEY, 0, null,
					RegOption.Volatile, RegSAM.Write,securityAttributes,out regResult, out createOpenResult);
				debugMessage ("Creation of volatile registry key returned "+callResult);
				if (callResult == 0)
				{
					// The value is written through a second, managed handle opened for write, not
					// through the handle returned above.
					Microsoft.Win32.RegistryKey volatileKey= Microsoft.Win32.Registry.LocalMachine.OpenSubKey(VOLATILE_REG_KEY, true);
					volatileKey.SetValue(REBOOTLESS_REG_KEY, Boolean.TrueString);
				}
			}
			catch(Exception e)
			{
				debugMessage("Exception setting registry key " + REBOOTLESS_REG_KEY + " : "+e.Message);				
			}
		}

		#region externs
        /// <summary>
        /// Values for dwOptions; only Volatile is used in this class.
        /// </summary>
        [FlagsAttribute]
        public enum RegOption
        {
            NonVolatile = 0x0,
            Volatile = 0x1,
            CreateLink = 0x2,
            BackupRestore = 0x4,
            OpenLink = 0x8
        }

        public enum RegResult
        {
            CreatedNewKey = 0x00000001,
            OpenedExistingKey = 0x00000002
        }

        /// <summary>
        /// Access masks for samDesired; Write is the one used when creating the volatile key.
        /// </summary>
        [FlagsAttribute]
        public enum RegSAM
        {
            QueryValue = 0x00000001,
            SetValue = 0x00000002,
            CreateSubKey = 0x00000004,
            EnumerateSubKeys = 0x00000008,
            Notify = 0x00000010,
            CreateLink = 0x00000020,
            WOW64_32Key = 0x00000200,
            WOW64_64Key = 0x00000100,
            WOW64_Res = 0x00000300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }

		/// <summary>
		/// CharSet.Auto selects the Unicode entry point on current Windows, matching .NET strings.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Auto)]
		static extern int RegCreateKeyEx(IntPtr hKey, string lpSubKey,
			int Reserved, string lpClass, RegOption dwOptions, RegSAM samDesired,
			IntPtr lpSecurityAttributes, out IntPtr phkResult, out RegResult lpdwDisposition); 

		#endregion externs
	}
}
