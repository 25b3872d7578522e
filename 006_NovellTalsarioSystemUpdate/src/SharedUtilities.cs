/*
 * Static helpers for the update tools. They resolve the install root and its well-known
 * subfolders, and read numeric and string settings from an XML settings file with local-machine
 * registry overrides. They also probe whether server roles are installed or enabled, parse status
 * logs, versions, certificate subjects and IPv4 ranges, and run external processes. Most path work
 * goes through BuildConfig, whose static fields are filled when this class first touches them,
 * including in the DEVICE_GUID_FILE initializer. Most failures are swallowed and become defaults
 * or null, while getZenHome, the CA registry helpers and the crypto-file extraction throw instead.
 */
using System;
using System.Collections;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.Cryptography;
using System.IO;
using System.Xml;
using System.Text;
using Novell.Talsario.SystemUpdate.Utils;
using System.Diagnostics;
using Microsoft.Win32;

namespace Novell.Talsario.SystemUpdate
{
    public class SharedUtilities
    {
        /// <summary>
        /// States as spelled in a role lock file. IsSatelliteRoleEnabled matches these names
        /// exactly with Enum.Parse.
        /// </summary>
        public enum SatelliteRoleStatus { UNKNOWN, ENABLING, ENABLED, DISABLING, DISABLED}

        /// <summary>
        /// Evaluated during type initialization, so using any member of this class runs
        /// BuildConfig's registry lookups first.
        /// </summary>
        public static string DEVICE_GUID_FILE = Novell.Talsario.Resolver.BuildConfig.CONF_DIR + System.IO.Path.DirectorySeparatorChar + "DeviceGuid";
        public const string AUTH_ROLE = "Authentication";
        /// <summary>
        /// Installed-product names checked by IsSatelliteRoleEnabled; finding any one of them
        /// counts as the role being present.
        /// </summary>
        private static string[] AUTHROLE_MSIS = new string[] { "TalsaRio Xplat Casaats", "novell-talsario-jre", "TalsaRio Equinox Jetty Container"};
        /// <summary>
        /// Local-machine subkey whose string values override the XML settings in getSetting and
        /// getStringSetting.
        /// </summary>
        public const string REG_KEY_OVERRIDES = @"SOFTWARE\Novell\ZCM\SystemUpdate";
        /// <summary>
        /// The exact length a device GUID file must have, and also the upper bound used when sizing
        /// generated passwords.
        /// </summary>
        public const int RequiredGuidLength = 32;

        public static bool IsRunningOnZenServer
        {
            get
            {
                // True when any installed Windows service has exactly this service name. The
                // comparison is ordinal and case-sensitive.
                return Array.Exists(ServiceController.GetServices(), delegate(ServiceController service) { return service.ServiceName.Equals("ZENServer"); });
            }
        }

        public static void loadKnownVariables(Hashtable dictionary)
        {
            // The TALSARIO_HOME key acts as the marker that the whole set is already present; if
            // only some keys exist, Add throws on the first duplicate.
            if (!dictionary.ContainsKey("TALSARIO_HOME"))
            {
                // getZenHome throws when no home can be resolved, which leaves the dictionary
                // untouched. The sub-paths are joined with backslashes regardless of platform.
                String zenHome = getZenHome();
                dictionary.Add("TALSARIO_HOME", zenHome);
                dictionary.Add("TALSARIO_CONF", zenHome + "\\conf");
                dictionary.Add("TALSARIO_BIN", zenHome + "\\bin");
                dictionary.Add("TALSARIO_WORK", zenHome + "\\work");
                dictionary.Add("TALSARIO_SHARE", zenHome + "\\share");
                dictionary.Add("TALSARIO_TEMP", zenHome + "\\temp");
                dictionary.Add("TALSARIO_LOGS", zenHome + "\\logs");
                dictionary.Add("TALSARIO_INSTALL", zenHome + "\\install");
                dictionary.Add("TALSARIO_JAVA_LIB", zenHome + "\\lib\\java");

                //this is target dir
                DirectoryInfo targetDir = new DirectoryInfo(zenHome);

                // The target directory is two levels above the home, e.g. C:\A\B\C gives C:\A. If
                // the home is too close to the drive root to have a grandparent, the home itself
                // is used.
                DirectoryInfo parentDir = Directory.GetParent(zenHome);

                if (parentDir != null && parentDir.Parent != null)
                {
                    targetDir = parentDir.Parent;
                }

                dictionary.Add("TALSARIO_TARGET_DIR", targetDir.FullName);
            }
        }

