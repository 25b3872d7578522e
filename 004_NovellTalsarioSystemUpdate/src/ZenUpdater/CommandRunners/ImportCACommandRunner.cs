namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
    using Novell.Talsario.SystemUpdate.Utils;

    using System;
    using System.IO;
    using System.Xml.XPath;
    using System.ServiceProcess;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Cryptography.X509Certificates;

    public class ImportCACommandRunner : CommandRunner
    {
        #region Declarations
        protected static string keytoolExe = Path.Combine(Path.Combine(Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.PREFIX, "share"), "java"), "bin"), "keytool.exe");
        protected static string javaExe = Path.Combine(Path.Combine(Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.PREFIX, "share"), "java"), "bin"), "java.exe");

        protected const string ZEUS_TRUST_STORE_PASS = "TRUST_STORE_PASSWORD_PLACEHOLDER";

        protected static string ZEN_CA_CERT_STORE_NAME = "zenCaCertStore";

        protected static string ZEUS_CA_TRUST_STORE = "zeustruststore";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="command">UpdateCommand object</param>
        /// <param name="logDir">The log directory for this thread</param>
        public ImportCACommandRunner(Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses.UpdateCommand command, string logDir)
            : base(command, logDir) { }

        public override bool runCommand()
        {
            bool ret = true;
            string cacert = null;
            X509Certificate2 x509 = null;

            // The certificate is PEM or base64 text carried in the CERT_INFO CACert attribute.
            cacert = command.getZENAttributeValue("CERT_INFO", "CACert");

            if (String.IsNullOrEmpty(cacert))
            {
                debugMessage("No Certificate found as part of option in ImportCA command.");
                return false;
            }

            try
            {
                x509 = GetX509Certificate2Object(cacert);
            }
            catch (Exception ex)
            {
                debugMessage("Exception while creating X509Certificate Object from command options " + ex.Message);
                return false;
            }

            string persist = command.getZENAttributeValue("CERT_INFO", "PersistCACert");

            // Boolean.Parse throws on any value other than true or false, and this call is outside
            // any try. A missing attribute takes the keystore path.
            if (persist != null && Boolean.Parse(persist))
            {
                // persist the CA certificate in .Net format(i.e *.cert) to remint repo. Novell.Talsario.Resolver.BuildConfig.PREFIX
                string certpath = null;
                try
                {
                    certpath = Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.PREFIX, "remint-repo"), "ca.cert");
                    CertificateUtil.WriteCertToFile(x509, certpath);
                }
                catch (Exception e)
                {
                    debugMessage("Exception while serializing the certificate  to the path " + certpath + " Exception -" + e.Message);
                }
            }
            else{
                // store CA certificate as part of java keystore if persist false.
                string truststore = command.getZENAttributeValue("CERT_INFO", "TrustStore");

                // Only self-signed certificates, where the subject equals the issuer, are put into
                // a truststore. Persisting to the repository path skips this check.
                String subjectName = x509.SubjectName.Name;
                String issuerName = x509.IssuerName.Name;
                //If subjectname and issuer name are same means it is self sign certificate.
                if (!subjectName.Equals(issuerName))
                {
                    debugMessage("The provided certificate is not a self signed CA..");
                    return(false);
                }

                try
                {
                    // truststore is matched by substring. A null value throws, is caught below,
                    // and makes the command fail.
                    if (truststore.Contains(ZEN_CA_CERT_STORE_NAME))
                    {
                        string keystore = Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.CONF_DIR, "security"), ZEN_CA_CERT_STORE_NAME);
                        string storePass = GetStorePassFromZENCaCertPassphraseFile();
                        string keyPass = storePass;
                        // The alias includes the serial number, so a different CA gets its own
                        // entry. Re-importing the same CA hits the "already exists" error, which
                        // is tolerated.
                        string keyAlias = "zenca_" + x509.SerialNumber;

                        string tmpfile = Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.CONF_DIR, "security"), "tempca.cert");
                        // The temporary file is written before the import and then moved into the
                        // GUID folder below, so it stays after the import.
                        CertificateUtil.WriteCertToFile(x509, tmpfile);
                        AddCertToZENcaCertStore(tmpfile, keystore, keyAlias, keyPass, storePass);

                        // lets keep the CA certificate (either in .NET Certificate X509 CER format or der format ( with .cert file extention) under guid folder so that it wouldn't be deleted during reboot process.
                        // i.e CONF_DIR/security/{guid}/ca.cert , CONF_DIR/security/{guid}/ca.der for windows and rest of linux ZIS flow caller would retain the files.

                        string guidDir = Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.CONF_DIR, "security"), CommandRunner.Guid);
                        if (!Directory.Exists(guidDir))
                        {
                            Directory.CreateDirectory(guidDir);
                        }

                        string certDerPath = Path.Combine(guidDir, Novell.Talsario.SystemUpdate.Utils.CertificateConstants.CA_CERT_DER + Novell.Talsario.SystemUpdate.Utils.CertificateConstants.TEMP_FILE_EXT);
                        CertificateUtil.WriteCertToFileInDEREncodedForm(x509, certDerPath);

                        string certPath = Path.Combine(guidDir, Novell.Talsario.SystemUpdate.Utils.CertificateConstants.CA_CERT + Novell.Talsario.SystemUpdate.Utils.CertificateConstants.TEMP_FILE_EXT);
                        // File.Move fails if the target exists, so an older copy is deleted first.
                        if (File.Exists(certPath))
                        {
                            File.Delete(certPath);
                        }
                        File.Move(tmpfile, certPath);

                    }
                    else
                    {
                        if (truststore.Contains(ZEUS_CA_TRUST_STORE))
                        {
                            string ZeUSSecurityDir = Path.Combine(Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.PREFIX, "ZeUS"), "conf"), "security");
                            string zeusKeystore = Path.Combine(ZeUSSecurityDir, ZEUS_CA_TRUST_STORE);
                            string zeusKeyAlias = "zeus" + SharedUtilities.getCN(x509.SubjectName.Name) + "__" + SharedUtilities.getCN(x509.IssuerName.Name) + "__" + x509.SerialNumber;

                            //If the truststore itself doesn't exist, that means ZeUS isn't installed, we simply move on
                            if (!File.Exists(zeusKeystore))
                            {
                                debugMessage("Keystore does n't exists in the path " + zeusKeystore + " ,returning true");
                                // A missing ZeUS truststore is not an error, so the command
                                // succeeds without importing.
                                return true;
                            }
                            string zeusTmp = Path.Combine(ZeUSSecurityDir, "tempca.cert");
                            try
                            {
                                // Import the CA to the ZeUS trust store as well
                                CertificateUtil.WriteCertToFile(x509, zeusTmp);
                                AddCertToZENcaCertStore(zeusTmp, zeusKeystore, zeusKeyAlias, ZEUS_TRUST_STORE_PASS, ZEUS_TRUST_STORE_PASS);
                            }
                            catch (Exception e)
                            {
                                debugMessage("Exception while adding the certificate  to the zeus trust store " + e.Message);
                                //Don't sweat ZeUS trust store errors in the remint process
                            }
                            finally
                            {
                                // The temporary certificate is deleted whether or not the import
                                // succeeded. ZeUS import errors are only logged.
                                File.Delete(zeusTmp);
                            }
                        }
                        else
                        {
                            // Any truststore value that names neither keystore goes to the Windows
                            // machine store.
                            CertificateUtil.AddCertToMachineStore(x509);
                        }
                    }
                 }
                catch (Exception e)
                {
                    debugMessage("Exception while adding the certificate " + e.Message);
                    return(false);
                }
            }

            return ret;
        }


        /// <summary>
        /// To Convert the base64 encoded string value in to X509Certificate2 Object
        /// </summary>
        /// <param name="cacert"> Base64 encoded string</param>
        // <returns>X509Certificate2 </returns>
        private static X509Certificate2 GetX509Certificate2Object(string cacert)
        {
            //To strip off the certificate starting and ending tags
            cacert = cacert.Replace("-----BEGIN CERTIFICATE-----", "");
            cacert = cacert.Replace("-----END CERTIFICATE-----", "");

                //Newline "&#10;" or "&#13;"
            cacert = cacert.Replace("&#10;", "");
            cacert = cacert.Replace("&#13;", "");

            // After the PEM markers, escaped entities and line breaks are removed, only the base64
            // body remains to decode.
            cacert = cacert.Replace("\n", "");
            cacert = cacert.Replace("\r", "");

            X509Certificate2 x509 = CertificateUtil.Base64EncodedStringToCert(cacert);

            return x509;
        }

        /// <summary>
        /// Get the keystore passphrase from zencaCertPassphrase.txt file
        /// @Note - this file needs deployment next release onwards(SLM 11.2) and would be available # CONF_DIR/security dir.
        /// </summary>
        ///<returns>the keystore password string</returns>
        private string GetStorePassFromZENCaCertPassphraseFile()
        {
            string keystorePass = null;
            string passFile = Path.Combine(Path.Combine(Novell.Talsario.Resolver.BuildConfig.CONF_DIR, "security"), "zenCacertPassphrase.txt");
            StreamReader passFileReader = new StreamReader(passFile);
            string line = null;
            // The last non-empty line wins, and all spaces are removed from it, so a passphrase
            // cannot contain spaces. The reader is never closed.
            while ((line = passFileReader.ReadLine()) != null)
            {
                if (!String.IsNullOrEmpty(line))
                {
                    line = line.Replace(" ", ""); //strip off whitespaces
                    keystorePass = line;
                }
            }

            return keystorePass;

        }

        /// <summary>
        /// Adds certificates to the ZEN CA cert store
        /// </summary>
        private void AddCertToZENcaCertStore(string certFile, string keystore, string keyAlias, string keyPass, string keystorePass)
        {
            try
            {
                KeyStoreUtil.ImportCertificate(certFile, keystore, keystorePass, keyAlias, keyPass);
            }
            catch (CertificateConfigureException cce)
            {
                // Only the keytool "alias already exists" error is ignored, which makes repeat
                // imports of the same alias succeed. It is matched by exact message text, so any
                // change in keytool wording turns it into a failure.
                if (!cce.Message.Contains("keytool error: java.lang.Exception: Certificate not imported, alias <" + keyAlias + "> already exists"))
                {
                    throw cce;
                }
                debugMessage(cce.Message);
            }
        }
        # endregion
    }
}
