using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Novell.Talsario;
using Novell.Talsario.Zmd;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Text;

namespace CertificateScheduleModule.Utilities
{
    /// <summary>
    /// Static helpers for removing the old CA certificate from the machine root store and from
    /// keytool-managed keystores.
    /// </summary>
    class Utilities
    {
        #region attribs

        public static readonly string KEYTOOL_EXE = Path.Combine(Path.Combine(Path.Combine(Path.Combine(PathConfig.PREFIX, @"share"), "java"), "bin"), "keytool.exe");
        public static readonly string ZEN_CA_CERT_STORE_PATH = Path.Combine(Path.Combine(PathConfig.CONF_DIR, "security"), "zenCaCertStore");
        public static readonly string ZEUS_CA_TRUST_STORE_PATH = Path.Combine(Path.Combine(Path.Combine(Path.Combine(PathConfig.PREFIX, "ZeUS"), "conf"), "security"), "zeustruststore");
        public static readonly string ZEUS_CA_TRUST_STORE_PASS = "<zeus-truststore-password>";
        private const string ENCRYPTION_KEY = "<encryption-key>";
        private const string INITIALIZATION_VECTOR = "<init-vector-iv>";
        #endregion

        #region methods

        public static string getConfigureExecutable()
        {
            String configExe = Path.Combine(PathConfig.BINDIR, "novell-talsario-configure");
            if (Utilities.isWindows())
            {
                configExe = Path.Combine(PathConfig.BINDIR, "novell-talsario-configure.bat");
            }
            return configExe;
        }

        //http://msdn.microsoft.com/en-us/library/3a8hyw88(v=vs.90).aspx
        //ref Environment.Platform
        public static bool isWindows()
        {
            bool isWindows = false;
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                    isWindows = true;
                    break;
                default:
                    //Unix, Xbox, MacOSX
                    isWindows = false;
                    break;
            }
            return isWindows;
        }

        public static bool IsRunningOnPrimaryServer
        {
            get {
                ServiceController[] services = ServiceController.GetServices();
                return Array.Exists(services, 
                    delegate(ServiceController service) 
                    { 
                        return service.ServiceName.Equals("ZENServer"); 
                    });
            }
        }

        public static DeviceType getDeviceType()
        {
            DeviceType therole = DeviceType.WINDOWS;
            try
            {
                if (IsRunningOnPrimaryServer)
                    therole = DeviceType.PRIMARY;
            }
            catch (Exception e)
            {
                throw new Exception("Exception while determining device type", e);
            }
            return therole;
        }

        public static string getActivatorExecutable()
        {
            string executablePath = Path.Combine(PathConfig.BINDIR, CertificateActivatorModuleConstants.CERTIFICATE_ACTIVATOR_EXE_NAME);
            return executablePath;
        }