        /// <summary>
        /// Compares dot-separated versions part by part, numerically when both parts parse as
        /// integers and by string CompareTo otherwise. A null version2 counts as smaller, and a
        /// null version1 as smaller than any non-null version. Example: 1.2.10 against 1.2.9
        /// decides on 10 &gt; 9 and returns true.
        /// </summary>
        public static bool versionGreaterOrEqual(String version1, String version2)
        {
            if (version2 == null) { return true; }
            if (version1 == null) { return false; }

            String[] ver1 = version1.Split(new char[]{'.'});
            String[] ver2 = version2.Split(new char[] { '.' });

            for (int index = 0; index < ver1.Length; index++)
            {
                int val1 = 0;
                int val2 = 0;
                try
                {
                    // Once version2 runs out while version1 still has parts, version1 is longer
                    // and is treated as greater, e.g. 1.2.1 against 1.2.
                    if (ver2.Length <= index)
                    {
                        return true;
                    }

                    val1 = int.Parse(ver1[index]);
                    val2 = int.Parse(ver2[index]);
                    if (val1 != val2)
                    {
                        return val1 > val2;
                    }
                }
                catch (Exception ex)
                {
                    // Reached when either part is not an integer. Equal strings fall through to
                    // the next part.
                    if (ver1[index].CompareTo(ver2[index]) != 0)
                    {
                        return ver1[index].CompareTo(ver2[index]) > 0;
                    }
                }
            }
            // All shared parts were equal, so the longer version wins. 1.2 against 1.2.0 returns
            // false, because trailing zeros are not ignored.
            return ver1.Length >= ver2.Length;
        }

        /// <summary>
        /// Prefers the TALSARIO_HOME environment variable as it stands. Only the BuildConfig
        /// fallback is checked for a bin subfolder, and the method throws when neither source
        /// works.
        /// </summary>
        public static string getZenHome()
        {
            string zenHome = System.Environment.GetEnvironmentVariable("TALSARIO_HOME");

            if (zenHome == null)
            {
                zenHome = Novell.Talsario.Resolver.BuildConfig.PREFIX;
                if (zenHome == null || !isValidZenHome(zenHome))
                {
                    throw new Exception("TALSARIO_HOME variable not set");
                }
            }

            // Removes every trailing slash and backslash, so callers can append "\conf" and
            // similar without doubling separators.
            while (zenHome.EndsWith("\\") || zenHome.EndsWith("/"))
            {
                zenHome = zenHome.Remove(zenHome.Length - 1);
            }

            return zenHome;
        }

