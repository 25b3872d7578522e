using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using Novell.Talsario.Common;
using Novell.Talsario.SystemUpdate.Utils;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
    public class CreateCSRCommandRunner : CommandRunner
    {
        public CreateCSRCommandRunner(UpdateCommand command, string logDir)
            : base(command, logDir)
        {
            Initialize();
        }
        #region constants
        private const string CA_TYPE_INTERNAL = "Internal";
        private const string CA_TYPE_EXTERNAL = "External";
        private const string CERT_INFO_OPTION = "CERT_INFO";
        private const string CERT_OPTION_KEYLENGTH = "KEYLENGTH";
        private const string CERT_OPTION_VALIDITY = "VALIDITY";
        private const string REMINT_MODE = "RemintMode";
        private const string CERT_OPTION_DNAME_WITHOUT_CN = "DNAME_WITHOUT_CN";
        private const string AUTO_CSR = "auto";
        #endregion

        #region properties
        private bool _isPrimaryServer;
        private string _certValidity;
        private string _keyLength;
        private string _caType;
        private string _commonName;
        private string _remintMode;
        private string _dName;
        private string _dNameWithoutCN; // This is used when the admin has chosen to use the remint as new CSR option.
                                        // In such cases we'll need to use the DName JCS initially setup from
                                        // deploy.properties and use this DName's items for all but CN.

        private string _subjAltNames;
        private string _futureCertLocation;
        private KeyStoreConfigInfo _configInfo;

        public bool IsPrimaryServer
        {
            get
            {
                return _isPrimaryServer;
            }
            set
            {
                _isPrimaryServer = value;
            }
        }
        public string CertValidity
        {
            get
            {
                return _certValidity;
            }
            set
            {
                _certValidity = value;
            }
        }
        public string KeyLength
        {
            get
            {
                return _keyLength;
            }
            set
            {
                _keyLength = value;
            }
        }

        public string RemintMode
        {
            get
            {
                return _remintMode;
            }
            set
            {
                _remintMode = value;
            }
        }

        public string CaType
        {
            get
            {
                return _caType;
            }
            set
            {
                _caType = value;
            }
        }

        public string CommonName
        {
            get
            {
                return _commonName;
            }
            set
            {
                _commonName = value;
            }
        }

        public string DName
        {
            get
            {
                return _dName;
            }
            set
            {
                _dName = value;
            }
        }

        public string DNameWithoutCN
        {
            get
            {
                return _dNameWithoutCN;
            }
            set
            {
                _dNameWithoutCN = value;
            }
        }

        public string SubjAltNames
        {
            get
            {
                return _subjAltNames;
            }
            set
            {
                _subjAltNames = value;
            }
        }

        public string FutureCertLocation
        {
            get
            {
                return _futureCertLocation;
            }
            set
            {
                _futureCertLocation = value;
            }
        }
        #endregion

        #region initialize functions
        private void Initialize()
        {
            FutureCertLocation = Path.Combine(CertificateConstants.SERVER_CERT_FILES_LOCATION, Guid);
            // Parse the certificate options from the command.
            parseCommandOptions();
        }

        private void parseCommandOptions()
        {

            if ("ZEN_SERVER".Equals(command.getZENAttributeValue("ROLE", "NAME"), StringComparison.OrdinalIgnoreCase))
            {
                IsPrimaryServer = true;
            }
            // Any failure while reading options is only logged, so the runner is still built and
            // HasValidZenOptions later rejects the missing values.
            try
            {
                KeyLength = command.getZENAttributeValue(CERT_INFO_OPTION, CERT_OPTION_KEYLENGTH);
                CertValidity = command.getZENAttributeValue(CERT_INFO_OPTION, CERT_OPTION_VALIDITY);

                //default validity
                if (String.IsNullOrEmpty(CertValidity))
                {
                    // Validity is in years; GenerateCSR multiplies it by 365, so the default "10"
                    // gives 3650 days.
                    CertValidity = "10";
                }

                CaType = command.getZENAttributeValue("CA", "TYPE");

                if (CA_TYPE_INTERNAL.Equals(CaType, StringComparison.OrdinalIgnoreCase))
                {
                    // The CN override is read only for the internal CA; for the external CA the
                    // subject comes from the DName options.
                    CommonName = command.getZENAttributeValue(CERT_INFO_OPTION, "CN");
                }

                // RemintMode can be null. If null, it is a manual remint.
                RemintMode = command.getZENAttributeValue("CA", "REMINTMODE");

                // These options don't make sense for Internal CA but they'll come along. Let's leave it as is.
                DName = ReadDNameFromCommand();
                // DNameWithoutCN is read only when no full DName is present, so at most one of the
                // two is set.
                if (String.IsNullOrEmpty(DName))
                {
                    // In case there is no complete DName, it may be a configure-as-new situation
                    // if remint mode is auto. So try getting the DName without the CN.
                    DNameWithoutCN = ReadDNameWithoutCNFromCommand();
                }
                SubjAltNames = ConstructSubjAltName();
            }
            catch (Exception e)
            {
                debugMessage("Failed to initialize the Certificate Options: " + e.Message);
            }

        }

        private string ConstructSubjAltName()
        {
            Hashtable allDNSConfigured = GetAllDNSConfigured(true);
            StringBuilder buffer = new StringBuilder();

            buffer.Append("san=");
            foreach (DictionaryEntry entry in allDNSConfigured)
            {
                buffer.Append(entry.Value + ":" + entry.Key + ",");
            }
            // Drops the trailing comma after the last entry; with an empty table this removes the
            // '=' instead, leaving "san".
            buffer.Remove(buffer.Length - 1, 1);

            return buffer.ToString();
        }

        /// <summary>
        /// Gets all the DNS the device is configured to match multiple NIC case
        /// 
        /// This function returns Hashtable of (DNS,type (dns,san,ip) ) that's configured on this device. This
        /// is used to generate the subjAltNames options for the certificate.
        /// It needs to have all the DNS on all the NICS on the box. Also it also has ability to return
        /// additional subjAltNames that the device is configured to have.
        /// Eg. if a server has 10.1.1.1 and 10.1.2.1 on eth0 and eth1 then the subjAltNames will have
        /// both the IPs and all the DNS configured on both the NICs.
        /// e.g: {ip, 10.1.1.1} {ip, 10.1.2.1} {dns, host1.corp.example} {dns, host2.corp.example}
        /// {dns, ads-001.corp.example} {ip,127.0.0.1} ...
        /// </summary>
        /// <param name="fetchAdditionalDNSConfigured">If true, it fetches the subjAltNames configured in the
        /// command (ADDITIONAL_DNS) from zenserver</param>
        /// <returns>Hashtable mapping each lower-cased name or address to its value type (dns, ip).</returns>
        private Hashtable GetAllDNSConfigured(bool fetchAdditionalDNSConfigured)
        {
            Hashtable dnsNames = new Hashtable();

            if (fetchAdditionalDNSConfigured)
            {
                //add all the additional DNS obtained from command.ZEN
                // Format is of the form: "san=dns:ads.corp.example,dns:ads-a.corp.example,ip:10.10.10.1,ip:203.0.113.1

                string additionalDNSConfigured = command.getZENAttributeValue("ADDITIONAL_DNS", "value");
                if (additionalDNSConfigured != null
                    && additionalDNSConfigured.StartsWith("san="))
                {
                    // Strips the leading "san=" (4 characters) so only the comma-separated
                    // "type:value" pairs remain.
                    additionalDNSConfigured = additionalDNSConfigured.Substring(4);
                    string[] dnsAll = additionalDNSConfigured.Split(',');
                    string[] dns = null;

                    
                    // Make up the hashtable.
                    foreach (String dnss in dnsAll)
                    {
                        // An entry with no ':' gives a one-element array, so dns[1] throws and the
                        // empty catch below skips the entry.
                        dns = dnss.Split(':'); //  dns[0] -> value type and dns[1] -> the value

                        try
                        {
                            // Keys are lower-cased so a name repeated with different case, or
                            // listed both in ADDITIONAL_DNS and by the host, is added once; Add
                            // throws on a duplicate key, and the empty catch skips it and keeps
                            // the first type seen.
                            dnsNames.Add(dns[1].ToLower(), dns[0]); // dns name -> value type
                        }
                        catch
                        {
                        }

                    }
                }
            }
            // Get all the DNS configured on this device.
            // Gets the subnet matching all the server IP address.
            String serverName = Dns.GetHostName();
            IPAddress[] serverIP = Dns.GetHostAddresses(serverName);
            foreach (IPAddress ip in serverIP)
            {
                // Only IPv4 addresses are reverse-resolved; IPv6 addresses of the host add no
                // name.
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    // Reverse lookup of each address; a failure here is outside the try and ends
                    // the whole SAN build, which the caller's catch logs.
                    IPHostEntry IHE = Dns.GetHostEntry(ip);
                    try
                    {
                        // Host names found by reverse lookup are always stored with type "dns",
                        // never "ip".
                        dnsNames.Add(IHE.HostName.ToLower(), "dns");
                    }
                    catch
                    {
                    }
                }
            }

            return dnsNames;
        }

        /// <summary>
        /// Read from the command, the DName's base64 encoded value and return it.
        /// </summary>
        /// <returns>Decoded DName as String</returns>
        private String ReadDNameWithoutCNFromCommand()
        {
            string dname = null;
            string base64EncodedDName = command.getZENAttributeValue(CERT_INFO_OPTION, CERT_OPTION_DNAME_WITHOUT_CN);
            if (base64EncodedDName != null)
            {
                // Throws FormatException on input that is not valid base64; parseCommandOptions
                // catches and logs it.
                byte[] decDName = Convert.FromBase64String(base64EncodedDName);
                dname = Encoding.UTF8.GetString(decDName);

            }

            return dname;
        }

        /// <summary>
        /// Read from the command, the DName's base64 encoded value and return it.
        /// </summary>
        /// <returns>Decoded DName as String</returns>
        private String ReadDNameFromCommand()
        {
            string dname = null;
            string base64EncodedDName = command.getZENAttributeValue(CERT_INFO_OPTION, "DNAME");
            if (base64EncodedDName != null)
            {
                byte[] decDName = Convert.FromBase64String(base64EncodedDName);
                dname = Encoding.UTF8.GetString(decDName);
            }

            return dname;
        }
        #endregion

        public override bool runCommand()
        {
            debugMessage("Executing CREATECSR Command ");
            bool success = true; // default to true
            try
            {
                // The cancel check runs before anything is generated; it throws if no URI answers,
                // and the outer catch then reports the failure.
                string remintCancelStatus = getRemintCancelStatus();
                // A cancelled or cancelling remint returns false without creating any certificate
                // files.
                if ("REMINT_CANCEL_SUCCESS".Equals(remintCancelStatus, StringComparison.OrdinalIgnoreCase))
                {
                    //return here
                    success = false;
                    debugMessage("Remint has been cancelled");
                }
                else if ("REMINT_CANCEL_STARTED".Equals(remintCancelStatus, StringComparison.OrdinalIgnoreCase))
                {
                    //redundant check, just in case
                    success = false;
                    debugMessage("The remint cancel has been initiated and is in progress. Will try next time");
                }
                else if (CA_TYPE_INTERNAL.Equals(CaType, StringComparison.OrdinalIgnoreCase))
                {
                    debugMessage("Internal CA - creating certificate");

                    success = CreateCertificateForInternalCA();
                }
                else
                {
                    // External CA - we'll at least setup a remint inprogress mode here to ensure use of
                    // new certificate for Agent Communication.
                    //
                    // This file is set as soon the remint option is selected and only cleared either by
                    // AUR when the new certificate is applied or when the 'cancel remint' option is
                    // executed from the console.
                    string reminttmpFilePath = Path.Combine(FutureCertLocation, "externalRemintInProgress");
                    // The marker file is created whether or not the mode is auto, so both manual
                    // and auto external remints leave it in place.
                    if ( ! File.Exists( reminttmpFilePath ) ) {
                         if ( !Directory.Exists( Path.GetDirectoryName( reminttmpFilePath ) ) ) {
                             Directory.CreateDirectory( Path.GetDirectoryName( reminttmpFilePath ) );
                         }
                         // File.Create returns an open stream that is not disposed here, so the
                         // file stays open until that stream is finalized.
                         File.Create( reminttmpFilePath );
                    }
                    
                    if (AUTO_CSR.Equals(RemintMode, StringComparison.OrdinalIgnoreCase))
                    {
                        debugMessage("External CA - creating and uploading CSR");

                        success = CreateCSRForExternalCA();
                    }
                    else
                    {
                        debugMessage("External CA - manual mode.");
                        // Manual mode reports success with no CSR; the request is taken out of
                        // band.
                        success = true; // We don't download the CSR on manual mode.
                    }
                }

                debugMessage("Finished execution of CREATECSR Command.");
            }
            catch (Exception e)
            {
                debugMessage("Error during CreateCSRCommandRunner: " + e.ToString());
                success = false;
                CommandRunner.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_REMINTING_CA, null);
            }
            
            return success;
        }

        private bool CreateCSRForExternalCA()
        {
            string csrFile = null;
            try
            {
                if (!HasValidZenOptions())
                {
                    CommandRunner.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_REMINTING_CA, null);
                    return false;
                }

                csrFile = GenerateCSR();

                if (String.IsNullOrEmpty(csrFile))
                {
                    UpdateCertificateOpStatus(CertificateOpStatus.GENERATE_CSR_FAILED);
                    return false;
                }
                UpdateCertificateOpStatus(CertificateOpStatus.GENERATE_CSR_COMPLETE);

                if (!ImportCSR(csrFile))
                {
                    debugMessage("Error import CSR to DB");
                    CommandRunner.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_REMINTING_CA, null);
                    return false;
                }

                if (IsPrimaryServer)
                {
                    try
                    {
                        SavePrimaryServerCertConfigFiles();
                    }
                    catch (CertificateConfigureException)
                    {
                        CommandRunner.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_REMINTING_CA, null);
                        return false;
                    }
                }
            }
            finally
            {
                // This finally is required to ensure the .dat files are removed. The file is remove only in case of external CA
                // since in this case it hasn't been initiate till this point.
                CleanUpFiles(csrFile, null);
            }

            return true;
        }

        private bool CreateCertificateForInternalCA()
        {
            string csrFile = null;
            CSRResult csrResult = null;
            try
            {
                if (!HasValidZenOptions())
                {
                    CommandRunner.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_REMINTING_CA, null);
                    return false;
                }
                
                csrFile = GenerateCSR();
                
                if (String.IsNullOrEmpty(csrFile))
                {
                    UpdateCertificateOpStatus(CertificateOpStatus.GENERATE_CSR_FAILED);
                    return false;
                }
               
                // GenerateCSR sets _configInfo before it generates the key pair, so this is null
                // only when GenerateCSR returned early.
                if (_configInfo == null)
                {
                    debugMessage("Config Info has not been saved! Exiting..");
                    CommandRunner.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_REMINTING_CA, null);
                    return false;
                }

                
                csrResult = SignCSR(csrFile);
                
                if (csrResult == null)
                {
                    debugMessage("Unable to sign CSR, exiting");
                    CommandRunner.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_REMINTING_CA, null);
                    UpdateCertificateOpStatus(CertificateOpStatus.CREATE_NEW_CERT_FAILED);
                    return false;
                }
                // The server is told the certificate exists before it is imported; a later import
                // or save failure returns false with this status already sent.
                UpdateCertificateOpStatus(CertificateOpStatus.CREATE_NEW_CERT_COMPLETE);
               
                try
                {
                    // The root and intermediate certificates go into the keystore before the
                    // signed certificate, so the chain is present when the signed reply is stored
                    // under the key alias.
                    ImportCertificatesIntoKeystore(csrResult);
                }
                catch (Exception e)
                {
                    debugMessage("Exception importing certificates to keystore: " + e.Message);
                    CommandRunner.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_REMINTING_CA, null);
                    return false;
                }

                try
                {
                    SaveCertificateConfigFiles(csrResult);
                }
                catch (CertificateConfigureException)
                {
                    CommandRunner.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_REMINTING_CA, null);
                    return false;
                }
            }
            finally
            {
                // This finally is required to ensure the .dat files are removed. The file is remove only in case of external CA
                // since in this case it hasn't been initiate till this point.
                CleanUpFiles(csrFile, csrResult);
            }
            
            return true;
        }

        /// <summary>
        /// Each group of deletions has its own try so that one failure does not stop the others;
        /// every failure is only logged.
        /// </summary>
        private void CleanUpFiles(string csrFile, CSRResult result)
        {
            try
            {
                // delete server.csr.tmp
                if (csrFile != null && File.Exists(csrFile))
                {
                    File.Delete(csrFile);
                }
            }
            catch (Exception e)
            {
                debugMessage("Failed to delete " + csrFile + ". Exception: " + e.Message);
            }

            try
            {
                //Delete file signed.cer
                if (result != null)
                {
                    if (File.Exists(result.SignedCertFile))
                    {
                        File.Delete(result.SignedCertFile);
                    }
                    if (File.Exists(result.RootCACertFile))
                    {
                        File.Delete(result.RootCACertFile);
                    }
                    foreach (string ifile in result.IntermediateAuthorityCertFiles)
                    {
                        if (File.Exists(ifile))
                        {
                            File.Delete(ifile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                debugMessage("Failed to delete certificate files. Exception: " + e.Message);
            }

            //delete ca.key
            try
            {
                // Throws if _configInfo is still null; the catch turns that into a log line.
                string keyFileDir = Directory.GetParent(_configInfo.KeyStorePath).FullName;
                string tempKeyFile = Path.Combine(keyFileDir, CertificateConstants.SERVER_TEMP_KEY_FILE);
                if (File.Exists(tempKeyFile))
                {
                    File.Delete(tempKeyFile);
                }
            }
            catch (Exception e)
            {
                debugMessage("Failed to delete temporary key file. Exception: " + e.Message);
            }
        }
        
        private string getRemintCancelStatus()
        {
            string[] uris = GetCAServerURIs();
            string status = null;
            int retryCount = 0;
            bool webServiceCallSucceeded = false;
            // retry the operation three times. Note the threads remint cancels
            // will end after filling in the cancel database and will not try again. So if this fails, there
            // is every chance that we will be able to successfully issue a certificate.
            while (retryCount < 3)
            {
                retryCount++;
                foreach (string uri in uris)
                {
                    Novell.Talsario.CAService.CanceledRemintObject[] data;
                    try
                    {
                   
                        data = CertificateUtil.getCancelledGuids(uri, HttpProxy);

                        if (data != null && data.Length > 0)
                        {
                            foreach (Novell.Talsario.CAService.CanceledRemintObject cancelObject in data)
                            {
                                // A GUID missing from the cancelled list leaves status null, which
                                // runCommand treats as not cancelled.
                                if (Guid.Equals(cancelObject.GUID, StringComparison.OrdinalIgnoreCase))
                                {
                                    status = cancelObject.Status;
                                    break; //found the guid in the cancelled list break from loop
                                }

                            }
                        }

                        // Reached only when the call did not throw, even if the list was empty or
                        // null.
                        webServiceCallSucceeded = true;
                    }
                    catch (Exception wex)
                    {
                        debugMessage("Web service call getCancelledGuids failed for uri: " + uri + ". Exception: " + wex.Message);
                        debugMessage("sleeping for : " + (retryCount*10) + " secs before trying again...");
                        Thread.Sleep(retryCount * 10000);
                        continue;// try the next uri
                    }
                    //if success break from the for loop
                    break;
                }

                if (webServiceCallSucceeded)
                {
                    debugMessage("Successfully got remint cancelled status...");
                    break; // no need to run again
                }

                debugMessage("Unable to get remint cancelled status, number of times tried already: " + retryCount);
            }

            if (!webServiceCallSucceeded)
            {
                debugMessage("Unable to get the list of cancelled SU guids from any URI ");
                throw new CertificateConfigureException("Failed to get canceled remint list. ");
            }

            return status;
        }

        private void SaveCertificateConfigFiles(CSRResult result)
        {
            if (IsPrimaryServer)
            {
                // The primary server needs the PEM and DER certificate, key, config XML and
                // passphrase files; a satellite only needs its signing certificate in a fresh
                // client keystore.
                SavePrimaryServerCertFiles(result);
                SavePrimaryServerCertConfigFiles();
            }
            else
            {
                SaveSatelliteCertFiles();
            }
        }

        private void SaveSatelliteCertFiles()
        {
            // export casa certificate to file system
            debugMessage("Exporting casa signing certificate");
            string casaCertFile = Path.Combine(FutureCertLocation, CertificateConstants.SIGNING_CERT_NAME + CertificateConstants.TEMP_FILE_EXT);
            KeyStoreUtil.ExportCertificate(casaCertFile, _configInfo.KeyStorePath, _configInfo.KeyStorePass, _configInfo.KeyAlias, _configInfo.KeyPass);

            // import casa certificate into jetty keystore
            debugMessage("Importing signing certificate into client store");
            string clienKeystoreFile = Path.Combine(FutureCertLocation, CertificateConstants.CLIENT_KEYSTORE_NAME + CertificateConstants.TEMP_FILE_EXT);
            // The client keystore is deleted first so the signing certificate is imported into a
            // new store rather than added beside an older entry.
            if (File.Exists(clienKeystoreFile))    /* to ensure that for certificate re-minting operation signing cert is imported properly to keystore */
            {
                File.Delete(clienKeystoreFile);
            }

            KeyStoreUtil.ImportCertificate(casaCertFile, clienKeystoreFile, CertificateConstants.DEFAULT_JETTY_KEYSTORE_PASS, CertificateConstants.DEFAULT_JETTY_CERT_ALIAS, CertificateConstants.DEFAULT_JETTY_KEY_PASS);
        }

        private void SavePrimaryServerCertFiles(CSRResult result)
        {
            // save server certificate
            try
            {
                string serverCertPEMFile = Path.Combine(FutureCertLocation, CertificateConstants.SERVER_CERT_PEM + CertificateConstants.TEMP_FILE_EXT);
                // Overwrites any certificate file left in the same location.
                File.Copy(result.SignedCertFile, serverCertPEMFile, true);
            }
            catch (Exception e)
            {
                debugMessage("Failed to save server.cert.tmp. Exception: " + e.Message);
                throw new CertificateConfigureException(e.Message);
            }

            // save DER encoded certificate
            try
            {
                X509Certificate2 tempCert = new X509Certificate2(result.SignedCertFile);
                CertificateUtil.WriteCertToFileInDEREncodedForm(tempCert, Path.Combine(FutureCertLocation, CertificateConstants.SERVER_CERT_DER + CertificateConstants.TEMP_FILE_EXT));
            }
            catch (CertificateConfigureException e)
            {
                debugMessage("Failed to save server certificate to file " + Path.Combine(FutureCertLocation, CertificateConstants.SERVER_CERT_DER + CertificateConstants.TEMP_FILE_EXT) + ". Exception: " + e.Message);
                // Only CertificateConfigureException is caught; any other exception from loading
                // the certificate propagates unlogged.
                throw e;
            }
        }

        private void SavePrimaryServerCertConfigFiles()
        {
            //2. save server Key
            try
            {
                string keyFileDir = Directory.GetParent(_configInfo.KeyStorePath).FullName;
                // Reads the private key that GenerateCSR exported beside the keystore, so on the
                // primary server it must run after GenerateCSR and before CleanUpFiles deletes
                // that file.
                CertificateUtil.WriteRSAPrivateKeyToFile(Path.Combine(keyFileDir, CertificateConstants.SERVER_TEMP_KEY_FILE), Path.Combine(FutureCertLocation, CertificateConstants.SERVER_CERT_KEY + CertificateConstants.TEMP_FILE_EXT), _configInfo.KeyPass);
            }
            catch (CertificateConfigureException e)
            {
                debugMessage("Failed to save key file. Exception : " + e.Message);
                throw e;
            }

            //3. save the server Config XML file
            if (!SaveServerConfigXml())
            {
                debugMessage("Failed to save serverConfigXml");
                throw new CertificateConfigureException("Failed to save ServerConfigXml");
            }

            //4. save the server.passphrase file
            try
            {
                // The passphrase is written in plain text here, while the config XML holds the
                // encrypted form.
                File.WriteAllText(Path.Combine(FutureCertLocation, CertificateConstants.SERVER_PASSPHRASE + CertificateConstants.TEMP_FILE_EXT), _configInfo.KeyStorePass);
            }
            catch (Exception e)
            {
                debugMessage("Failed to save keystore passphrase. Exception: " + e.Message);
                throw new CertificateConfigureException(e.Message);
            }
        }


        private Boolean SaveServerConfigXml()
        {
            bool success = true;
            try
            {
                XmlDocument doc = new XmlDocument();

                // Create the root element node
                XmlNode rootNode = doc.CreateElement("CertStore");
                doc.AppendChild(rootNode);

                // Create Keystore
                XmlNode child = doc.CreateElement("Keystore");
                child.InnerText = _configInfo.KeyStorePath;
                rootNode.AppendChild(child);

                // Create CertPassword
                XmlNode nonChild = doc.CreateElement("Password");
                // Only the password is stored encrypted; the path and alias are plain text.
                nonChild.InnerText = EncryptionUtil.EncryptPassword(_configInfo.KeyStorePass);
                rootNode.AppendChild(nonChild);

                // Create CertAlias
                XmlNode childNode = doc.CreateElement("Alias");
                childNode.InnerText = _configInfo.KeyAlias;
                rootNode.AppendChild(childNode);

                doc.Save(Path.Combine(FutureCertLocation, CertificateConstants.SERVER_CERT_CONFIG_FILE + CertificateConstants.TEMP_FILE_EXT));


            }
            catch (CertificateConfigureException e)
            {
                debugMessage("Error writing keystore password to ServerConfigXml: " + e.Message);
                success = false;
            }
            catch (Exception e)
            {
                debugMessage("Error writing xml data to ServerConfigXml: " + e.Message);
                success = false;
            }

            return success;
        }

        private void ImportCertificatesIntoKeystore(CSRResult result)
        {
            // The root CA alias differs between primary and satellite keystores.
            string caAlias = IsPrimaryServer ? CertificateConstants.CA_ALIAS_FOR_PRIMARY :
                                               CertificateConstants.CA_ALIAS_FOR_SATELLITE;

            debugMessage("Attempting to store CA cert " + result.RootCACertFile);
            KeyStoreUtil.ImportCertificate(result.RootCACertFile, _configInfo.KeyStorePath, _configInfo.KeyStorePass, caAlias, _configInfo.KeyStorePass);

            int seq = 1;
            foreach (string intermediateAuthorityCertFile in result.IntermediateAuthorityCertFiles)
            {
                debugMessage("Attempting to store intermediate authority cert at " + intermediateAuthorityCertFile);
                // Intermediates get aliases IntermediateAuthority1, IntermediateAuthority2 and so
                // on, in the order the result lists them.
                KeyStoreUtil.ImportCertificate(intermediateAuthorityCertFile,
                    _configInfo.KeyStorePath, _configInfo.KeyStorePass, "IntermediateAuthority" + seq++, _configInfo.KeyStorePass);
            }

            debugMessage("Attempting to store signed cert " + result.SignedCertFile);
            // The signed certificate is stored under the key alias with the key password so that
            // it replaces the pending self-signed entry of the key pair.
            KeyStoreUtil.ImportCertificate(result.SignedCertFile, _configInfo.KeyStorePath, _configInfo.KeyStorePass,
                _configInfo.KeyAlias, _configInfo.KeyPass);
        }

        private CSRResult SignCSR(String csrFile)
        {
            string[] uris = GetCAServerURIs();
            CSRResult csrResult = DoSign(csrFile, uris);
            return csrResult;
        }

        /// <summary>
        /// This method actually signs the CSR with csrFile with the given uri.
        /// At this point the SU can try multiple relevant URIs to sign the CSR.
        /// </summary>
        /// <param name="csrFile">full path to csrfile</param>
        /// <param name="uris">relevant CA service URIs</param>
        /// <returns> if non-null, the result of the signing
        /// if null then we couldn't sign it with our URIs</returns>
        private CSRResult DoSign(string csrFile, string[] uris)
        {
            debugMessage("Signing the Certificate Signing Request");
            CSRResult csrResult = null;
            int retryCount = 0;

            // Up to three rounds over all URIs; inside a round, a null result without an exception
            // moves on to the next URI without waiting, and the round stops at the first success.
            while (retryCount < 3)
            {
                retryCount++;
                foreach (string uri in uris)
                {
                    try
                    {
                        debugMessage("Signing the Certificate Signing Request using uri - " + uri);
                        string token = CertificateUtil.GetAuthToken(uri, HttpProxy);
                        if (!String.IsNullOrEmpty(token))
                        {
                            debugMessage("Obtained token from server");
                        }
                        string casaGUID = command.getZENAttributeValue("CAServer", "GUID");
                        // The token is passed even when empty; only the log line depends on it.
                        csrResult = CertificateUtil.SignCSR(csrFile, uri, token, IsPrimaryServer, casaGUID, Guid, HttpProxy);
                        if (csrResult != null)
                        {
                            /// the signing succeeded. break from the loop
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        debugMessage("Unable to sign CSR, Exception: " + e.ToString());
                        debugMessage("sleeping for : " + (retryCount * 10) + " secs before trying again...");
                        Thread.Sleep(retryCount * 10000);
                        continue;
                    }
                }

                if (csrResult != null)
                {
                    debugMessage("Successfully signed CSR...");
                    break; // no need to run again
                }
                debugMessage("Unable to sign CSR, number of times tried already: " + retryCount);
            }

            return csrResult;
        }

        #region common functions
        private string[] GetCAServerURIs()
        {
            string iplist = command.getZENAttributeValue("IPLIST", "IP");
            // Throws if IPLIST is absent; HasValidZenOptions checks the same value, but the cancel
            // status lookup calls this earlier.
            string[] ips = iplist.Split(';');
            string[] appendTheseUris = Array.ConvertAll<string, string>(ips, 
                            baseUri => {
                                            return "https://" + baseUri + "/talsario-ca-service/" ;
                                       }
                        );

            // CA URIs should match other communication URIs, like when looking up the configuration-servers.txt
            // The IPLIST only stores IPs which can work in the single domain scenario. There should be an
            // additional place we should look for configuration server URIs. We'll check to see if the current
            // device has a $TALSARIO_HOME/work/configuration-servers.txt file and append the same contents as well.
            string[] additionallyUris = GetCAServerURIsForTheDevice();
            int additionalURIsLength = 0;
            if ( additionallyUris != null ) {
                additionalURIsLength = additionallyUris.Length;
            }

            // The IPLIST URIs come first and the device's configuration-server URIs follow, so the
            // command's list is always tried first.
            string[] uris = new string[ips.Length + additionalURIsLength];
            Array.Copy(appendTheseUris, uris, appendTheseUris.Length);
            if ( additionallyUris != null ) {
                Array.Copy(additionallyUris, 0, uris, appendTheseUris.Length, additionalURIsLength);
            }

            return uris;
        }

        /// <summary>
        /// GetCAServerURIsForTheDevice - gets the configuration-servers.txt from $TALSARIO_HOME/work/configuration-servers.txt
        /// and returns them with the required URL path appended to it.
        /// </summary>
        /// <returns>array of fully qualified IPs with relevant URL path</returns>
        private string[] GetCAServerURIsForTheDevice()
        {

            // configuration-servers.txt is read from logDir.
            String configurationServersFile = Path.Combine(logDir, "configuration-servers.txt");
            ArrayList configurationServerConfigured = SharedUtilities.GetConfigurationServers(configurationServersFile);
            String[] configurationServers = null;
            if ( configurationServerConfigured.Count > 0 ) {
               configurationServers = configurationServerConfigured.ToArray( typeof ( string ) ) as string[];
            }
            if (configurationServers != null && configurationServers.Length > 0)
            {
                string[] cscts = Array.ConvertAll<string, string>(configurationServers,
                            configURI =>
                            {
                                // configURI can be of the form '10.10.10.1:9655' and 'dns-name:9655'. We need to
                                // form the URIs based on what type of URI it is. If there's no port configured
                                // construct just the 'https://ip/talsario-ca-service'
                                configURI = configURI.Contains("://") ? configURI : "https://" + configURI;
                                int port = 443;
                                if (SharedUtilities.GetPortFromURI(configURI) > 0)
                                {
                                    port = SharedUtilities.GetPortFromURI(configURI);
                                }
                                string uri = "https://" + SharedUtilities.GetHostNameFromURI(configURI) + ":" + port + "/talsario-ca-service/";
                                return uri;
                            }
                );
                return cscts;
            }
            return null;
        }

        private bool HasValidZenOptions()
        {
            bool headersValid = true;
            string iplist = command.getZENAttributeValue("IPLIST", "IP");


            if (String.IsNullOrEmpty(iplist))
            {
                debugMessage("The system update command CreateCSR does not have an IP list");
                headersValid = false;
            }

            // A CA type that is neither internal nor external is checked only for IPLIST.
            if (CA_TYPE_INTERNAL.Equals(CaType, StringComparison.OrdinalIgnoreCase))
            {

                if (String.IsNullOrEmpty(CertValidity) ||
                    String.IsNullOrEmpty(KeyLength))
                {
                    debugMessage("The system update command CreateCSR does not have valid certificate options");
                    debugMessage("Options, CertValidity:" + CertValidity + " KeyLength:" + KeyLength);
                    headersValid = false;
                }
            }
            else if (CA_TYPE_EXTERNAL.Equals(CaType, StringComparison.OrdinalIgnoreCase))
            {
                // use dname or the dnameWithoutCN option if dname is empty.
                string dnameString = DName;
                if ( String.IsNullOrEmpty( dnameString ) ) {
                    dnameString = DNameWithoutCN;
                }
                // The external CA needs RemintMode set, so a manual (null) remint mode fails this
                // check.
                if (String.IsNullOrEmpty(KeyLength) || String.IsNullOrEmpty(dnameString) ||
                    String.IsNullOrEmpty(RemintMode))
                {
                    debugMessage("The system update command CreateCSR does not have valid certificate options");
                    debugMessage("Options, DNameString:" + dnameString + " KeyLength:" + KeyLength +
                        " RemintMode:" + RemintMode);
                    headersValid = false;
                }
            }
            return headersValid;
        }
        #endregion
        public string GenerateCSR()
        {
            string keyStorePath = null;
            string keyPasswd = null;
            string keyStorePasswd = null;
            string keyAlias = null;
            string commonName = GetCommonName();
            string csrFile = null;
            string csrOU = null;

            // this creates the folder - so even if generation fails, there will be one or two empty folders in /var/adm/novell/zen/work/
            if (!Directory.Exists(FutureCertLocation))
            {
                Directory.CreateDirectory(FutureCertLocation);
            }

            if (IsPrimaryServer)
            {
                //Get Tomcat Certificate Information
                keyPasswd = keyStorePasswd = GetServerKeystorePasswd();
                if (CA_TYPE_EXTERNAL.Equals(CaType, StringComparison.OrdinalIgnoreCase))
                {
                    keyAlias = CertificateConstants.DEFAULT_EXTERNALCA_CERT_ALIAS;
                }
                else
                {
                    keyAlias = CertificateConstants.DEFAULT_TOMCAT_CERT_ALIAS;
                }
                //Generate the Tomcat Certificate
                keyStorePath = Path.Combine(FutureCertLocation, CertificateConstants.TOMCAT_KEYSTORE_NAME + CertificateConstants.TEMP_FILE_EXT);
            }
            else
            {
                //Get Jetty Certificate Location
                try
                {
                    JettyConfigInfo configInfo = new JettyConfigInfo();
                    configInfo.Initialize();
                    FileInfo file = new FileInfo(configInfo.KeyStorePath);
                    // The satellite keystore keeps the current Jetty keystore file name plus the
                    // temporary extension, in the new-certificate folder.
                    keyStorePath = keyStorePath = Path.Combine(FutureCertLocation, file.Name + CertificateConstants.TEMP_FILE_EXT);
                    keyPasswd = configInfo.KeyPass;
                    keyStorePasswd = configInfo.KeyStorePass;
                    keyAlias = configInfo.KeyAlias;
                }
                catch (Exception e)
                {
                    debugMessage("Error getting the JettyConfig Details from jetty.properties. Exception : " + e.ToString());
                    CommandRunner.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_REMINTING_CA, null);
                    return null;
                }
            }
            debugMessage("Keystore file name is :" + keyStorePath);
            //If the certificate type is external and remint SU with auto mode then pass DN as whole to generate new csr.
            if (CA_TYPE_EXTERNAL.Equals(CaType, StringComparison.OrdinalIgnoreCase) && AUTO_CSR.Equals(RemintMode, StringComparison.OrdinalIgnoreCase))
            {
                if (String.IsNullOrEmpty(DName))
                {
                    //Old version YAST certificate
                    csrOU = commonName + ", " + DNameWithoutCN;
                }
                else
                {
                    csrOU = DName;
                }
            }
            else
            {
                // A CN given in the command replaces the one derived from the host name.
                if (!String.IsNullOrEmpty(CommonName))
                {
                    commonName = "cn=" + CommonName;
                }
                //Default case - use my own OU hardcoded values.
                if (IsPrimaryServer) // Zen Server cert
                {
                    csrOU = commonName + CertificateConstants.DEFAULT_SERVER_OU_NAME;
                }
                else //Satellite Server Cert
                {
                    csrOU = commonName + CertificateConstants.DEFAULT_AUTH_CERT_OU_NAME;
                }
            }

            // Set before key generation so that CleanUpFiles and the later save steps can find the
            // keystore even if generation fails.
            _configInfo = new KeyStoreConfigInfo();

            _configInfo.KeyStorePath = keyStorePath;
            _configInfo.KeyStorePass = keyStorePasswd;
            _configInfo.KeyPass = keyPasswd;
            _configInfo.KeyAlias = keyAlias;

            try
            {
                Int32 validity = 0;
                // A non-numeric validity fails the CSR here; the value is in years.
                if (!Int32.TryParse(CertValidity, out validity))
                {
                    debugMessage("Failed to parse the certificate validity period");
                    throw new CertificateConfigureException("Error during parsing of certificate validity");
                }

                validity = validity * 365;

                debugMessage("Creating the server keystore");
                KeyStoreUtil.GenerateKeyPair(keyStorePath, csrOU, keyStorePasswd, keyAlias, keyPasswd,
                                    KeyLength, validity.ToString());
                if (IsPrimaryServer)
                {
                    string keyFileDir = Directory.GetParent(keyStorePath).FullName;
                    debugMessage("Exporting info from keystore");
                    // The private key is exported only on the primary server; it becomes the key
                    // file saved later.
                    KeyStoreUtil.ExportPrivateKey(keyStorePath, keyStorePasswd, keyPasswd, keyAlias,
                                                        Path.Combine(keyFileDir, CertificateConstants.SERVER_TEMP_KEY_FILE));
                }

                debugMessage("Generating a CSR for server certificate");
                // SubjAltNames carries the "san=" list built when the runner was created, so host
                // names are those at construction time.
                csrFile = KeyStoreUtil.GenerateCSR(keyStorePath, keyStorePasswd, keyAlias, keyPasswd, SubjAltNames);
            }
            catch (Exception e)
            {
                debugMessage("Error generating Certificate Signing Request. Exception : " + e.Message);
                CommandRunner.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_REMINTING_CA, null);
                return null;
            }

            return csrFile;
        }

        private string GetServerKeystorePasswd()
        {
            StreamReader sr = null; 
            try
            {
                string passPhraseFile = Path.Combine(CertificateConstants.SERVER_CERT_FILES_LOCATION, CertificateConstants.SERVER_PASSPHRASE);
                if (File.Exists(passPhraseFile))
                {
                    sr = File.OpenText(passPhraseFile);
                    string passPhrase = sr.ReadToEnd();
                    sr.Close(); sr = null;
                    // Trimmed so a trailing newline in the file is not part of the password.
                    return passPhrase.Trim();
                }
                else
                {
                    debugMessage("file does not exist: " + passPhraseFile);
                    throw new CertificateConfigureException("passphrase file does not exist");
                }
            }
            catch (Exception e)
            {
                debugMessage("Error while retreving Keystore password : " + e.ToString());
                // Rethrowing with "throw e" resets the stack trace; the caller sees this frame as
                // the origin.
                throw e;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }
        }

        public bool ImportCSR(string csrFile)
        {
            bool success = false;
            string[] uris = GetCAServerURIs();
            debugMessage("Importing CSR into database ...");

            int retValue = 0;
            // Unlike the other retry loops, each URI is tried three times in a row with no wait
            // before moving to the next URI.
            foreach (String uri in uris)
            {
                int retryCount = 0;
                while (retryCount < 3)
                {
                    retryCount++;
                    try
                    {
                        string token = CertificateUtil.GetAuthToken(uri, HttpProxy);
                        if (!String.IsNullOrEmpty(token))
                        {
                            debugMessage("Obtained token from server");
                        }
                        retValue = CertificateUtil.ImportCSR(csrFile, uri, token, HttpProxy);
                        // A return value of 3 means the import succeeded; anything else is
                        // retried.
                        if (retValue == 3)
                        {
                            break;
                        }
                        debugMessage("Import CSR returned error code: " + retValue);

                    }
                    catch (Exception e)
                    {
                        debugMessage("Unable to Import CSR, Exception: " + e.Message);
                        debugMessage("Stack trace: " + e.StackTrace);
                    }

                }

                if (retValue == 3)
                {
                    success = true;
                    debugMessage("Successfully imported CSR into database ");
                    break;
                }
                debugMessage("Unable to import CSR, number of times tried already: " + retryCount);
            }

            return success;
        }

        public bool UpdateCertificateOpStatus(CertificateOpStatus status)
        {
            bool success = false;
            string[] uris = GetCAServerURIs();
            debugMessage("Updating certificate operation status ...");

            int retValue = 0;

            // Retry 3 times to contact the server for 3 different URIs.
            // The URI list includes the list in the SU command and the UIs in the device memory, which is a superset
            // and in various scenarios like multi-homed-multi-zone, the local list of URIs have been found to be the
            // necessary logic to help determine the right URIs to contact for certificate signing and other operations.
            // 
            // Note: With the URI now being the 'CA URI' alone, there can't be any 'fetch uris' command from server
            // as using the same works the same the second time as well.
            int retryCount = 0;
            while (retryCount < 3)
            {
                retryCount++;
                foreach (String uri in uris)
                {
                    try
                    {
                        retValue = CertificateUtil.UpdateCertificateOpStatus(uri, status, HttpProxy);
                        // 0 means success or no status available; any other code goes on to the
                        // next URI.
                        if (retValue == 0)
                        {
                            // return success or no status available.
                            break;
                        }
                        debugMessage("Updating certificate operation status returned error code: " + retValue);

                    }
                    catch (Exception e)
                    {
                        debugMessage("Unable to Update certificate operation status, Exception: " + e.ToString());
                        debugMessage("sleeping for : " + (retryCount * 10) + " secs before trying again...");
                        Thread.Sleep(retryCount * 10000);
                        continue;
                    }

                }

                if (retValue == 0)
                {
                    success = true;
                    debugMessage("Successfully Updated certificate operation status into database ");
                    break;
                }
                debugMessage("Unable to Update certificate operation status, number of times tried already: " + retryCount);
            }

            return success;
        }

        private String GetCommonName()
        {
            String cn = null;
            String firstDomainAndHostName = null;
            String hostName = Dns.GetHostName();
            IPAddress[] address = Dns.GetHostAddresses(hostName);
            foreach (IPAddress ip in address)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    IPHostEntry found = Dns.GetHostEntry(ip);
                    String domainAndHostName = found.HostName;
                    // The first IPv4 reverse name longer than one character is kept as a fallback.
                    if ((firstDomainAndHostName == null) && (domainAndHostName != null) && (domainAndHostName.Length > 1))
                    {
                        firstDomainAndHostName = domainAndHostName;
                    }
                    // The first name with a dot, i.e. a fully qualified name, wins; a null host
                    // name from the lookup would throw here.
                    if (domainAndHostName.Contains("."))
                    {
                        cn = "cn=" + domainAndHostName;
                        break;
                    }
                }
            }
            if (cn == null)
            {
                // Without a dotted name, the fallback is used; if none was found this gives "cn="
                // with nothing after it.
                cn = "cn=" + firstDomainAndHostName;
            }

            debugMessage("common Name is : " + cn);
            return cn;
        }
     }
}