        /// <summary>
        /// Executes the process (command). Waits for the process to complete and gets it's exit code.
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        /// <param name="arguments">The arguments.</param>
        /// <returns>the process exit code</returns>
        public static int launchProcess(String processName, String arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(processName, arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = false;
            Process process = Process.Start(psi);
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// Removes the OldCACert from this machine certificate store
        /// </summary>
        /// <param name="oldCACert">The old cert</param>
        public static void removeCertFromMachineStore(String oldCACert)
        {
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2 cert = GetX509Certificate2Object(oldCACert);
                store.Remove(cert);
            }
            finally
            {
                if (store != null)
                    store.Close();
            }
        }

        /// <summary>
        /// Removes the OldCACert from ZEUS CA Trust store
        /// </summary>
        /// <param name="oldCACert">The old cert</param>
        /// <returns>Exit code of keytool process</returns>
        public static int removeCertFromZEUScaTrustStore(String oldCACert)
        {
            int exitcode = 0;
            //check if the file ZEUS_CA_TRUST_STORE_PATH exists
            if (File.Exists(ZEUS_CA_TRUST_STORE_PATH))
            {
                X509Certificate2 cert = GetX509Certificate2Object(oldCACert);
                // The alias is "zeus" + subject CN + "__" + issuer CN + "__" + serial number; if a
                // name has no CN, getCN returns null and concatenation drops it, giving e.g.
                // "zeus__Issuer__01AB".
                String keyAlias = "zeus" + getCN(cert.SubjectName.Name) + "__" + getCN(cert.IssuerName.Name) + "__" + cert.SerialNumber;
                // keytool is run only when the truststore file exists; otherwise the method
                // returns 0.
                exitcode = RemoveCertificate(ZEUS_CA_TRUST_STORE_PATH, ZEUS_CA_TRUST_STORE_PASS, keyAlias);
            }
            return exitcode;
        }

        /// <summary>
        /// Removes the OldCACert from Zen CA Cert store
        /// </summary>
        /// <param name="oldCACert">The old cert</param>
        /// <returns>Exit code of keytool process</returns>
        public static int removeCertFromZENcaCertStore(String oldCACert)
        {
            X509Certificate2 cert = GetX509Certificate2Object(oldCACert);
            String storePass = GetStorePassFromZENCaCertPassphraseFile();
            // Stays 1 if removing "zenca_0" throws, so the final result then depends only on the
            // second removal.
            int exitCode = 1;
            //zenca_0 will alwaysly be "ZEN Internal CA Root Certificate"
            String keyAlias = "zenca_0";
            try
            {
                exitCode = RemoveCertificate(ZEN_CA_CERT_STORE_PATH, storePass, keyAlias);
            }
            catch (Exception)
            {
            }
            //zenca_<UID> will be old CA.
            keyAlias = "zenca_" + cert.SerialNumber;
            // Bitwise AND of exit codes: 1 & 0 gives 0 and 1 & 1 gives 1, while 2 & 1 gives 0, so
            // nonzero codes are not simply combined as failures.
            exitCode &= RemoveCertificate(ZEN_CA_CERT_STORE_PATH, storePass, keyAlias);
            return exitCode;
        }

        /// <summary>
        /// Removes the certificate with the given alias from a keystore using keytool
        /// </summary>
        /// <param name="keystore">The keystore path</param>
        /// <param name="keystorePass">The keystore password</param>
        /// <param name="keyAlias">The alias of the certificate</param>
        /// <returns>Exit code of keytool process</returns>
        private static int RemoveCertificate(String keystore, String keystorePass, String keyAlias)
        {
            StringBuilder args = new StringBuilder();
            // Forces keytool messages to English regardless of the machine locale.
            args.Append("-J-Duser.language=en");
            args.Append(" -delete -noprompt");
            // Path and alias are quoted so spaces in them stay one argument; the password is
            // passed unquoted.
            args.Append(" -keystore \"" + keystore + "\"");
            args.Append(" -alias \"" + keyAlias + "\"");
            args.Append(" -storepass " + keystorePass);
            string arguments = args.ToString();

            string output = null;
            int exitcode = ExecuteProcess(KEYTOOL_EXE, arguments, out output);
            return exitcode;
        }

        /// <summary>
        /// Executes the process
        /// </summary>
        /// <param name="cmd">Name of the process.</param>
        /// <param name="args">The arguments.</param>
        /// <param name="output">The standard output of the process.</param>
        /// <returns>the process exit code</returns>
        public static int ExecuteProcess(String cmd, String args, out String output)
        {
            output = null;
            ProcessStartInfo psi = new ProcessStartInfo(cmd);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            psi.Arguments = args;
            Stopwatch sw = Stopwatch.StartNew();
            Process process = new Process();
            process.StartInfo = psi;
            process.Start();

            // Standard output is read to the end before polling for exit in one-second steps, so
            // a process cannot block on a full output pipe.
            output = process.StandardOutput.ReadToEnd();
            while (!process.HasExited)
            {
                process.WaitForExit(1000);
            }
            sw.Stop();
            int result = process.ExitCode;
            return result;
        }

        /// <summary>
        /// Gets the password to the local cert store.
        /// </summary>
        /// <returns>The password</returns>
        private static String GetStorePassFromZENCaCertPassphraseFile()
        {
            String result = null;
            // The last non-empty line of the file wins, with all spaces removed; an empty file
            // yields null.
            String zenCaCertPassphrasePath = Path.Combine(Path.Combine(PathConfig.CONF_DIR, "security"), "zenCacertPassphrase.txt");
            // The reader is not disposed, so the file handle stays open until finalization.
            StreamReader reader = new StreamReader(zenCaCertPassphrasePath);
            String line = null;
            while ((line = reader.ReadLine()) != null)
            {
                if (!String.IsNullOrEmpty(line))
                {
                    line = line.Replace(" ", "");
                    result = line;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the X509Certificate2 object for the supplied text
        /// </summary>
        /// <param name="cert">The text representation</param>
        /// <returns>The certificate object</returns>
        public static X509Certificate2 GetX509Certificate2Object(String cert)
        {
            // Strips PEM armour and both raw and XML-escaped CR/LF so only base64 remains; any
            // other character makes FromBase64String throw FormatException.
            cert = cert.Replace("-----BEGIN CERTIFICATE-----", "");
            cert = cert.Replace("-----END CERTIFICATE-----", "");
            cert = cert.Replace("&#10;", "");
            cert = cert.Replace("&#13;", "");
            cert = cert.Replace("\n", "");
            cert = cert.Replace("\r", "");
            byte[] certString = Convert.FromBase64String(cert);
            X509Certificate2 certObject = new X509Certificate2(certString);
            return certObject;
        }

        /// <summary>
        /// Gets the common name part from the certificate subject
        /// </summary>
        /// <param name="subject">The certificate subject</param>
        /// <returns>The cn part</returns>
        public static String getCN(String subject)
        {
            String cn = null;
            // A naive split on ',' and '='; a CN value containing either character yields
            // values.Length != 2 and is skipped, and null is returned when no CN is found.
            String[] items = subject.Split(",".ToCharArray());
            foreach (var item in items)
            {
                String[] values = item.Split("=".ToCharArray());
                // Requires exactly one '=' per component.
                if (values.Length == 2)
                {
                    String key = values[0].Trim();
                    if (key.Equals("CN", StringComparison.OrdinalIgnoreCase))
                    {
                        cn = values[1].Trim();
                        break;
                    }
                }
            }
            return cn;
        }

        /// <summary>
        /// Generates the proxy string on the basis of the proxy configured
        /// if there is no proxy returns PROXYNOTCONFIGURED else returns the proxy string
        /// in the format  <username>:<encrypted-password>@<ip>:<port>
        /// </summary>
        public static String getConfiguredProxyString()
        {
            // Sentinel returned when no proxy cache entry exists; null is returned instead on any
            // exception.
            String result = "PROXYNOTCONFIGURED";
            try
            {
                ProxyCacheEntry proxyEntry = WebProxy.GetCurrentProxyCache(SessionManager.GetDeviceSession());
                if (proxyEntry != null)
                {
                    // Empty parts stay as empty strings, so a proxy with no credentials gives
                    // ":@<uri>"; the password is encrypted only when non-empty, which keeps
                    // AESEncrypt from throwing.
                    result = (String.IsNullOrEmpty(proxyEntry.username) ? String.Empty : proxyEntry.username) + ":" +
                                (String.IsNullOrEmpty(proxyEntry.password) ? String.Empty : AESEncrypt(proxyEntry.password)) + "@" +
                                    (String.IsNullOrEmpty(proxyEntry.uri) ? String.Empty : proxyEntry.uri);
                }
            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Encrypts the text using AES encryption algorithm.
        /// </summary>
        /// <param name="clearText">The text to be encrypted.</param>
        /// <returns>The encrypted string</returns>
        /// <exception cref="System.ArgumentNullException">when clearText is null or empty.</exception>
        private static String AESEncrypt(String clearText)
        {
            // Throwing on empty input means callers must check before calling.
            if (String.IsNullOrEmpty(clearText)) {
                throw new ArgumentNullException("clearText");
            }
            byte[] encrypted;
            // Key and IV are the UTF-8 bytes of fixed strings, so their byte lengths must be legal
            // AES sizes (16, 24 or 32 for the key, 16 for the IV) or the setters throw.
            byte[] key = Encoding.UTF8.GetBytes(ENCRYPTION_KEY);
            byte[] iv = Encoding.UTF8.GetBytes(INITIALIZATION_VECTOR);
            // Rijndael class is the implementation of AES algorithm.
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                rijAlg.Key = key;
                rijAlg.IV = iv;
                //Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);
                // Create the streams used for encryption.
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            //Write all data to the stream.
                            sw.Write(clearText);
                        }
                        // Read after the StreamWriter is disposed, which also closes the
                        // CryptoStream and writes the final padded block; reading earlier would
                        // miss it.
                        encrypted = ms.ToArray();
                    }
                }
            }
            // Return the encrypted bytes as encoded string
            return Convert.ToBase64String(encrypted);
        }

        #endregion
    }
}