        private static bool isValidZenHome(string zenhome)
        {
            string zenHomeBinPathDir = System.IO.Path.Combine(zenhome, "bin");
            if (Directory.Exists(zenHomeBinPathDir))
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// The settings file path is fixed below the home. getZenHome throws rather than returning
        /// null, so that exception reaches the caller here.
        /// </summary>
        protected static string getSystemUpdateSettingString(String settingName, String defaultValue)
        {
            String settingValue = defaultValue;

            /* Find system-update settings */
            String talsarioHome = getZenHome();
            if (talsarioHome != null)
            {
                FileInfo suConfig = new FileInfo(System.IO.Path.Combine(talsarioHome, "cache/zmd/settings/SystemUpdate.xml"));
                if (suConfig.Exists)
                {
                    settingValue = getSettingStringFromFile(suConfig, settingName, defaultValue);
                }
            }
            return settingValue;
        }

        /// <summary>
        /// Returns the first text node that follows the first element whose name matches
        /// settingName ignoring case, even if that text sits in a nested child. defaultValue is
        /// returned on an empty element, on any read error, or when the end tag comes first, as
        /// with content that is only CDATA or whitespace.
        /// </summary>
        protected static string getSettingStringFromFile(FileInfo settingXml, String settingName, String defaultValue)
        {
            string settingValue = defaultValue;
            XmlReader reader = null;
            try
            {
                reader = XmlReader.Create(settingXml.FullName);
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals(settingName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (reader.IsEmptyElement)
                        {
                            break;
                        }
                        while (reader.Read() && reader.NodeType != XmlNodeType.Text && reader.NodeType != XmlNodeType.EndElement);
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
                {
                    reader.Close();
                }
            }
            return settingValue;
        }

        /// <summary>
        /// Both URI helpers throw for strings the Uri constructor rejects, such as relative paths.
        /// The port is the scheme's default when none is given.
        /// </summary>
        public static String GetHostNameFromURI(String uri)
        {
            Uri u = new Uri(uri);
            return u.Host;
        }

        public static int GetPortFromURI(String uri)
        {
            Uri u = new Uri(uri);
            return u.Port;
        }

        /// <summary>
        /// Certificate updates are recognized only by this fixed leading digit string in the update
        /// ID; null gives false.
        /// </summary>
        public static bool IsCertificateUpdate(String currentUpdate)
        {
            if (currentUpdate != null && currentUpdate.StartsWith("5000000000"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the first comma-separated part of a distinguished name that splits into exactly
        /// two pieces on '=' and has a CN type, e.g. "CN=host, O=Org" gives "host". Parts
        /// containing another '=' are skipped, and null is returned when no CN is found.
        /// </summary>
        public static String getCN(String subject)
        {
            String componentName = null;
            String[] nameSplits = subject.Split(",".ToCharArray());
            foreach (String name in nameSplits)
            {
                String[] names = name.Split("=".ToCharArray());
                if (names.Length == 2)
                {
                    String type = names[0].Trim();
                    if (type.Equals("CN", StringComparison.OrdinalIgnoreCase))
                    {
                        componentName = names[1].Trim();
                        break;
                    }
                }
            }
            return componentName;
        }

        /// <summary>
        /// Layered lookup: the default, then the XML setting if it parses as an integer, then a
        /// non-empty registry string under REG_KEY_OVERRIDES if it parses. A failure at either
        /// layer keeps the previous value, so a bad registry entry leaves the file value in force.
        /// </summary>
        public static int getSetting(String valueName, int defaultValue)
        {
            int value = defaultValue;
            try
            {
                value = int.Parse(getSystemUpdateSettingString(valueName, defaultValue.ToString()));
            }
            catch (Exception)
            {
            }

            // Override from registry if defined
            RegistryKey rKey = null;
            try
            {
                rKey = Registry.LocalMachine.OpenSubKey(REG_KEY_OVERRIDES);
                if (rKey != null)
                {
                    // The cast needs a string value; a DWORD or other type throws, is caught, and
                    // leaves the file value. The key is closed and nulled at once so the finally
                    // block does not close it again.
                    string regValue = (string) rKey.GetValue(valueName);
                    rKey.Close();
                    rKey = null;
                    if (!String.IsNullOrEmpty(regValue))
                    {
                        value = int.Parse(regValue);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (rKey != null)
                {
                    rKey.Close();
                }
            }
            
            return value;
        }

        /// <summary>
        /// Same layering as getSetting for text values, but the file lookup is outside any try, so
        /// an unresolvable home throws from here.
        /// </summary>
        public static String getStringSetting(String valueName, String defaultValue)
        {
            String value = getSystemUpdateSettingString(valueName, defaultValue);

            // Override from registry if defined
            RegistryKey rKey = null;
            try
            {
                rKey = Registry.LocalMachine.OpenSubKey(REG_KEY_OVERRIDES);
                if (rKey != null)
                {
                    string regValue = (string)rKey.GetValue(valueName);
                    rKey.Close();
                    rKey = null;
                    if (!String.IsNullOrEmpty(regValue))
                    {
                        value = regValue;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (rKey != null)
                {
                    rKey.Close();
                }
            }

            return value;
        }

        /// <summary>
        /// Builds an uppercase hex string from 16 to 31 random bytes, which gives 32 to 62
        /// characters. Example: a length byte of 200 gives 16 + 200 % 16 = 24 bytes, or 48 hex
        /// characters.
        /// </summary>
        public static string GeneratePassword()
        {
            byte[] bytes;
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] lengthByte = new byte[1];
                random.GetBytes(lengthByte);
                bytes = new byte[16 + lengthByte[0] % (RequiredGuidLength - 16)];
                random.GetBytes(bytes);
            }
            StringBuilder separatedHexString = new StringBuilder(2 * bytes.Length);
            foreach (byte oneByte in bytes)
            {
                separatedHexString.AppendFormat("{0:X2}",oneByte);
            }
            return separatedHexString.ToString();
        }

        /// <summary>
        /// Returns the whole file text, or null when the file is missing or cannot be read for any
        /// reason.
        /// </summary>
        public static string ReadDataFromFile(String filename)
        {
            string data = null;
            try
            {
                data = File.ReadAllText(filename);
            }
            catch (FileNotFoundException fnfex)
            {
            }
            catch (Exception e)
            {
            }
            return data;
        }

        /// <summary>
        /// Returns the file content only when it is exactly RequiredGuidLength characters long. A
        /// trailing newline makes it 33 and yields null, as does a missing or unreadable file.
        /// </summary>
        public static string GetDeviceGuid()
        {
            string data = null;
            try
            {
                data = File.ReadAllText(DEVICE_GUID_FILE);
                if (data != null && data.Length != RequiredGuidLength)
                {
                    data = null;
                }
            }
            catch (FileNotFoundException fnfex)
            {
            }
            catch (Exception e)
            {
            }
            return data;
        }

        /// <summary>
        /// Collects the server lines that follow a marker line. The first line containing
        /// "configuration" in any case starts a counter at 1, and the next line is 2 and is
        /// skipped. From the line after that, every non-empty trimmed line is added until the first
        /// empty one. A missing file gives an empty list.
        /// </summary>
        public static ArrayList GetConfigurationServers(string filePath)
        {
            ArrayList configServers = new ArrayList();

            if (File.Exists(filePath))
            {
                string line;

                using (StreamReader reader = new StreamReader(new FileStream(filePath, FileMode.Open)))
                {
                    int count = 0;
                    bool startReading = false;
                    bool dataPresentInFile = false;

                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();

                        if (line.ToLower().Contains("configuration"))
                        {
                            dataPresentInFile = true;
                           
                        }

                        if (dataPresentInFile)
                        {
                            count++;
                            if (count > 2)
                            {
                                startReading = true;
                            }
                        }

                        // An empty line before reading has started is ignored; once reading has
                        // started, it ends the list.
                        if (startReading && line.Length == 0)
                        {
                            break;
                        }
                        else if (startReading && line.Length != 0)
                        {
                            configServers.Add(line);
                        }
                    }
                }

            }

            return configServers;
        }

        /// <summary>
        /// Returns the first line containing text, compared case-sensitively, or null when no line
        /// does. The file must exist, or opening it throws.
        /// </summary>
        public static String GetLineWithText(string filePath, string text)
        {
            string line = null;
            bool lineFound = false;

            using (StreamReader reader = new StreamReader(new FileStream(filePath, FileMode.Open)))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains(text))
                    {
                        lineFound = true;
                        if (lineFound)
                            break;
                    }
                }
            }
            return line;
        }

        /// <summary>
        /// Starts cmd without a shell or window, captures only standard output, and returns the
        /// exit code once the process has finished.
        /// </summary>
        public static int ExecuteProcess(string cmd, string args, out string output)
        {
            output = null;
            ProcessStartInfo info = new ProcessStartInfo(cmd);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            info.Arguments = args;
            Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

            Process proc = new Process();
            proc.StartInfo = info;
            proc.Start();

            // Standard output is read before waiting, so a child writing more than the pipe
            // buffer cannot block before exiting.
            output = proc.StandardOutput.ReadToEnd();
            // HasExited is true once WaitForExit returns, so the loop body normally runs at most
            // once.
            while (proc.HasExited == false)
            {
                proc.WaitForExit();
            }
            sw.Stop();

            return proc.ExitCode;
        }

        /// <summary>
        /// Reads the CASubject string from the registry path chosen by Is64BitDevice; a missing
        /// value gives an empty string. Any failure is rethrown with the original text folded into
        /// the message and no inner exception. This includes a missing key, which makes GetValue
        /// return null.
        /// </summary>
        public static string GetCACertNameFromRegistry()
        {
            string caSubjectValueKey = "CASubject";
            string zcmSubKey64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Novell\ZCM";
            string zcmSubKey32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Novell\ZCM";

            try
            {
                if (Is64BitDevice())
                    return Registry.GetValue(zcmSubKey32, caSubjectValueKey, "").ToString();
                else
                    return Registry.GetValue(zcmSubKey64, caSubjectValueKey, "").ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("Exception reading CA certificate from registry" + ex, null);
            }
        }


        /// <summary>
        /// Writes CASubject to the same path that GetCACertNameFromRegistry reads for this process
        /// bitness. SetValue creates the key if it is absent, and failures are rethrown with the
        /// original text in the message.
        /// </summary>
        public static void AddCACertNameToRegistry(string CASubject)
        {
            string caSubjectValueKey = "CASubject";
            string zcmSubKey64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Novell\ZCM";
            string zcmSubKey32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Novell\ZCM";

            try
            {
                if (Is64BitDevice())
                    Registry.SetValue(zcmSubKey32, caSubjectValueKey, CASubject, RegistryValueKind.String);
                else
                    Registry.SetValue(zcmSubKey64, caSubjectValueKey, CASubject,RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                throw new Exception("Exception adding CA Subject to registry" + ex, null);
            }
        }

        /// <summary>
        /// The product check always uses the fixed AUTHROLE_MSIS list; if none is installed, the
        /// role's lock file under the Satellite folder of CONF_DIR decides. Its first line is read
        /// as key=STATE, and only an exact ENABLED state counts.
        /// </summary>
        public static bool IsSatelliteRoleEnabled(string role)
        {
            bool value = AreRoleMSIsInstalled(AUTH_ROLE, AUTHROLE_MSIS);
            if (!value)
            {
                try
                {
                    string satelliteConfDir = Path.Combine(Novell.Talsario.Resolver.BuildConfig.CONF_DIR,"Satellite");
                    if (Directory.Exists(satelliteConfDir))
                    {
                        FileInfo roleFile = new FileInfo(Path.Combine(satelliteConfDir, role + ".lock"));
                        if (roleFile.Exists)
                        {
                            string readvalue = null;
                            using (TextReader tr = new StreamReader(roleFile.FullName))
                            {
                                readvalue = tr.ReadLine();
                                tr.Close();
                            }
                            // The text after the first '=' is the state; with no '=', the whole
                            // line is used. An empty file makes readvalue null and an unknown name
                            // makes Enum.Parse throw; both are caught and read as not enabled.
                            string val = readvalue.Substring(readvalue.IndexOf('=') + 1);

                            SatelliteRoleStatus status = (SatelliteRoleStatus) Enum.Parse(typeof(SatelliteRoleStatus),val);

                            if (status == SatelliteRoleStatus.ENABLED)
                            {
                                value = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
            return value;
        }

        /// <summary>
        /// True as soon as any listed product reports a non-empty installed version. A lookup that
        /// throws counts as not installed for that product only.
        /// </summary>
        private static bool AreRoleMSIsInstalled(string role, string[] msis)
        {
            bool installed = false;
            NativePackageUtilsWin32 pkgUtils = new NativePackageUtilsWin32();
            foreach (string msi in msis)
            {
                try
                {
                    if (!string.IsNullOrEmpty(pkgUtils.GetInstalledProductVersion(msi)))
                    {
                        installed = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                }
            }
            return installed;
        }

        /// <summary>
        /// Loads casa_crypto.properties, preferring the copy in the unpacked web application under
        /// PREFIX. Otherwise it extracts the WAR through the Java helper into work\temp\ats, loads
        /// the file from there and deletes the folder. The Properties constructor reads the file at
        /// once, so the loaded values outlive the deletion. It throws when extraction exits
        /// non-zero or the file is absent afterwards.
        /// </summary>
        public static Novell.Talsario.SystemUpdate.Utils.Properties ReadCasaCryptoFileFromWarFile()
        {
            Novell.Talsario.SystemUpdate.Utils.Properties fileProps = null;

            string standardoutput = null;

            //Get it from talsario installation directory
            string casaCrypoFile = Path.Combine(Path.Combine(Path.Combine(Path.Combine(Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.PREFIX,"webserver"), "webapps"), "CasaAuthTokenSvc"), "WEB-INF"), "classes"), "casa_crypto.properties");
            if (File.Exists(casaCrypoFile))
            {
                fileProps = new Novell.Talsario.SystemUpdate.Utils.Properties(casaCrypoFile);
            }
            else
            {
                string warfile = Path.Combine(Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.PREFIX, "webserver"), "webapps"), "CasaAuthTokenSvc.war");
                string destPath = Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.WORKING_PATH, "temp"), "ats");

                // Any leftover extraction folder is removed first, so a stale copy cannot satisfy
                // the existence check below. A failed delete is ignored.
                if (Directory.Exists(destPath))
                {
                    try
                    {
                        Directory.Delete(destPath, true);
                    }
                    catch
                    {
                    }
                }

                int returnVal = extractWarFile(warfile, destPath, out standardoutput);
                if (returnVal != 0)
                {
                    throw new Exception("Unable to extract " + warfile + " to " + destPath + " directory. Output: " + standardoutput);
                }

                //Check if the crypto file is present if not throw...
                string cryptoFile = Path.Combine(Path.Combine(Path.Combine(destPath, "WEB-INF"), "classes"), "casa_crypto.properties");
                if (File.Exists(cryptoFile))
                {
                    fileProps = new Novell.Talsario.SystemUpdate.Utils.Properties(cryptoFile);
                    try
                    {
                        Directory.Delete(destPath, true);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    throw new Exception(cryptoFile + " file not present after extraction... check if " + warfile + " is correct...");
                }
            }

            return fileProps;
        }

        /// <summary>
        /// Runs the bundled java.exe below PREFIX, with the activator jar from BINDIR on the class
        /// path, passing the WAR and the destination as quoted arguments. The helper's output is
        /// echoed to the console and its exit code returned.
        /// </summary>
        private static int extractWarFile(string srcFile, string destFile, out string standardoutput)
        {
            standardoutput = null;

            string args = String.Format("-cp \"{0}\" com.novell.talsario.certificate.activator.CasaCryptoReader \"{1}\" \"{2}\"", Path.Combine(Novell.Talsario.Resolver.BuildConfig.BINDIR, "certificate-activator.jar"), srcFile, destFile);
            string javaexe = System.IO.Path.Combine(Path.Combine(Path.Combine(Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.PREFIX, "share"), "java"), "bin"), "java.exe"));
            int returnValue =  ExecuteProcess(javaexe, args, out standardoutput);
            Console.WriteLine(standardoutput);
            return returnValue;
        }

        /// <summary>
        /// Reflects the current process: pointer size is 8 bytes only in a 64-bit process, so a
        /// 32-bit process on a 64-bit system returns false.
        /// </summary>
        public static bool Is64BitDevice()
        {
            if (IntPtr.Size == 8)
                return true;
            return false;
        }

        /// <summary>
        /// Finds the last non-DEBUG line of updateID's system-update.log and parses its status and
        /// message. When component is given, only lines tagged [component] are considered. Both
        /// outputs stay UNKNOWN when the file is absent or no line qualifies. Read errors and an
        /// unknown status name propagate to the caller.
        /// </summary>
        public static void readLastStatus(string suLogFolder, string updateID, out UpdateStatus status, out StatusMessage message, string component)
        {
            {
                string statusFile = Path.Combine(Path.Combine(suLogFolder, updateID), "system-update.log");
                status = UpdateStatus.UNKNOWN;
                message = StatusMessage.UNKNOWN;
                
                if (File.Exists(statusFile))
                {
                    StreamReader fs = null;
                    try
                    {
                        fs = new StreamReader(statusFile);
                        StringBuilder statusLog = new StringBuilder();
                        string line = fs.ReadLine();
                        string lastStatusString = null;
                        while (line != null)
                        {
                            if (line.IndexOf("[DEBUG]") == -1)
                            {
                                if (component != null)
                                {
                                    if (line.IndexOf("[" + component + "]") != -1)
                                    {
                                        lastStatusString = line;
                                    }
                                }
                                else
                                {
                                    lastStatusString = line;
                                }
                            }
                            line = fs.ReadLine();
                            if (line != null && lastStatusString != null)
                            {
                                statusLog.AppendLine(lastStatusString);
                            }
                        }
                        if (statusLog.Length == 0 && lastStatusString != null)
                        {
                            statusLog.AppendLine(lastStatusString);
                        }
                        fs.Close();
                        fs = null;

                        if (lastStatusString != null)
                        {
                            parseStatusMessage(lastStatusString, out status, out message);
                        }
                    }
                    finally
                    {
                        if (fs != null)
                        {
                            fs.Close();
                        }
                    }
                }
            }
        }

        public static void parseStatusMessage(string statusString, out UpdateStatus status, out StatusMessage message)
        {
            // The lazy pattern ends each field at its first ']', so "[a][b]" yields two fields,
            // each with its brackets removed.
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"\[.*?\]");

            System.Text.RegularExpressions.MatchCollection matches = r.Matches(statusString);

            string[] matchString = new string[matches.Count];
            for (int count = 0; count < matches.Count; count++)
            {
                String value = matches[count].Value;
                matchString[count] = value.Substring(1, value.Length - 2);
            }

            status = UpdateStatus.UNKNOWN;
            message = StatusMessage.UNKNOWN;
            if (matchString != null && matchString.Length > 8)
            {
                // Fields are positional: the ninth bracketed field holds the status and the eighth
                // the message, so a line with fewer than nine fields leaves both unknown,
                // whereas an unknown message name is swallowed.
                status = (UpdateStatus)Enum.Parse(typeof(UpdateStatus), matchString[8]);
                if (matchString.Length > 1)
                {
                    try
                    {
                        message = (StatusMessage)Enum.Parse(typeof(StatusMessage), matchString[7]);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Three checks in order, stopping at the first that succeeds: any imaging product is
        /// installed, any of the listed config files is present in CONF_DIR, or the role's lock
        /// file marks it enabled.
        /// </summary>
        public static bool ImagingRoleEnabled()
        {
            string role = "Imaging";
            string[] msis = { "Novell TFTP Service", "Novell TalsaRio Preboot Service", 
                            "Novell Proxy DHCP Service", "Novell TalsaRio Preboot Policy Service", 
                            "TalsaRio PXE Client Files", "TalsaRio Preboot Partition Updates",
                            "TalsaRio Image Multicast Utlity" };

            string[] roleFiles = { Novell.Talsario.Resolver.BuildConfig.CONF_DIR + "/novell-proxydhcp.conf", 
                                   Novell.Talsario.Resolver.BuildConfig.CONF_DIR + "/novell-tftp.conf",
                                   Novell.Talsario.Resolver.BuildConfig.CONF_DIR + "/novell-pbserv.conf",
                                   Novell.Talsario.Resolver.BuildConfig.CONF_DIR + "/novell-zmgprebootpolicy.conf",
                                   Novell.Talsario.Resolver.BuildConfig.CONF_DIR + "/novell-zenimgweb.conf" };

            bool value = AreRoleMSIsInstalled(role, msis);

            if(!value)
            {
                value = AreRoleFilesPresent(role, roleFiles);
            }
            
            if(!value)
            {
                value = IsRoleEnabled(role);
            }
            return value;
        }

        /// <summary>
        /// True if at least one listed file exists; an empty list gives false.
        /// </summary>
        private static bool AreRoleFilesPresent(string role, string[] files)
        {
            bool present = false;
            foreach (string file in files)
            {
                FileInfo fileInfo = new FileInfo(file);
                if (fileInfo.Exists)
                {
                    present = true;
                    break;
                }
            }
            return present;
        }

        /// <summary>
        /// Unlike IsSatelliteRoleEnabled, this matches ENABLED anywhere in the whole file rather
        /// than parsing the state on the first line. Read errors give false.
        /// </summary>
        private static bool IsRoleEnabled(string roleName)
        {
            bool enabled = false;
            string stateFile = Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.CONF_DIR, "Satellite"),
                roleName + ".lock");
            if (File.Exists(stateFile))
            {
                try
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(stateFile))
                    {
                        string str = reader.ReadToEnd();
                        if (!string.IsNullOrEmpty(str))
                        {
                            enabled = str.Contains("ENABLED");
                        }
                    }

                }
                catch (Exception ex)
                {

                }
            }
            return enabled;
        }

        //---- Range check functions.
        public static Boolean IsAddressInRange(string clientIPAddress,string ipAddress, string mask)
        {
            Boolean inRange = false;

            uint ipAddr = parseIP(ipAddress);
            uint subnetMask = parseMask(mask);

            uint network = ipAddr & subnetMask;

            uint macIPAddr = parseIP(clientIPAddress);

            if ((subnetMask & macIPAddr) == (network))
                inRange = true;

            return inRange;
        }

        /// <summary>
        /// Packs four dot-separated numbers big-endian, with the first in the top byte. Any other
        /// part count returns 0, and non-numeric parts throw from Convert.
        /// </summary>
        public static uint parseIP(String IPNumber)
        {
            uint ipNr = 0;
            String[] sParseIP = IPNumber.Split(new Char[] { '.' });
            if (sParseIP.Length == 4)
            {
                ipNr = ((uint)Convert.ToInt32(sParseIP[0])) << 24;
                ipNr += ((uint)Convert.ToInt32(sParseIP[1])) << 16;
                ipNr += ((uint)Convert.ToInt32(sParseIP[2])) << 8;
                ipNr += ((uint)Convert.ToInt32(sParseIP[3]));
            }

            return ipNr;
        }

        /// <summary>
        /// Accepts either a dotted mask, parsed like an address, or a prefix length. For example,
        /// "24" shifts all-ones left by 8 to give 0xFFFFFF00, "32" keeps all ones, and zero or
        /// negative lengths give 0.
        /// </summary>
        public static uint parseMask(String mask)
        {
            /* Subnet mask initialization to 0xFFFFFFFF maximum number for 4 bytes*/

            uint subnetMask = 0;
            uint maskNumber = 0xFFFFFFFF;

            if (mask.Contains("."))
            {
                subnetMask = parseIP(mask);
            }

            else
            {
                int subnetData = int.Parse(mask);
                subnetMask = subnetData <= 0 ? (uint)0 : (maskNumber << (32 - subnetData));
            }

            return subnetMask;
        }
    }
}
