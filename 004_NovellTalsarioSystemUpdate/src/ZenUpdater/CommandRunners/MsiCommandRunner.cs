using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Services;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

using Novell.Talsario.Common;
using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
	/// <summary>
	/// This class handles the installation of the MSI commands that the zenUpdater can handle.
	/// 
	/// In XML the MSI is specified in the following manner:
	/// 
	/// <update_command zenCommand="msi" zenTarget="&zen;">
	///   <command>ZevProvider_Remediate.msi REINSTALL=FEATURES_SET REINSTALLMODE=amus</command>
	///   <update_content href="cache:/ZevProvider_Remediate.msi"/> 
	/// </update_command>
	/// 
	/// </summary>
	public class MsiCommandRunner : CommandRunner
	{
        #region Members
        /// <summary>
        /// Win32 error codes returned by the msi.dll calls.
        /// </summary>
        private struct Win32Errors
        {
            internal const uint ERROR_SUCCESS = 0;
            internal const uint ERROR_NOT_ENOUGH_MEMORY = 8;
            internal const uint ERROR_INVALID_PARAMETER = 87;
            internal const uint ERROR_MORE_DATA = 234;
            internal const uint ERROR_NO_MORE_ITEMS = 259;
            internal const uint ERROR_UNKNOWN_PRODUCT = 1605;
            internal const uint ERROR_UNKNOWN_PROPERTY = 1608;
            internal const uint ERROR_BAD_CONFIGURATION = 1610;
        }

        //Zen MSI defaults
        /// <summary>
        /// Added to the msi package for GroupMSI purpose.
        /// </summary>
        private const string OPTION_GROUP_MSI = "GROUP_MSI";
        private const string OPTION_SKIP_IF_INSTALLED = "SKIP_IF_INSTALLED";
        private const string ATTRIBUTE_REPORT_FAILURE = "reportfailure";

        /// <summary>
        /// A GUID written with braces is 38 characters long, so 39 leaves room for the terminating
        /// null in native buffers.
        /// </summary>
        private const int GuidLen = 39;     // 39 = the length of a GUID enclosed in braces - "{6CE3EDED-F212-11d3-889D-0004AC84F74D}"
        //MSI Registry keys
        private const string UpgradeCodeRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";

        /// <summary>
        /// Hex-digit group sizes for the registry's packed GUID form. Each group is reversed on its
        /// own, and together they add up to 32 digits.
        /// </summary>
        private static readonly int[] GuidRegistryFormatPattern = new int[] { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 };

        /// <summary>
        /// This counter is static and shared by every runner in the process, which keeps the
        /// generated log names unique.
        /// </summary>
        protected static int commandCount = 0;

        protected string cmd_options = null; // command line options of the msiexec call

        // mappings between upgrade codes and product codes, loaded from the registry on first use
        private static Hashtable upgradeCodeToProductCodes;
        private static Hashtable productCodeToUpgradeCode;


        /// <summary>
        /// This value is the maximum milli-seconds time the a msi install process is allowed to run before declaring it as failure
        /// </summary>
        public int timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }


        /// <summary>
        /// This value is the return code from the msiexec command line tool
        /// </summary>
        public int msiExecReturnCode
        {
            get { return _msiReturnCode; }
            set { _msiReturnCode = value; }
        }

        /// <summary>
        /// Default msiexec arguments: REBOOT=ReallySuppress ALLUSERS=1, a verbose log file unless a log option is given, and /qn
        /// </summary>
        public string defaultMSIArgs
        {
            get
            {
                StringBuilder retVal = new StringBuilder();
                retVal.Append("REBOOT=ReallySuppress ALLUSERS=1");

                // ContentIndex must still point inside content. Once it goes past the end, no
                // package-specific arguments are added.
                if (command.content != null && command.content.Length > command.ContentIndex) {

                    if (command.content[command.ContentIndex].name.ToLower().Contains("novell-talsario-fde-sec")) {
                        retVal = new StringBuilder();
                        // This replaces the default arguments built above, so ALLUSERS=1 is
                        // dropped for this package.
                        retVal.Append(" REBOOT=ReallySuppress REINSTALLMODE=vomus UPGD=1 ADMINPWD={11111111-2222-3333-4444-555555555555} WMIQUERY=0 ");
                    }

                    if (command.content[command.ContentIndex].name.ToLower().Contains("novell-talsario-fde-11")) {
                        retVal.Append(" TARGETDIR=\"${TALSARIO_TARGET_DIR}\"");
                    }
                }

                // The check runs on the raw command line and is case-sensitive, so a caller's "/L"
                // still gets a default log added.
                if (cmd_options.Contains("/l") == false)
                {
                    if (command.content == null || command.content.Length == 0)
                        retVal.Append(" /lvx*+ \"" + logDir + "\\" + @"command" + (commandCount++) + @".log""");
                    else
                        retVal.Append(" /lvx*+ \"" + logDir + "\\" + @"${content." + command.ContentIndex + @"}.log""");

                }

                // /qn always comes last, so installs run silently whatever the command supplies.
                retVal.Append(" /qn");
                debugMessage("Default args: " + retVal.ToString());

                return retVal.ToString();
            }
        }



		//
		// This is the msiexec.exe return code and will return 0 if everything was successful and non-zero if an error occured.	
		private int _msiReturnCode;

		/// <summary>
		/// 7,200,000 ms is 2 hours.
		/// </summary>
		protected int _timeout = 7200000;  // Timeout for maximum time the MSI package can take.  2 Hours
        #endregion

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="command">UpdateCommand object that contains all of the information on what the command is ant how to run it</param>
		public MsiCommandRunner(UpdateCommand command, string logDir) : base(command, logDir)
		{
			cmd_options = command.command;
		}

		/// <summary>
		/// After setting the correct command and arguments this function will call the process launcher using the
		/// msiexec.exe command to launch MSI tasks.
		/// </summary>
		/// <returns>true/false depending on whether the launch of the Operating System command was successful.</returns>
		public override bool runCommand()
		{
			bool success = true;
			//set flag for performing reboot
			bool shouldReboot = false;
			// The REINSTALL option runs every package a second time with REINSTALL=ALL.
			bool reinstall = command.hasZENOption("REINSTALL");

			// construct arguments
			string arguments = resolveString(cmd_options + " " + defaultMSIArgs);
            // This has to happen before the install, because it reads the name at the current
            // ContentIndex.
            this.ResetFolderPermissions();

            if (command.content != null && command.content.Length > 0)
            {

                if (command.hasZENOption(OPTION_GROUP_MSI))
                {
                    debugMessage("This MSI command has a control MSI, attempting to install");

                    try
                    {
                        // A reboot request from the control package is recorded, and the dependent
                        // packages still run before the exception is thrown again.
                        success = processMSI(arguments, reinstall);
                    }
                    catch (RebootRequiredException)
                    {
                        shouldReboot = true;
                    }

                    // The control package is always the first one. Advancing the index makes sure
                    // it is not installed a second time in the loop.
                    command.ContentIndex++;

                    if (success)
                    {
                        debugMessage("Control MSI installed successfully, will install the dependent MSIs");
                    }
                }
                if (success)
                {
                    while (command.ContentIndex < command.content.Length)
                    {
                        // The arguments are rebuilt for each package so that the ${content.N} log
                        // name follows ContentIndex.
                        arguments = resolveString(cmd_options + " " + defaultMSIArgs);

                        try
                        {
                            // Failures add up, and the loop carries on installing the remaining
                            // packages.
                            success &= processMSI(arguments, reinstall);
                        }
                        catch (RebootRequiredException)
                        {
                            shouldReboot = true;
                        }

                        command.ContentIndex++;
                    }

                    //now throw
                    if (shouldReboot)
                        throw new RebootRequiredException();
                }
                else
                {
                    debugMessage("Control MSI failed to install, installation of the dependent MSIs have been skipped.");
                    //this happens only for grou msi failure
                    //now check if this command is marked to report failure or not
                    if (!command.getBooleanZENAttributeValue(OPTION_GROUP_MSI, ATTRIBUTE_REPORT_FAILURE))
                    {
                        // A failed control package counts as success unless its GROUP_MSI option
                        // has reportfailure set to true.
                        success = true;
                    }
                }
            }
            else
            {
                // The reinstall option is not applied when there is no content.
                success = processMSI(arguments, false);
            }

			return success;
		}


        private void ResetFolderPermissions()
        {
            try
            {
                if (command.content != null && command.content.Length > command.ContentIndex)
                {
                    string updateName = command.content[command.ContentIndex].name.ToLower();
                    // The language package name contains the primary agent name, so it is excluded
                    // explicitly.
                    if (updateName.Contains("novell-talsario-primary-agent") && !updateName.Contains("novell-talsario-primary-agent-langs-client"))
                    {
                        // Reset permissions on the cache folder since the primary update resets it.
                        string dir = Path.Combine(BuildConfig.PREFIX, "cache");

                        debugMessage("Resetting ACLs for folder " + dir);
                        this.ResetFolderPermissions(dir);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while resetting permissions is ignored, and the install goes ahead.
                debugMessage("Unable to reset permission for cache folder");
            }
        }

        private void ResetFolderPermissions(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                return;
            }

            DirectoryInfo dir_info = new DirectoryInfo(folderPath);
            DirectorySecurity dir_sec = dir_info.GetAccessControl();
            // Inheritance is turned off, and inherited rules are dropped instead of being copied,
            // so only the rules set below remain.
            dir_sec.SetAccessRuleProtection(true, false);

            SecurityIdentifier admin_sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // Translate turns the well-known SIDs into the local account names, whatever language
            // the system uses.
            NTAccount admin_user = (NTAccount)admin_sid.Translate(typeof(NTAccount));
            SecurityIdentifier user_sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            NTAccount user = (NTAccount)user_sid.Translate(typeof(NTAccount));

            dir_sec.ResetAccessRule(new FileSystemAccessRule(user, FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));

            dir_sec.ResetAccessRule(new FileSystemAccessRule(admin_user, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            dir_info.SetAccessControl(dir_sec);
        }


        /// <summary>
        /// This function installs the MSI and validates the return value to determin 
        /// whether the installation failed or not.
        /// </summary>
        /// <param name="arguments">string - Arguments</param>
        /// <returns>true/false depending on whether the launch of the Operating System command was successful.</returns>
        protected bool processMSI(string arguments, bool reinstall)
        {
            // before installing, check if the the SKIP_IF_INSTALLED has been specified, in this case deploy an agent will not
            //Zen policy deploy an agent, so it doesn't run the zmd msi with skip if installed flag
            if (this.command.hasZENOption(OPTION_SKIP_IF_INSTALLED))
            {
                debugMessage("SKIP_IF_INSTALLED is set to true for this MSI, testing if it is installed");
                if (newerVersionInstalled())
                {
                    debugMessage("Current or newer version of this MSI is already installed, skipping and returning Success.");
                    return true;
                }

                debugMessage("Package is either not installed or the installed version is older than the current MSI, will install/upgrade the package.");
            }


            bool success = true;
            bool shouldReboot = false;
            //system path to msiexec.exe

            string command = getSys32Dir(true) + "msiexec.exe";

            try
            {
                success = installMSI(command, arguments);
            }
            catch (RebootRequiredException ree)
            {
                if (!reinstall)
                {
                    // When reinstall is not set, the reboot request goes straight to the caller.
                    throw ree; // *** important *** 
                }

                // When reinstall is set, the reboot is put off, and the code falls through to the
                // reinstall pass below.
                shouldReboot = true;
            }

            if (success)
            {
                if (reinstall)
                {
                    debugMessage("Sleeping for 2 seconds before reinstalling");
                    // There is a 2 second pause before the second msiexec run.
                    System.Threading.Thread.Sleep(2000);
                    arguments += " REINSTALL=ALL REINSTALLMODE=vamus";
                    success = installMSI(command, arguments);

                    // This is only reached when the reinstall pass succeeds. A failed reinstall
                    // returns false, and the deferred reboot is dropped.
                    if (shouldReboot)
                        throw new RebootRequiredException();	// *** Important ***
                }
            }
            return success;
        }

        /// <summary>
        /// Checks if current version of package (to be installed) is already installed
        /// </summary>
        public virtual bool newerVersionInstalled()
        {

            debugMessage("Checking for newer version.");

            string mycommandline = cmd_options;  // e.g.  /i log.msi /qn REBOOT=SUPPRESS
            // A path that contains spaces gets split apart here and may then fail to match .msi.
            string[] cmdopts = mycommandline.Split(' ');

            foreach (string val in cmdopts)
            {
                string oneval = resolveString(val);
                if (oneval.IndexOf(".msi", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // remove quotes if needed
                    if (oneval.StartsWith("\"")) { oneval = oneval.Substring(1); }
                    if (oneval.EndsWith("\"")) { oneval = oneval.Substring(0, oneval.Length - 1); }

                    debugMessage("Checking package " + oneval);
                    try
                    {
                        NativePackageUtilsWin32 pkgutil = new NativePackageUtilsWin32();
                        string packageVersion = pkgutil.GetPropertyFromPackage(oneval, "ProductVersion");
                        string packageName = pkgutil.GetPropertyFromPackage(oneval, "ProductName");
                        string upgradeCode = pkgutil.GetPropertyFromPackage(oneval, "UpgradeCode");
                        string installedVersion = pkgutil.GetInstalledProductVersionEx(upgradeCode);

                        debugMessage("Package name: '" + packageName + "' upgradeCode: '" + upgradeCode + "' packageVersion: " + packageVersion + " installedVersion: " + installedVersion);
                        // When either version is unknown, the package is treated as not installed,
                        // so the install goes ahead.
                        if (string.IsNullOrEmpty(packageVersion) || string.IsNullOrEmpty(installedVersion))
                        {
                            //if we coudn't determine the version then don't 
                            return false;
                        }
                        if (SharedUtilities.versionGreaterOrEqual(installedVersion, packageVersion))
                        {
                            // Only a true result stops the search early. A package that is older
                            // moves the loop on to the next token.
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        string exceptionMessage = ex.Message.Replace('\r', ' ').Replace('\n', ' ');
                        debugMessage("Exception caught trying to determine installed version " + exceptionMessage);
                    }
                }
            }
            return false;
        }



        /// <summary>
        /// The Windows Installer Service has a list of installed packages that are arranged by product ID.  These Product ID's are inside the MSI
        /// files.  There are also "Upgrade Codes" that can be used to refer to a group of product ID's, for example Primary MSI, Skulk MSI and 
        /// Update MSI can (although it is not necessarily the case that they do)refer to different products but have the same "Update Code"
        /// 
        /// If an MSI makes reference to an Update Code for the uninstall commands then we need to loop through all product ID's that reference
        /// said update command so we can uninstall all of them.
        /// 
        /// This command will take the update code for the uninstall command and return the list of Product ID's that the uninstall needs to take 
        /// place for.
        /// </summary>
        public static ArrayList getProductCodes(string code)
        {
            // this is where a mapping will store upgrade codes to product codes
            if (upgradeCodeToProductCodes == null)
            {
                // The maps are filled once for the whole process. Anything installed after that
                // first call is not picked up.
                upgradeCodeToProductCodes = new Hashtable();
                productCodeToUpgradeCode = new Hashtable();

                // open registry and load all existing item into memory
                RegistryKey rvkroot = Registry.LocalMachine;
                // The key is opened with write access even though it is only read here. Without
                // write rights the open throws.
                rvkroot = rvkroot.OpenSubKey(UpgradeCodeRegistryKey, true);
                if (rvkroot != null)
                {
                    string[] upgradeCodes = rvkroot.GetSubKeyNames();
                    foreach (string upgradeCode in upgradeCodes)
                    {
                        // For each upgrade code, add to the list all the product codes it maps to
                        RegistryKey sub_reg_key = rvkroot.OpenSubKey(upgradeCode);
                        if (sub_reg_key != null)
                        {
                            string[] splits = sub_reg_key.Name.Split('\\');

                            // A subkey name that is not 32 characters long makes
                            // ConvertFromRegistryFormat throw, and that exception is not caught
                            // here.
                            string up_code = "{" + ConvertFromRegistryFormat(splits.Length == 0 ? sub_reg_key.Name : splits[splits.Length - 1]).ToString().ToUpper() + "}";
                            string[] prod_codes = sub_reg_key.GetValueNames();
                            foreach (string product_code_key in prod_codes)
                            {
                                string prod_code = "{" + ConvertFromRegistryFormat(product_code_key).ToString().ToUpper() + "}";

                                ArrayList products_list = (ArrayList)upgradeCodeToProductCodes[up_code];
                                if (products_list == null)
                                {
                                    products_list = new ArrayList();
                                    // Its okay to add the new arraylist to the map because we did not get
                                    // it from the map and we are building it for its first use
                                    upgradeCodeToProductCodes[up_code] = products_list;
                                }

                                products_list.Add(prod_code);
                                // Hashtable.Add throws if a product code appears under two upgrade
                                // codes.
                                productCodeToUpgradeCode.Add(prod_code, up_code);
                            }
                        }
                    }
                }
            }

            // Go through the same exercise for the key being product code or upgrade code

            string product_code = code;
            // Lookups are matched against the upper-case braced form, for example "{ABC...}".
            product_code = product_code.ToUpper();
            // if its product code, then find the associated update code
            string associtated_upgrade_code = (string)productCodeToUpgradeCode[product_code];
            if (associtated_upgrade_code != null)
                product_code = associtated_upgrade_code;

            // now update code will either be the original update code provided by the user or the one which was 
            // found to be associted with the product code provided by the user

            ArrayList result = (ArrayList)upgradeCodeToProductCodes[product_code];
            if (result == null)
            {
                result = new ArrayList();
                // An unknown code falls back to itself, so msiexec is given the original code
                // unchanged.
                result.Add(code); // consider the user specified code as the only product code which is 
                // to be uninstalled
            }

            return result;
        }

        public static string GetProductInfo(string productCode, string propertyName)
        {

            if (String.IsNullOrEmpty(productCode))
            {
                Console.WriteLine("productCode  empty");
            }
            if (String.IsNullOrEmpty(propertyName))
            {
                Console.WriteLine("ZMD.MsiBadPropName");
            }

            StringBuilder out1 = new StringBuilder(1);
            int length = 0;
            // The first call, made with length 0, is expected to return ERROR_MORE_DATA together
            // with the required length, which does not count the terminating null.
            uint result = Msi.MsiGetProductInfo(productCode, propertyName, out1, ref length);
            if (result == (uint)Win32Errors.ERROR_MORE_DATA)
            {
                // One extra character is added for the null terminator before the second call.
                length++;
                out1.EnsureCapacity(length);
                result = Msi.MsiGetProductInfo(productCode, propertyName, out1, ref length);

                if (result == (uint)Win32Errors.ERROR_SUCCESS)
                {
                    return out1.ToString();
                }

                return null;
            }

            // Any first result other than ERROR_MORE_DATA returns null, including ERROR_SUCCESS
            // for an empty value.
            return null;
        }



        private static string ConvertToRegistryFormat(Guid productCode)
        {
            // It does not seem to be a simple reverse, the first 2 bytes
            // are reversed, then the third 2 bytes are reversed with the 
            // remainder not reversed
            return Reverse(productCode, GuidRegistryFormatPattern);
        }

        private static Guid ConvertFromRegistryFormat(string upgradeCode)
        {
            // The registry form is 32 hex digits with no dashes or braces.
            if (upgradeCode == null || upgradeCode.Length != 32)
            {
                throw new FormatException("Product code was in an invalid format");
            }

            // It does not seem to be a simple reverse, the first 2 bytes
            // are reversed, then the third 2 bytes are reversed with the 
            // remainder not reversed
            upgradeCode = Reverse(upgradeCode, GuidRegistryFormatPattern);
            return new Guid(upgradeCode);
        }

        private static string Reverse(object value, params int[] pattern)
        {
            // Dashes are stripped so that the pattern can walk through one continuous run of 32
            // hex digits.
            string val = value.ToString().Replace("-", "");
            StringBuilder sb = new StringBuilder();
            int i = 0;
            foreach (int len in pattern)
            {
                // For example, with pattern 8 the first group "12345678" becomes "87654321".
                string part = val.Substring(i, len);
                char[] tmp = part.ToCharArray();
                for (int j = tmp.Length - 1; j >= 0; j--)
                {
                    sb.Append(tmp[j]);
                }
                i += len;
            }

            return sb.ToString();
        }


        /// <summary>
        /// Launches msiexec and waits until the process is completed, using the timeout of this runner.
        /// For uninstall commands the code given is translated to the list of product codes, which are uninstalled one after the other.
        /// </summary>
        /// <param name="command">input: string containing the name of the application to be executed.</param>
        /// <param name="arguments">input: string contains the arguments to be passed to the application</param>
        /// <returns>true/false depending on whether the installation was successful.</returns>
        protected bool installMSI(string command, string arguments)
        {
            debugMessage("launching: " + command);
            debugMessage("arguments: " + arguments);

            string[] splits = arguments.Split(' ');
            // An uninstall is recognised only by "-x" as the very first token, immediately
            // followed by the code.
            if (splits[0].Equals("-x"))
            {
                // Windows installer does not support uninstall using the update code.
                // Zen Server executer cannot translate the UpdateCode location into informaion as to which products 
                // should be uninstalled.
                // Here we will have the code that will match windows intallers records that has the uprade code
                // This in turn will give the product id that we can use in the msi operation
                // So for example if primary, skulk and update msi has the same update code, we will get the same list
                // of product codes. The code would loop through that had issue the uninstall commands for each might
                // be out of the way at this point.

                string update_code = splits[1];

                // get the product codes for respecive update code
                ArrayList product_codes = MsiCommandRunner.getProductCodes(update_code);
                StringBuilder product_list = new StringBuilder();
                product_list.Append("Code " + update_code + " translated to the list of product codes: ");
                for (int i = 0; i < product_codes.Count; i++)
                    product_list.Append((i == 0 ? "" : ", ") + product_codes[i]);

                debugMessage(product_list.ToString());

                bool result = true;
                foreach (string product_code in product_codes)
                {
                    // now install each product code
                    debugMessage("Uninstalling " + product_code);
                    product_list = new StringBuilder();
                    product_list.Append(splits[0]);
                    // The token that held the code is replaced with each product code in turn, and
                    // every other argument stays the same.
                    splits[1] = product_code;
                    for (int i = 1; i < splits.Length; i++)
                        product_list.Append(" " + splits[i]);
                    bool i_result = _InstallMsi(command, product_list.ToString());

                    debugMessage("Uninstallation for " + product_code + ": " + i_result);

                    // Every product is uninstalled even after one of them fails. The result is
                    // false if any uninstall failed.
                    result = result && i_result;
                }
                return result;
            }

            return _InstallMsi(command, arguments);
        }//installMSI

        private bool _InstallMsi(string command, string arguments)
        {

            bool success = true;
            //try and install the MSI and handle reboot errors
            msiExecReturnCode = launchProcess(command, arguments, null, timeout);
            // Under Linux an exit code arrives as its low byte: the codes checked below are taken back.
            foreach (int code in new int[] { 1603, 1605, 1618, 1638, 1641, 3010 })
                if (msiExecReturnCode == (code & 0xFF)) msiExecReturnCode = code;

            //check return code and throw exceptions when we need to reboot
            if (msiExecReturnCode != 0) // Not successfully installed
            {
                // 1641 means a reboot was started and 3010 means a reboot is needed. Both count as
                // success and are reported by throwing.
                if (1641 == msiExecReturnCode || 3010 == msiExecReturnCode)
                {
                    //This is a success condition just a reboot is required
                    debugMessage("Installation Requests/Requires reboot. MSIEXEC Return Code: " + msiExecReturnCode);
                    throw new RebootRequiredException();

                }
                else if (1638 == msiExecReturnCode) // Product is already installed
                {
                    debugMessage("Package is already installed, skipping. MSIEXEC Return Code: " + msiExecReturnCode);
                }
                else if (1605 == msiExecReturnCode) // Product was not there
                {
                    // This searches the whole argument string, so a "-x" appearing anywhere turns
                    // 1605 into success.
                    if (arguments.IndexOf("-x") == -1)
                    {
                        success = false;
                        setStatus(UpdateStatus.ERROR, StatusMessage.MSI_INSTALL_ERROR, new string[] { resolveString("${content." + this.command.ContentIndex + "}"), msiExecReturnCode.ToString() });
                    }
                    else
                    {
                        //skip the uninstall
                        debugMessage("Package is not installed, no reason to uninstall. MSIEXEC Return Code: " + msiExecReturnCode);

                        // Set the msi return code to 0 for success
                        msiExecReturnCode = 0;
                    }
                }
                else if (1618 == msiExecReturnCode)
                {//System is already processing a package installation
                    // 1618 means another installation is already running. It is passed up as an
                    // exception so the caller can deal with it.
                    throw new MsiUnavailableException();
                }
                else if (1603 == msiExecReturnCode && newerVersionInstalled())  // 1603 - could be a newer version is already installed.
                {
                    debugMessage("MSI installation is considered as successful though msiexe returned an error code 1603, since the newer version of the package is already installed.");
                }
                else // Any other error
                {
                    //error occured
                    success = false;

                    setStatus(UpdateStatus.ERROR, StatusMessage.MSI_INSTALL_ERROR, new string[] { resolveString("${content." + this.command.ContentIndex + "}"), msiExecReturnCode.ToString() });
                }

            }
            else
            {
                debugMessage("MSI installation was successfull. MSIEXEC Return Code: " + msiExecReturnCode);
            }
            return success;

        }//installMSI

	}//MSICommandRunner

    #region Interop Methods
    // If you want to use native code, use the following class as 
    // template, and add the required functions/status/stringbuilder
    // capablity to it. After you have the native methods implemented
    // then write a top level wrapper to it.  This will enable the 
    // actual call to your method to be managed code like the other 
    // providers use.
    //
    // Of course if your native code is not packge code then you will have
    // to write your own link up

    internal class Msi
    {
        // Product property strings
        internal const string INSTALLPROPERTY_INSTALLEDPRODUCTNAME = "InstalledProductName";
        internal const string INSTALLPROPERTY_VERSIONSTRING = "VersionString";
        internal const string INSTALLPROPERTY_INSTALLEDPACKAGENAME = "PackageName";
        internal const string INSTALLPROPERTY_UPGRADECODE = "UpgradeCode";

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiEnumProducts(int iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetProductInfo(string product, string property, [Out]StringBuilder value, ref int valueLen);
    }
    #endregion
}//ZenUpdater

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
	public class MsiUnavailableException : Exception
	{
		public MsiUnavailableException() {}
	}
}
