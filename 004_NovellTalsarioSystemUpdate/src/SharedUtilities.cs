/*
 * Static helpers shared by system update code. They resolve the install home and its derived
 * directories, read integer and string settings from the cached SystemUpdate.xml with HKLM
 * registry values layered on top, and compare dotted versions. They also read the device GUID and
 * the last status from update logs, detect satellite roles from installed products, config files
 * and lock files, pull crypto properties from a deployed web app or its war through a Java helper,
 * and test IPv4 ranges. Settings flow from getZenHome to getSystemUpdateSettingString to
 * getSettingStringFromFile, and then getSetting or getStringSetting apply any registry override.
 * Several readers swallow errors and return a default or null, while getZenHome, the CA registry
 * helpers and the war extraction throw.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Novell.Talsario.SystemUpdate
{
    using Microsoft.Win32;
    using System.Collections;
    using System.Data;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;
    using System.Xml;
    using Novell.Talsario.Resolver;

    public class SharedUtilities
    {
        /// <summary>
        /// Full path of the device GUID file in the configuration directory, read by GetDeviceGuid.
        /// </summary>
        public static string DEVICE_GUID_FILE = BuildConfig.CONF_DIR + Path.DirectorySeparatorChar + "DeviceGuid";

        /// <summary>
        /// Names that may appear in satellite role lock files. The text after '=' must match one of
        /// them exactly for Enum.Parse in IsSatelliteRoleEnabled to succeed.
        /// </summary>
        public enum SatelliteRoleStatus { UNKNOWN, ENABLING, ENABLED, DISABLING, DISABLED };
        public const string AUTH_ROLE = "Authentication";
        /// <summary>
        /// HKLM subkey whose string values override settings from the XML cache in getSetting and
        /// getStringSetting.
        /// </summary>
        public const string REG_KEY_OVERRIDES = @"SOFTWARE\Novell\ZCM\SystemUpdate";
        /// <summary>
        /// Exact length the device GUID file's content must have. parseMask also uses it as the
        /// 32-bit width of an IPv4 mask.
        /// </summary>
        public const int RequiredGuidLength = 32;

        /// <summary>
        /// Product names checked by IsSatelliteRoleEnabled. Any one of them being installed is
        /// enough.
        /// </summary>
        private static string[] AUTHROLE_MSIS = new string[] {
                                                "TalsaRio Xplat Casaats",
                                                "novell-talsario-jre",
                                                "TalsaRio Equinox Jetty Container" };

        /// <summary>
        /// Returns whether running on a ZenServer or not
        /// </summary>
        public static bool IsRunningOnZenServer
        {
            get
            {
                // Enumerates every installed service and matches the name exactly,
                // case-sensitively.
                return Array.Exists<ServiceController>(ServiceController.GetServices(),
                    delegate(ServiceController service)
                    {
                        return service.ServiceName.Equals("ZENServer");
                    });
            }
        }
        public static void loadKnownVariables(Hashtable dictionary)
        {
            // The presence of TALSARIO_HOME is the only guard. If it exists, none of the other
            // keys are added, even if some are missing. If it is absent but another key already
            // exists, Add throws.
            if (!dictionary.ContainsKey("TALSARIO_HOME"))
            {
                // getZenHome throws when no home can be resolved, and it does so before any key is
                // added.
                string zenHome = getZenHome();
                dictionary.Add("TALSARIO_HOME", zenHome);
                // Derived keys are plain concatenations onto the stripped home. For example, a
                // home of C:\zen gives a TALSARIO_CONF of C:\zen\conf.
                dictionary.Add("TALSARIO_CONF", zenHome + @"\conf");
                dictionary.Add("TALSARIO_BIN", zenHome + @"\bin");
                dictionary.Add("TALSARIO_WORK", zenHome + @"\work");
                dictionary.Add("TALSARIO_SHARE", zenHome + @"\share");
                dictionary.Add("TALSARIO_TEMP", zenHome + @"\temp");
                dictionary.Add("TALSARIO_LOGS", zenHome + @"\logs");
                dictionary.Add("TALSARIO_INSTALL", zenHome + @"\install");
                dictionary.Add("TALSARIO_JAVA_LIB", zenHome + @"\lib\java");

                // The target directory is the grandparent of the home, so C:\a\b\zen gives C:\a.
                // When the home has no grandparent, the home itself is used.
                DirectoryInfo targetDir = new DirectoryInfo(zenHome);
                DirectoryInfo parentDir = Directory.GetParent(zenHome);
                if ((parentDir != null) && (parentDir.Parent != null))
                {
                    targetDir = parentDir.Parent;
                }

                dictionary.Add("TALSARIO_TARGET_DIR", targetDir.FullName);
            }
        }
        /// <summary>
        /// Returns if version1 >= version2
        /// </summary>
        /// <param name="version1"></param>
        /// <param name="version2"></param>
        /// <returns></returns>
        public static bool versionGreaterOrEqual(string version1, string version2)
        {
            // if no version2 is provided, return true
            if (version2 == null)
            {
                return true;
            }

            // if version1 is null, return false
            if (version1 == null)
            {
                return false;
            }

            // Components are compared left to right as integers. For example, "1.10" against "1.9"
            // compares 1 with 1, then 10 with 9, so the result is true, which a plain string
            // compare would get wrong.
            string[] version1Components = version1.Split('.');
            string[] version2Components = version2.Split('.');
            for (int i = 0; i < version1Components.Length; i++)
            {
                try
                {
                    // When version1 still has components after version2 runs out, version1 counts
                    // as greater, so "1.2.1" against "1.2" is true.
                    if (version2Components.Length <= i)
                    {
                        return true;
                    }

                    int version1Component = int.Parse(version1Components[i]);
                    int version2Component = int.Parse(version2Components[i]);
                    if (version1Component != version2Component)
                    {
                        return version1Component > version2Component;
                    }
                }
                catch (Exception e)
                {
                    // If either component of a pair is not numeric, that pair falls back to string
                    // CompareTo. Equal strings move on to the next component.
                    if (version1Components[i].CompareTo(version2Components[i]) != 0)
                    {
                        return version1Components[i].CompareTo(version2Components[i]) > 0;
                    }
                }
            }

            // Reached only when every compared component is equal. "1.2" against "1.2.0" has fewer
            // components and returns false, while "1.2" against "1.2" returns true.
            return version1Components.Length >= version2Components.Length;
        }

        public static string getZenHome()
        {
            // The environment variable takes priority and is not validated. Only the
            // BuildConfig.PREFIX fallback must contain a bin directory.
            string homeDesignation = System.Environment.GetEnvironmentVariable("TALSARIO_HOME");
            if (homeDesignation == null)
            {
                homeDesignation = BuildConfig.PREFIX;
                if (homeDesignation == null || !isValidZenHome(homeDesignation))
                {
                    throw new Exception("TALSARIO_HOME variable not set");
                }
            }

            // Trailing separators are stripped so callers can append @"\conf" and similar without
            // doubling them. For example, "C:\zen\" becomes "C:\zen".
            while (homeDesignation.EndsWith("\\") || homeDesignation.EndsWith("/"))
            {
                homeDesignation = homeDesignation.Remove(homeDesignation.Length - 1);
            }

            return homeDesignation;
        }

        private static bool isValidZenHome(string zenhome)
        {
            // A home counts as valid only when it has a bin subdirectory.
            string bin_dir = Path.Combine(zenhome, "bin");
            bool exists = Directory.Exists(bin_dir);
            return exists;
        }
        
        protected static string  getSystemUpdateSettingString(string settingName,
            string defaultValue)
        {
            string settingValue = defaultValue;
            // getZenHome throws rather than returning null when no home resolves, so that
            // exception reaches the caller of this method.
            string zenHome = getZenHome();

            if (zenHome != null)
            {
                // Get SystemUpdate.XML from Cache folder
                FileInfo settingXml = new FileInfo(
                    Path.Combine(zenHome, "cache/zmd/settings/SystemUpdate.xml"));
                // A missing settings file leaves the default in place.
                if (settingXml.Exists)
                {
                    settingValue = getSettingStringFromFile(settingXml,
                        settingName, defaultValue);
                }
            }

            return settingValue;
        }

        protected static string getSettingStringFromFile(FileInfo settingXml,
            string settingName,
            string defaultValue)
        {
            string settingValue = defaultValue;
            XmlReader reader=null;
            try
            {
                // Only the first element whose name matches case-insensitively is used. Malformed
                // XML or an unreadable file leaves defaultValue.
                reader = XmlReader.Create(settingXml.FullName);
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element &&
                        reader.Name.Equals(settingName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // A self-closing element yields the default.
                        if (reader.IsEmptyElement)
                        {
                            break;
                        }
                        // Read until we hit a text element or the end of this one
                        while (reader.Read() &&
                                reader.NodeType != XmlNodeType.Text && reader.NodeType != XmlNodeType.EndElement);
                        // Child start elements are skipped, so the first text node found, even
                        // inside a nested element, becomes the value. If the end element comes
                        // first, the default stays.
                        if (reader.NodeType == XmlNodeType.Text)
                        {
                            settingValue = reader.Value;
                        }
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return settingValue;
        }

        public static string GetHostNameFromURI(string uri)
        {
            // The Uri constructor throws for relative or malformed input.
            Uri uriAddr = new Uri(uri);
            return uriAddr.Host;
        }

        public static int GetPortFromURI(string uri)
        {
            Uri uriAddr = new Uri(uri);
            return uriAddr.Port;
        }

        public static bool IsCertificateUpdate(string currentUpdate)
        {
            // True only for a non-null id that begins with this fixed prefix.
            if (currentUpdate != null && currentUpdate.StartsWith("5000000000"))
                return true;

            return false;
        }

        public static string getCN(string subject)
        {
            string cn=null;
            // "CN=Root CA, O=Org" splits into "CN=Root CA" and " O=Org", and the first pair named
            // CN, matched case-insensitively, returns "Root CA". Segments with no '=' or with more
            // than one are skipped, and null comes back when no CN pair is found.
            string[] pairs = subject.Split(",".ToCharArray());
            foreach (string pair in pairs)
            {
                string[] pairComps = pair.Split("=".ToCharArray());
                if (pairComps.Length == 2)
                {
                    string name = pairComps[0].Trim();
                    if (name.Equals("CN",
                                     StringComparison.OrdinalIgnoreCase))
                    {
                        cn = pairComps[1].Trim();
                        break;
                    }
                }
            }

            return cn;
        }

        public static int getSetting(string valueName, int defaultValue)
        {
            int value = defaultValue;

            // A missing or non-numeric XML value, or a failure to resolve the home, keeps
            // defaultValue because the exception is swallowed.
            try
            {
                // Read value from XML cache file
                value = Int32.Parse(
                    getSystemUpdateSettingString(valueName, defaultValue.ToString()));
            }
            catch (Exception)
            { }

            // Allow me to set the following properties in the registry if I need to:
            RegistryKey settings = null;
            try
            {
                // A non-empty registry string then overrides the XML value. XML 30 with registry
                // "60" yields 60, while a non-numeric registry string keeps 30.
                settings =  Registry.LocalMachine.OpenSubKey(REG_KEY_OVERRIDES);
                if (settings != null)
                {
                    string retValue = (string)settings.GetValue(valueName);
                    // The key is closed and nulled before parsing, so the finally block does not
                    // close it a second time.
                    settings.Close();
                    settings = null;

                    if (!string.IsNullOrEmpty(retValue))
                        value = Int32.Parse(retValue);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (settings != null)
                    settings.Close();
            }

            return value;
        }

        public static string getStringSetting(string valueName, string defaultValue)
        {
            // Unlike in getSetting, this call sits outside any try, so an exception from
            // getZenHome propagates to the caller.
            string value = getSystemUpdateSettingString(valueName, defaultValue);

            RegistryKey settings = null;
            try
            {
                settings = Registry.LocalMachine.OpenSubKey(REG_KEY_OVERRIDES);
                if (settings != null)
                {
                    string retValue = (string)settings.GetValue(valueName);
                    settings.Close();
                    settings = null;

                    // Empty registry strings are ignored, so they cannot blank out the XML value.
                    if (!string.IsNullOrEmpty(retValue))
                        value = retValue;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (settings != null)
                    settings.Close();
            }
            
            return value;
        }

        public static string GeneratePassword()
        {
            Random rand = new Random((int)DateTime.Now.Ticks);
            // The length is 16 to 31 bytes because Random.Next excludes its upper bound. The
            // time-seeded Random only picks the length.
            byte[] authData = new byte[rand.Next(16, 32)];

            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                // The byte values themselves come from the cryptographic generator.
                rng.GetBytes(authData);
            }
            // Each byte becomes two uppercase hex digits, so the result has 32 to 62 characters.
            StringBuilder hex = new StringBuilder(authData.Length * 2);
            foreach (byte b in authData)
                hex.AppendFormat("{0:X2}", b);

            return hex.ToString();
        }

        public static string ReadDataFromFile(string filename)
        {
            string content = null;
            try
            {
                // Any read failure, not only a missing file, yields null.
                content = File.ReadAllText(filename);
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception e)
            {
            }
            return content;
        }

        /// <summary>
        /// Get Device GUID from DeviceGUID file. Performs basic validation,
        /// which ensures that the GUID is prefixed by specific number of bytes
        /// </summary>
        /// <returns>Null if the file is not found</returns>
        public static string GetDeviceGuid()
        {
            string guidData = null;

            try
            {
                // The content must be exactly 32 characters and is not trimmed, so any other
                // length, including one with a trailing newline, returns null. Read failures also
                // return null.
                guidData = File.ReadAllText(DEVICE_GUID_FILE);
                if ((guidData != null) && (guidData.Length != RequiredGuidLength))
                {
                    guidData = null;
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception e)
            {
            }

            return guidData;
        }


        public static ArrayList GetConfigurationServers(string filePath)
        {
            ArrayList configServers = new ArrayList(); 

            // A missing file returns an empty list.
            if (File.Exists(filePath))
            {
                string sLine = null;
                // Collection starts on the third line counted from the first line containing
                // "configuration", case-insensitively, and stops at the first blank line. A header
                // line, a separator line, then two host lines and a blank line return the two
                // hosts.
                using (StreamReader sr = new StreamReader(new FileStream(filePath, FileMode.Open))) 
                {
                    int startLength = 0;
                    bool readLine = false;
                    bool bIsConfiguration = false;
                    while ((sLine = sr.ReadLine()) != null)
                    {
                        sLine = sLine.Trim();
                        if (sLine.ToLower().Contains("configuration"))
                        {
                            // Once set, this flag stays true, so later lines containing the word
                            // do not restart the count.
                            bIsConfiguration = true;
                        }

                        if (bIsConfiguration)
                        {
                            startLength++;
                            if (startLength > 2)
                            {
                                readLine = true;
                            }
                        }

                        // The first blank line after collection has begun ends the block.
                        if (readLine && sLine.Length == 0)
                        {
                            break;
                        }

                        if (readLine && sLine.Length != 0)
                        {
                            configServers.Add(sLine);
                        }
                    }
                }
            }
            return configServers;
        }

        public static string GetLineWithText(string filePath, string text)
        {
            string sLine = null;
            bool foundLine = false;

            // Returns the first line containing text, matched case-sensitively, or null when no
            // line does. A missing file throws when the FileStream opens.
            using (StreamReader sr = new StreamReader(new FileStream(filePath, FileMode.Open)))
            {
                while ((sLine = sr.ReadLine()) != null)
                {
                    if (sLine.Contains(text))
                    {
                        foundLine = true;
                        if (foundLine)
                            break;            
                    }
                }
            }

            return sLine;
        }

        public static int ExecuteProcess(string cmd, string args, out string output)
        {
            output = null;
                                    
            // UseShellExecute must be false for standard output to be redirected. cmd runs
            // directly, and args is passed as a single string.
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(cmd);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            psi.Arguments = args;

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo = psi;
            process.Start();

            // Standard output is read to the end before waiting for exit, so the child cannot
            // block on a full pipe.
            output = process.StandardOutput.ReadToEnd();
            while (!process.HasExited)
            {
                process.WaitForExit();
            }

            sw.Stop();
            // Only standard output is captured. The exit code is returned, and the text comes back
            // through output.
            return process.ExitCode;
        }

        public static string GetCACertNameFromRegistry()
        {
            string registryValueName = "CASubject";
            string regPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Novell\ZCM";
            string regPathWow64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Novell\ZCM";

            try
            {
                // A 64-bit process reads the Wow6432Node copy of the key, and a 32-bit process
                // reads the plain path.
                if (Is64BitDevice())
                {
                    // A missing value returns the empty default. A missing key makes GetValue
                    // return null, and the resulting failure is rethrown as a general exception
                    // with the original text appended.
                    return Microsoft.Win32.Registry.GetValue(regPathWow64, registryValueName, "").ToString();
                }
                else
                {
                    return Microsoft.Win32.Registry.GetValue(regPath, registryValueName, "").ToString();
                }
            }
            catch (Exception e)
            {
                throw new Exception("Exception reading CA certificate from registry" + e, null);
            }

        }

        public static void AddCACertNameToRegistry(string CASubject)
        {


            string registryValueName = "CASubject";
            string regPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Novell\ZCM";
            string regPathWow64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Novell\ZCM";

            try
            {
                // Uses the same 64-bit or 32-bit path choice as GetCACertNameFromRegistry, so a
                // value written here is read back there. SetValue creates the key if it is absent,
                // and any failure is rethrown wrapped.
                if (Is64BitDevice())
                {
                    Microsoft.Win32.Registry.SetValue(regPathWow64, registryValueName, CASubject, Microsoft.Win32.RegistryValueKind.String);
                }
                else
                {
                    Microsoft.Win32.Registry.SetValue(regPath, registryValueName, CASubject, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Exception adding CA Subject to registry" + e, null);
            }
        }

        public static bool IsSatelliteRoleEnabled(string role)
        {
            // Check for an active role MSI
            bool found = AreRoleMSIsInstalled(AUTH_ROLE, AUTHROLE_MSIS);
            // The installed-product check always uses the authentication list. The role argument
            // only selects which lock file is read.
            if (!found)
            {
                try
                {
                    string satRoleDir = System.IO.Path.Combine(BuildConfig.CONF_DIR, "Satellite");
                    if (System.IO.Directory.Exists(satRoleDir))
                    {
                        System.IO.FileInfo satRoleFile =
                            new System.IO.FileInfo(System.IO.Path.Combine(satRoleDir, role + ".lock"));
                        if (satRoleFile.Exists)
                        {
                            string status = null;
                            using (System.IO.TextReader tr = new StreamReader(satRoleFile.FullName))
                            {
                                status = tr.ReadLine();
                                tr.Close();
                            }
                            // The lock file's first line is read, and the text after the first '='
                            // is parsed case-sensitively, so "status=ENABLED" gives ENABLED. A
                            // line with no '=' is parsed whole. An empty file, an unknown name or
                            // any read error leaves found false.
                            SatelliteRoleStatus roleStatus =
                                (SatelliteRoleStatus)Enum.Parse(typeof(SatelliteRoleStatus), status.Substring(status.IndexOf('=') + 1));
                            if (roleStatus == SatelliteRoleStatus.ENABLED)
                                found = true;
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }

            return found;
        }
        /// <summary>
        /// Returns true at the first product that reports a non-empty installed version. A lookup
        /// error for one product is skipped and the next one is tried.
        /// </summary>
        private static bool AreRoleMSIsInstalled(string role, string[] msis)
        {
            /// Check for an active role MSI
            bool found = false;
            NativePackageUtilsWin32 nativeUtils = new NativePackageUtilsWin32();

            // Check all the role msis, looking for any one to find when it was installed.
            foreach (string msi in msis)
            {
                try
                {
                    string version = nativeUtils.GetInstalledProductVersion(msi);
                    if (!String.IsNullOrEmpty(version))
                    {
                        found = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Just ignore it and check the next MSI!
                }
            }
            return found;
        }

        public static Utils.Properties ReadCasaCryptoFileFromWarFile()
        {
            string output = null;
            Utils.Properties props = null;

            string webAppsDir =
                Path.Combine(Path.Combine(Path.Combine(BuildConfig.PREFIX, "webserver"), "webapps"), "CasaAuthTokenSvc");
            string propertyFile = Path.Combine(Path.Combine(webAppsDir, "WEB-INF"), "classes" + Path.DirectorySeparatorChar + "casa_crypto.properties");
            // An already deployed properties file is used directly. Otherwise the war is extracted
            // into a scratch folder and the file is read from there.
            if (File.Exists(propertyFile))
            {
                props = new Utils.Properties(propertyFile);
            }
            else
            {
                // This is to be done for certificate server and all Satellite configured devices (including proxies).
                // We use the war file from the installation to extract the casa_crypto.properties

                string warFile = Path.Combine(Path.Combine(Path.Combine(BuildConfig.PREFIX, "webserver"), "webapps"), "CasaAuthTokenSvc.war");
                string tempFolder = Path.Combine(Path.Combine(BuildConfig.WORKING_PATH, "temp"), "ats");
                // Output left by an earlier extraction is removed first, and a failure to delete
                // it is ignored.
                if (Directory.Exists(tempFolder))
                {
                    try
                    {
                        Directory.Delete(tempFolder, true);
                    }
                    catch
                    {

                    }
                }
                int exitCode = extractWarFile(warFile, tempFolder, out output);
                // A non-zero exit from the Java helper throws with the helper's captured output.
                if (exitCode != 0)
                {
                    throw new Exception("Unable to extract " + warFile + " to " + tempFolder + " directory. Output: " + output);
                }
                propertyFile = Path.Combine(Path.Combine(Path.Combine(tempFolder, "WEB-INF"), "classes"), "casa_crypto.properties");
                if (File.Exists(propertyFile))
                {
                    // The scratch folder is removed only after the properties object has been
                    // created. If the file is missing, the exception leaves the folder in place.
                    props = new Utils.Properties(propertyFile);
                    try
                    {
                        Directory.Delete(tempFolder, true);
                    }
                    catch { }
                }
                else
                {
                    throw new Exception(propertyFile + " file not present after extraction... check if " + warFile + " is correct...");
                }
            }

            return props;
        }

        private static int extractWarFile(string srcFile, string destFile, out string standardoutput)
        {
            standardoutput = null;
            // Builds a classpath run of the form -cp "<bin>\certificate-activator.jar" <reader
            // class> "<war>" "<dest>". The paths are quoted so they survive spaces.
            string args = string.Format("-cp \"{0}\" {1} \"{2}\" \"{3}\"",
                Path.Combine(BuildConfig.BINDIR, "certificate-activator.jar"),
                "com.novell.talsario.certificate.activator.CasaCryptoReader",
                srcFile, destFile);
            // Uses the Java runtime under the install prefix rather than one found on PATH.
            string cmd = Path.Combine(Path.Combine(Path.Combine(Path.Combine(BuildConfig.PREFIX, "share"), "java"), "bin"), "java.exe");
            int exitCode = ExecuteProcess(cmd, args, out standardoutput);
            // The helper's output is echoed to the console and also returned through
            // standardoutput.
            Console.WriteLine(standardoutput);
            return exitCode;
        }

        public static bool Is64BitDevice()
        {
            // IntPtr is 8 bytes only in a 64-bit process, so this reports the bitness of the
            // current process.
            if (IntPtr.Size == 8)
            {
                return true;
            }

            return false;
        }

        public static void readLastStatus(string suLogFolder, string updateID, out UpdateStatus status, out StatusMessage message, string component)
        {
            // Reads system-update.log in the update's own folder. Status and message stay UNKNOWN
            // when the file is absent or no line qualifies.
            string file = Path.Combine(Path.Combine(suLogFolder, updateID), "system-update.log");
            status = UpdateStatus.UNKNOWN;
            message = StatusMessage.UNKNOWN;

            if (File.Exists(file))
            {
                StreamReader sr = null;
                try
                {
                    sr = new StreamReader(file);
                    StringBuilder output = new StringBuilder();
                    string line = sr.ReadLine();
                    string savedLine = null;
                    while (line != null)
                    {
                        // Lines containing [DEBUG] are skipped. With a component filter, only
                        // lines containing "[component]", matched case-insensitively, qualify.
                        // savedLine ends up as the last qualifying line in the file.
                        if (line.IndexOf("[DEBUG]") == -1)
                        {
                            if (component != null)
                            {
                                if (line.IndexOf("[" + component + "]", StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    savedLine = line;
                                }
                            }
                            else
                            {
                                savedLine = line;
                            }
                        }

                        line = sr.ReadLine();
                        if (line != null && savedLine != null)
                        {
                            output.AppendLine(savedLine);
                        }
                    }

                    if (output.Length == 0 && savedLine != null)
                    {
                        output.AppendLine(savedLine);
                    }

                    sr.Close();
                    sr = null;

                    // Only that last qualifying line is parsed. Read or parse exceptions propagate
                    // after the finally block closes the reader.
                    if (savedLine != null)
                    {
                        // Parse out the status and status message
                        parseStatusMessage(savedLine, out status, out message);
                    }
                }
                finally
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }
                }
            }
        }

        public static void parseStatusMessage(string statusString, out UpdateStatus status, out StatusMessage message)
        {
            // Search for matches to open and close square brackets
            Regex regex = new Regex(@"\[.*?\]");

            // Find matches.
            MatchCollection matches = regex.Matches(statusString);

            // Report on each match.
            string[] items = new string[matches.Count];
            int i = 0;
            foreach (Match match in matches)
            {
                string value = match.Value;
                // Strips the enclosing brackets, so "[x]" becomes "x". The lazy pattern gives one
                // match per bracket pair, so "[a][b]" yields "a" and "b" rather than one run.
                items[i] = value.Substring(1, value.Length - 2);
                i++;
            }

            status = UpdateStatus.UNKNOWN;
            message = StatusMessage.UNKNOWN;
            if (items != null && items.Length > 8)
            {
                // The status is taken from the ninth bracketed field and the message from the
                // eighth. A line with fewer than nine brackets leaves both unknown,
                // and an unknown status name throws from Enum.Parse.
                status = (UpdateStatus)Enum.Parse(typeof(UpdateStatus), items[8]);
                if (items.Length > 1)
                {
                    try
                    {
                        // An unrecognized message name is ignored and leaves message UNKNOWN,
                        // unlike an unrecognized status.
                        message = (StatusMessage)Enum.Parse(typeof(StatusMessage), items[7]);
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
        }

        public static bool ImagingRoleEnabled()
        {
            // Check for an active role MSI
            string role = "Imaging";
            string[] roleMsis = new string[] { "Novell TFTP Service",
                                                "Novell TalsaRio Preboot Service",
                                                "Novell Proxy DHCP Service",
                                                "Novell TalsaRio Preboot Policy Service",
                                                "TalsaRio PXE Client Files",
                                                "TalsaRio Preboot Partition Updates",
                                                "TalsaRio Image Multicast Utlity"};
            string[] roleFiles = new string[] { BuildConfig.CONF_DIR + "/novell-proxydhcp.conf",
                                                    BuildConfig.CONF_DIR + "/novell-tftp.conf",
                                                    BuildConfig.CONF_DIR + "/novell-pbserv.conf",
                                                    BuildConfig.CONF_DIR + "/novell-zmgprebootpolicy.conf",
                                                    BuildConfig.CONF_DIR + "/novell-zenimgweb.conf"};

            // Three checks run in order and stop at the first hit: installed imaging products,
            // then any listed config file, then an Imaging.lock file that mentions ENABLED.
            bool found = AreRoleMSIsInstalled(role, roleMsis);
            if (!found)
            {
                found = AreRoleFilesPresent(role, roleFiles);
            }
            
            if (!found)
            {
                found = IsRoleEnabled(role);
            }

            return found;

        }

        private static bool AreRoleFilesPresent(string role, string[] files)
        {
            bool found = false;
            FileInfo roleFile;

            foreach(string file in files)
            {
                roleFile = new FileInfo(file);
                // The file's presence alone counts, and its contents are not read.
                if (roleFile.Exists)
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        private static bool IsRoleEnabled(string roleName)
        {
            bool isEnabled = false;
            // Any occurrence of ENABLED in the lock file's text counts as enabled. A missing file,
            // empty content or a read error yields false.
            string roleLockFile = System.IO.Path.Combine(System.IO.Path.Combine(BuildConfig.CONF_DIR, "Satellite"),roleName + ".lock");
            if (File.Exists(roleLockFile))
            {
                try
                {
                    using (StreamReader reader = new StreamReader(roleLockFile))
                    {
                        string data = reader.ReadToEnd();
                        if (!string.IsNullOrEmpty(data))
                            isEnabled = data.Contains("ENABLED");
                    }
                }
                catch (Exception e)
                {
                }
            }

            return isEnabled;
        }

        public static bool IsAddressInRange(string clientIPAddress, string ipAddress, string mask)
        {
            bool success = false;
            uint ipAddrRange = parseIP(ipAddress);
            uint mask_int = parseMask(mask);
            uint clientIP = parseIP(clientIPAddress);
 
            uint addrRange_andMask = ipAddrRange & mask_int;
            uint clientIP_andMask = mask_int & clientIP;

            if(clientIP_andMask == addrRange_andMask)
                success = true;

            return success;
        }
        public static uint parseIP(string IPNumber)
        {
            uint address = 0;
            string[] octets = IPNumber.Split(new char[]{'.'});
            if (octets.Length == 4)
            {
                address = ((uint)Convert.ToInt32(octets[0]) << 24);
                address += ((uint)Convert.ToInt32(octets[1]) << 16);
                address += ((uint)Convert.ToInt32(octets[2]) << 8);
                address += (uint)Convert.ToInt32(octets[3]);
            }
            return address;
        }

        public static uint parseMask(string mask)
        {
            uint mask_int = 0;

            uint hex_mask = 0xffffffff;

            // A dotted mask is parsed as an address. Otherwise the value is treated as a prefix
            // length.
            if (mask.Contains("."))
            {
                mask_int = parseIP(mask);
            }
            else
            {
                // "24" shifts 0xFFFFFFFF left by 32 - 24 = 8 bits, giving 0xFFFFFF00.
                int zeroBits = int.Parse(mask);
                // convert the mask to an int
                mask_int = hex_mask << (RequiredGuidLength - zeroBits);
            }

            return mask_int;
        }
    }
}
