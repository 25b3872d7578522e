/*
 * Provides helpers for the standalone updater. Utility holds a registry lookup, a process bitness
 * check, a first-tag XML reader and list helpers. ZoneRegistration holds three zone-membership
 * checks. The first parses a PEM CA chain file, extracts the server certificate from the initial
 * web service file, and requires a chain certificate whose subject equals the server certificate's
 * issuer. It then matches the last chain certificate against the registry CA name and the local
 * machine root store. The second builds an X509 chain from an update CA certificate and looks for
 * the registry CA name in it. The third compares zone identifiers from the updater's zoneguid.txt
 * and the device settings cache.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Novell.Talsario.SystemUpdateService.Wsdl;
using Novell.Talsario.SystemUpdate.StandaloneUpdater;
using Novell.Talsario.SystemUpdateService.ClientApp;
using Microsoft.Win32;
using System.Collections.Generic;
namespace Novell.Talsario.SystemUpdate.StandaloneUpdater
{
    /// <summary>
    /// Static helpers with no instance state.
    /// </summary>
    public class Utility
    {
        const string ZCM_REGISTRY_KEY = @"SOFTWARE\\Novell\\ZCM";
        
        /// <summary>
        /// Reads a value under the fixed LocalMachine subkey. Returns null when the subkey or the
        /// value is missing, and otherwise the value's ToString text. Closes the key it opened.
        /// </summary>
        public static string GetConfigValueFromRegistry(string key)
        {
            string value = null;
            RegistryKey zcmRegkey = Registry.LocalMachine.OpenSubKey(ZCM_REGISTRY_KEY);
            if (zcmRegkey != null)
            {
                if (zcmRegkey.GetValue(key) != null)
                {
                    value = zcmRegkey.GetValue(key).ToString();
                }
                zcmRegkey.Close();
            }
            return value;
        }
        /// <summary>
        /// IntPtr.Size reports the pointer width of the running process, so a 32-bit process on a
        /// 64-bit operating system gets false.
        /// </summary>
        public static bool Is64BitDevice()
        {
            if (IntPtr.Size == 8) // 8 bytes == 64 bits)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the text of the first element named tag anywhere in the file, or null when no
        /// such element exists. Any read or parse error, including a missing file, is logged and
        /// also gives null. ReadToFollowing matches the qualified name, so a prefixed element must
        /// be requested with its prefix.
        /// </summary>
        public static string GetFirstXmlTagValue(String xmlfile, String tag)
        {
            string value = null;
            
            try
            {
                using (XmlReader reader = XmlReader.Create(xmlfile))
                {
                    bool hasTag = reader.ReadToFollowing(tag);
                    if (hasTag)
                    {
                        // Reading the content as a string fails if the element contains child
                        // elements. That error is caught below and gives null.
                        value = (String)reader.ReadElementContentAs(typeof(String), null);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GeneralDebugMessage("Exception parsing file " + xmlfile
                                            + " for XML element " + tag + " : " + ex.Message);
            }
            return value;
        }

        /// <summary>
        /// Appends a comma after each item, then removes the last character before closing the
        /// bracket. For a and b this gives [a,b]. A null sequence gives the text null.
        /// </summary>
        public static string IEnumerabletoString<T>(IEnumerable<T> enumerable)
        {
            if (enumerable == null)
            {
                return "null";
            }
            StringBuilder str = new StringBuilder();
            str.Append("[");
            foreach (T element in enumerable)
            {
                str.Append(element.ToString() + ",");
            }
            str.Remove(str.Length - 1, 1);
            str.Append("]");
            return str.ToString();
        }

        /// <summary>
        /// Checks that the counts are equal, then that each item of l1 is found in l2, ignoring
        /// order. For [a,b] and [b,a] the result is true. Neither list may be null.
        /// </summary>
        public static bool AreListsEqual(List<String> l1, List<String> l2)
        {
            bool areEqual = true;
            if (l1.Count == l2.Count)
            {
                foreach (String str1 in l1)
                {
                    if (!l2.Contains(str1))
                    {
                        areEqual = false;
                    }
                }
            }
            else
            {
                areEqual = false;
            }
            return areEqual;
        }
    }

    /// <summary>
    /// Static checks that decide whether this device belongs to the zone an update is meant for.
    /// </summary>
    public class ZoneRegistration
    {
        /// <summary>
        /// Name attribute of the variable in the settings cache that holds the device's zone
        /// identifier.
        /// </summary>
        const string ZONE_GUID_SETTING = "com.novell.talsario.zone.guid";
        /// <summary>
        /// Returns false when the CA file is missing or its BEGIN and END markers do not balance. A
        /// read or decode failure is rethrown as a general exception. The private overload may also
        /// throw when the server certificate is missing or its issuer is not in the chain.
        /// </summary>
        public static bool IsDeviceRegisteredToSameZone(string caCertFile)
        {
            FileInfo caCertFileInfo = new FileInfo(caCertFile);
            if (!caCertFileInfo.Exists)
            {
                Logger.GeneralDebugMessage(String.Format("CA certificate file {0} does not exist", caCertFile));
                return false;
            }

            System.Security.Cryptography.X509Certificates.X509Certificate2Collection caCertChain = null;
            try
            {
                caCertChain = CreateCertificateChainFromPem(caCertFile);
            }

            catch (Exception)
            {
                throw new Exception(string.Format("Exception reading CA certificate from file {0} ", caCertFile), null);
            }

            if (caCertChain != null)
            {
                return IsDeviceRegisteredToSameZone(caCertChain);
            }
            else
            {
                Logger.GeneralDebugMessage(String.Format("Not able to create certificate chain from CA certificate file {0}", caCertFile));
            }

            return false;

        }

        /// <summary>
        /// Puts each later name one tab deeper than the previous one. For example, [A, B] gives A,
        /// then a newline, tab and bar, then a newline, tab, bar, two underscores and B. Null or
        /// empty input gives null.
        /// </summary>
        private static string PrintCertChain(string[] certNames)
        {
            if (certNames == null || certNames.Length == 0)
            {
                return null;
            }
            string str = certNames[0];
            if (certNames.Length > 1)
            {
                string indentStr = "\t";
                for (int i = 1; i < certNames.Length; i++)
                {
                    str += String.Format("\n{0}|\n{1}|__{2}", indentStr, indentStr, certNames[i]);
                    indentStr += "\t";
                }
            }

            return str;
        }

        /// <summary>
        /// Collects every PEM certificate block in file order. Lines between a BEGIN and an END
        /// marker are joined without line breaks and Base64-decoded. count rises on each BEGIN and
        /// falls on each END. If the markers do not balance, for example one BEGIN with no END, the
        /// method returns null rather than a partial chain. Errors are logged and rethrown.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2Collection CreateCertificateChainFromPem(string certfilePath)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection chain = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
            int count = 0;
            string tempFileLine = null;
            using (StreamReader myFile = new StreamReader(certfilePath))
            {
                StringBuilder sb = null;
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;
                try
                {
                    while ((tempFileLine = myFile.ReadLine()) != null)
                    {
                        if (tempFileLine.Contains("-----BEGIN CERTIFICATE-----"))
                        {
                            // A second BEGIN before an END starts a fresh buffer, dropping the
                            // lines gathered so far.
                            sb = new StringBuilder();
                            count++;
                        }
                        else if (tempFileLine.Contains("-----END CERTIFICATE-----"))
                        {
                            if (sb != null)
                            {
                                // Leading carriage return and line feed characters are stripped
                                // before decoding.
                                while ('\r' == sb[0] || '\n' == sb[0])
                                {
                                    sb.Remove(0, 1);
                                }
                                byte[] contentBytes = System.Convert.FromBase64String(sb.ToString());
                                cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(contentBytes);
                                chain.Add(cert);
                                sb = null;
                            }
                            count--;
                        }
                        else if (sb != null)
                        {
                            sb.Append(tempFileLine);
                        }
                    }
                    if (count != 0)
                    {
                        return null;
                    }
                }
                catch (Exception e)
                {

                    Logger.DumpGeneralDebugException(e, "CertUtility", "Failed to create CertChain from the certificate file. Message = " + e.Message, null);
                    throw e;
                }
            }
            return chain;
        }

        /// <summary>
        /// Requires a server certificate from the initial web service file and a chain certificate
        /// whose subject equals that certificate's issuer, and throws when either is missing.
        /// Returns true only when the last chain certificate's name matches the registry CA name
        /// and that certificate is in the machine root store.
        /// </summary>
        private static bool IsDeviceRegisteredToSameZone(System.Security.Cryptography.X509Certificates.X509Certificate2Collection caCertChain)
        {
            bool registeredToSameZone = false;
            string[] serverURLs;
            string initialRegKey;
            string certBase64;

            ParseInitialWebServiceFile(out serverURLs, out initialRegKey, out certBase64);

            //Extract server certificate
            System.Security.Cryptography.X509Certificates.X509Certificate2 serverCert = GetServerCert(certBase64);

            if (serverCert != null)
            {
                // The last certificate in the file is taken as the root, so the file is expected
                // to list certificates from the leaf toward the root.
                System.Security.Cryptography.X509Certificates.X509Certificate2 rootCaCert = GetRootCAFromCertificateChain(caCertChain);
                if (IsValidServerCertIssuer(caCertChain, serverCert))
                {
                    string caCertNameInRegistry = SharedUtilities.GetCACertNameFromRegistry();
                    if (MatchRootCASubjectNameToRegistryEntry(rootCaCert, caCertNameInRegistry) && IsCACertTrusted(rootCaCert))
                    {
                        registeredToSameZone = true;
                    }
                }
                else
                {
                    throw new Exception(string.Format("CA certificate subject from the CA Certificate chain does not match server certificate issuer {0} ", serverCert.Issuer));
                }
            }
            else
            {
                throw new Exception("Could not extract server certificate from initial web service file");
            }

            return registeredToSameZone;
        }
        /// <summary>
        /// Accepts a match on either GetName or Subject, ignoring case, and logs a mismatch. A null
        /// registry name makes both Equals calls return false, so the result is false.
        /// </summary>
        private static bool MatchRootCASubjectNameToRegistryEntry(System.Security.Cryptography.X509Certificates.X509Certificate2 caCert, string caCertNameInRegistry)
        {
            bool caSubjectNameMatchRegistryEntry = true;
            // Do a case in-sensitive match because registry entry will be in upper case
            if (!caCert.GetName().Equals(caCertNameInRegistry, StringComparison.OrdinalIgnoreCase)
                && !caCert.Subject.Equals(caCertNameInRegistry, StringComparison.OrdinalIgnoreCase))
            {
                caSubjectNameMatchRegistryEntry = false;
            }

            if (!caSubjectNameMatchRegistryEntry)
            {
                Logger.GeneralDebugMessage(string.Format("CA certificate name {0} does not match registry CA certificate name {1} ", caCert.GetName(), caCertNameInRegistry));
            }
            return caSubjectNameMatchRegistryEntry;
        }

        /// <summary>
        /// Returns the last certificate in enumeration order, or null for an empty collection. The
        /// collection itself must not be null.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 GetRootCAFromCertificateChain(System.Security.Cryptography.X509Certificates.X509Certificate2Collection caCertChain)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2Enumerator enumerator = caCertChain.GetEnumerator();
            System.Security.Cryptography.X509Certificates.X509Certificate2 rootCertificate = null;
            while (enumerator.MoveNext())
            {
                rootCertificate = (System.Security.Cryptography.X509Certificates.X509Certificate2)enumerator.Current;
            }
            return rootCertificate;
        }

        /// <summary>
        /// Subject and issuer are compared as exact strings. Any difference in spacing or in the
        /// order of name components makes them unequal.
        /// </summary>
        private static bool IsValidServerCertIssuer(System.Security.Cryptography.X509Certificates.X509Certificate2Collection caCertChain, System.Security.Cryptography.X509Certificates.X509Certificate2 serverCert)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2Enumerator enumerator = caCertChain.GetEnumerator();
            System.Security.Cryptography.X509Certificates.X509Certificate2 tempCert = null;
            while (enumerator.MoveNext())
            {
                tempCert = (System.Security.Cryptography.X509Certificates.X509Certificate2)enumerator.Current;
                Logger.GeneralDebugMessage("cert Subject =" + tempCert.Subject + " matching with issuer =" + serverCert.Issuer);
                if (tempCert.Subject.Equals(serverCert.Issuer))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decodes and trims each chain element's subject, then compares it to the trimmed zone CA
        /// name, ignoring case. When several elements match, the last one is returned. All names
        /// are logged as an indented tree through PrintCertChain.
        /// </summary>
        private static System.Security.Cryptography.X509Certificates.X509Certificate2 FindMatchingCertInChain(string zoneCACertName, System.Security.Cryptography.X509Certificates.X509Chain updateCertChain)
        {
            zoneCACertName = zoneCACertName.Trim();

            System.Security.Cryptography.X509Certificates.X509Certificate2 matchingCert = null;
            System.Security.Cryptography.X509Certificates.X509ChainElementCollection chainElements = updateCertChain.ChainElements;
            String[] certNames = new String[chainElements.Count];
            for (int index = 0; index < chainElements.Count; index++)
            {
                string dispDId = chainElements[index].Certificate.SubjectName.Decode(System.Security.Cryptography.X509Certificates.X500DistinguishedNameFlags.None);
                dispDId = dispDId.Trim();
                certNames[index] = dispDId;
                if (dispDId != null &&
                    dispDId.Equals(zoneCACertName, StringComparison.InvariantCultureIgnoreCase))
                {
                    matchingCert = chainElements[index].Certificate;
                }
            }

            Logger.GeneralDebugMessage(String.Format("Certificate chain using update CA certificate =\n{0}", PrintCertChain(certNames)));
            return matchingCert;
        }

        /// <summary>
        /// The device counts as unregistered exactly when the initial web service file is absent.
        /// </summary>
        public static bool IsDeviceUnregistered()
        {
            FileInfo initialWSFileInfo = new FileInfo(Resolver.BuildConfig.INITIAL_WEB_SERVICE_FILE);
            Logger.GeneralDebugMessage(String.Format("Initial web service file {0} {1}.", initialWSFileInfo.FullName, initialWSFileInfo.Exists ? "found" : "not found"));
            return !initialWSFileInfo.Exists;
        }

        /// <summary>
        /// Searches the LocalMachine Root store by thumbprint. validOnly is false, so a stored
        /// certificate still counts even if it is expired or otherwise invalid. Any exception is
        /// logged and reported as not trusted.
        /// </summary>
        public static bool IsCACertTrusted(System.Security.Cryptography.X509Certificates.X509Certificate2 caCert)
        {
            bool certTrusted = false;
            try
            {
                System.Security.Cryptography.X509Certificates.X509Store machineCertStore = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.Root, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
                machineCertStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                System.Security.Cryptography.X509Certificates.X509Certificate2Collection foundCerts = machineCertStore.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, caCert.Thumbprint.ToLower(), false);
                if (foundCerts != null && foundCerts.Count > 0)
                {
                    Logger.GeneralDebugMessage("CA certificate found in machine trust store.");
                    certTrusted = true;
                }
                else
                {
                    Logger.GeneralDebugMessage("CA certificate not found in machine trust store.");
                }
            }
            catch (Exception e)
            {
                Logger.DumpGeneralDebugException(e, "Exception searching CA certificate in machine trust store.", null);
            }
            return certTrusted;
        }

        /// <summary>
        /// Returns null for null or empty input, and for text that fails Base64 decoding or
        /// certificate parsing. Failures are logged.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 GetServerCert(string certBase64)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 serverCert = null;
            if (!String.IsNullOrEmpty(certBase64))
            {
                try
                {
                    byte[] byteArray;
                    byteArray = System.Convert.FromBase64String(certBase64);
                    serverCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(byteArray);
                }
                catch (Exception e)
                {
                    Logger.DumpGeneralDebugException(e, String.Format("Exception converting base 64 encoded certicate {0}", certBase64), null);
                }
            }
            return serverCert;
        }

        /// <summary>
        /// Expects this layout: the first line holds semicolon-separated server URLs, and the
        /// second line holds the registration key. The third line must be exactly the BEGIN
        /// CERTIFICATE marker, followed by Base64 lines up to the END marker. All outputs start as
        /// null and stay null for any part not found. On an exception, the values read so far are
        /// kept.
        /// </summary>
        public static void ParseInitialWebServiceFile(out string[] serverURLs, out string initialRegKey, out string certBase64)
        {
            serverURLs = null;
            initialRegKey = null;
            certBase64 = null;

            const char ServerURLSep = ';';
            FileInfo initialWSCertFileInfo = new FileInfo(Resolver.BuildConfig.INITIAL_WEB_SERVICE_FILE);
            if (initialWSCertFileInfo.Exists)
            {
                try
                {
                    using (StreamReader streamReader = new StreamReader(initialWSCertFileInfo.FullName))
                    {
                        string str = streamReader.ReadLine();
                        if (!String.IsNullOrEmpty(str))
                        {
                            // Split keeps empty pieces, so a trailing separator adds an empty URL.
                            serverURLs = str.Split(ServerURLSep);
                        }

                        initialRegKey = streamReader.ReadLine();
                        StringBuilder strBuilder = null;
                        str = streamReader.ReadLine();
                        if (str != null && str.Equals("-----BEGIN CERTIFICATE-----"))
                        {
                            strBuilder = new StringBuilder(2048);
                            str = streamReader.ReadLine();
                            // Without an END marker, reading continues to the end of the file and
                            // the collected text is still returned.
                            while (str != null && !str.Equals("-----END CERTIFICATE-----"))
                            {
                                strBuilder.Append(str);
                                str = streamReader.ReadLine();
                            }
                        }
                        if (strBuilder != null)
                        {
                            certBase64 = strBuilder.ToString();
                        }
                        else
                        {
                            Logger.GeneralDebugMessage(String.Format("Initial web service file {0} does not contain a valid X509 certificate.", initialWSCertFileInfo.FullName));
                        }

                    }
                }
                catch (Exception e)
                {
                    Logger.DumpGeneralDebugException(e, "Exception parsing initial web service file " + initialWSCertFileInfo.FullName, null);
                }
            }
            else
            {
                Logger.GeneralDebugMessage("Initial web service file not found at " + initialWSCertFileInfo.FullName);
            }
        }

        /// <summary>
        /// Returns false when the registry holds no zone CA name. Otherwise it builds a chain from
        /// the update CA certificate in the machine context. It then reports whether any chain
        /// element's subject matches that name. Exceptions are logged and give false.
        /// </summary>
        public static bool IsDeviceRegisteredToSameZone(System.Security.Cryptography.X509Certificates.X509Certificate2 updateCAcert)
        {

            string zoneCACertName = SharedUtilities.GetCACertNameFromRegistry();
            if (String.IsNullOrEmpty(zoneCACertName))
            {
                Logger.GeneralDebugMessage("Device zone CA certificate information not available.");
                Logger.GeneralDebugMessage("Treating device as unregistered.");
                return false;
            }
            else
            {
                Logger.GeneralDebugMessage("Device Zone CA certificate subject from registry = [[ " + zoneCACertName + " ]]");
            }

            bool isRegisteredToSameZone = false;
            try
            {
                System.Security.Cryptography.X509Certificates.X509Chain updateCertChain = new System.Security.Cryptography.X509Certificates.X509Chain(true);
                // The boolean that Build returns does not affect the result; only the elements it
                // places in ChainElements are searched.
                updateCertChain.Build(updateCAcert);
                System.Security.Cryptography.X509Certificates.X509Certificate2 matchingCert = null;
                if (updateCertChain.ChainElements != null)
                {
                    matchingCert = FindMatchingCertInChain(zoneCACertName, updateCertChain);
                    if (matchingCert != null)
                    {
                        isRegisteredToSameZone = true;
                    }
                    Logger.GeneralDebugMessage (String.Format("Device Zone CA certificate [[ {0} ]] {1} found in update CA certificate chain.", zoneCACertName, isRegisteredToSameZone? string.Empty : "not"));
                }
                else
                {
                    Logger.GeneralDebugMessage(String.Format("Unable to build a certificate chain using the CA certificate part of the update."));
                }
            }
            catch (Exception e)
            {
                Logger.GeneralDebugMessage("Exception while checking if device belongs to the same zone : " + e);
            }
            return isRegisteredToSameZone;
        }

        /// <summary>
        /// Compares the updater tool's zone identifier with the device's, ignoring case. If either
        /// one is unknown, or reading them throws (a missing settings file, for example), the
        /// method returns true and the update proceeds. It returns false only when both identifiers
        /// are known and differ.
        /// </summary>
        public static bool IsDeviceRegisteredToSameZone() {
            bool isDeviceRegisteredToSameZone = false;

            try { 
                String crtZGuid = GetCRTZoneGuid ();
                String devZGuid = GetZoneGuidSetting();
                
                if (crtZGuid != null && devZGuid != null)
                {
                    Logger.GeneralDebugMessage("Guid from Updater Tool:" + crtZGuid + ", Guid from Updater setting:" + devZGuid);
               
                    isDeviceRegisteredToSameZone = crtZGuid.Equals(devZGuid, StringComparison.OrdinalIgnoreCase);
                
                    if (isDeviceRegisteredToSameZone)
                    {
                        Logger.GeneralDebugMessage("Device is registered to same zone for which standalone updater tool is created");
                    }
                    else
                    {
                        Logger.GeneralDebugMessage("Device is registered to different zone than the updater tool is created");
                    }
                }
                else
                {
                    isDeviceRegisteredToSameZone = true;
                    Logger.GeneralDebugMessage("Unable to determine if the updater tool is from same zone. Hence proceeding...");
                }
            }
            catch (Exception ex)
            {
                Logger.GeneralDebugMessage( ex.Message + " Hence proceeding...");
                isDeviceRegisteredToSameZone = true;
            }
            return isDeviceRegisteredToSameZone;
        }

        /// <summary>
        /// Reads the first line of zoneguid.txt in the update directory and trims it. A missing
        /// file or an empty first line gives null.
        /// </summary>
        private static String GetCRTZoneGuid()
        {
            String crtZoneGuid = null;
            String crtZoneGuidFile = Path.Combine(StandaloneUpdater.GetUpdateDir(), "zoneguid.txt");

            if (File.Exists(crtZoneGuidFile))
            {
                using (StreamReader reader = new StreamReader(new FileStream(crtZoneGuidFile, FileMode.Open)))
                {
                    String line = reader.ReadLine();
                    if (line != null && line.Length > 0)
                    {
                        crtZoneGuid = line.Trim();
                        Logger.LogMessage(UpdateStatus.INFORMATION, String.Format("Standalone Updater Tool belongs to Zone {0}", crtZoneGuid), null);
                    }
                }
            }

            return crtZoneGuid;
        }

        /// <summary>
        /// Throws FileNotFoundException when the settings variables file is missing, and the caller
        /// treats that as permission to proceed. XmlResolver is set to null on both the reader and
        /// the document, so no external resources are resolved during the load.
        /// </summary>
        private static String GetZoneGuidSetting()
        {
            String cachePath = Path.Combine(Resolver.BuildConfig.CACHE_PATH, "settings");
            String varPath = Path.Combine(cachePath, "com.novell.talsario.system.variables.xml");

            if (!File.Exists(varPath))
            {
                throw new FileNotFoundException("File " + varPath + " not found!!!");
            }

            XmlDocument xmlDoc = null;
            using (XmlTextReader reader = new XmlTextReader(varPath))
            {
                reader.XmlResolver = null;
                xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(reader);
            }

            XmlElement root = xmlDoc.DocumentElement;
            // Selects the Variable element under a Variables root whose Name attribute equals the
            // zone setting. A missing node or empty text returns null.
            XmlNode zoneGuidNode = root.SelectSingleNode("/Variables/Variable[@Name=\"" + ZONE_GUID_SETTING + "\"]");
            String zoneGuidVal = null;
            if (zoneGuidNode != null && zoneGuidNode.InnerText.Length > 0)
            {
                zoneGuidVal = zoneGuidNode.InnerText;
            }
            return zoneGuidVal;
        }
    }
}
