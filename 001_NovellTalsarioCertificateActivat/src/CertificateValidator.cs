/*
 * Locates and checks the certificate material for activation: a server certificate and a CA
 * certificate found by name in the remint repository, and a private key held either in a pending
 * keystore or in a key file. Each CheckAndValidate method finds a file with GetCertificateFile,
 * tests it with IsCertificateValid and turns each failure into a CertificateActivatorException
 * with its own code. Validating a CA certificate stores its root in the static CACertificate,
 * which the server-chain check later reads, so the server check sees whatever CA was last
 * validated, or null. Key-pair checks run in a separate Java process whose exit code decides the
 * result.
 */
using Novell.Talsario.CertificateActivator.Utils;
using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate;
using Novell.Talsario.SystemUpdate.Utils;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Novell.Talsario.CertificateActivator
{
    internal class CertificateValidator
    {
        /// <summary>
        /// Shared across all calls in the process; only validate on the CA branch or the property
        /// setter writes it.
        /// </summary>
        private static X509Certificate2 caCertificate;

        public static X509Certificate2 CACertificate
        {
            get
            {
                return caCertificate;
            }
            set
            {
                caCertificate = value;
            }
        }

        /// <summary>
        /// Returns the path of the single matching server certificate file. Exceptions other than
        /// CertificateActivatorException, such as one from the fallback parse in
        /// IsCertificateValid, pass through without the log line in the catch.
        /// </summary>
        public static string CheckAndValidateServerCertificate(string caCommonName)
        {
            string serverCertFile = null;
            try
            {
                serverCertFile = GetCertificateFile(CertificateConstants.REMINT_REPO, true);
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Server Certificate file -" + serverCertFile);
                // GetCertificateFile already throws for duplicate matches, so null here means no
                // matching file was found.
                if (serverCertFile == null)
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Server Certificate is not found at -" + CertificateConstants.REMINT_REPO);

                    throw new CertificateActivatorException(
                            CertificateActivatorException.ERROR_SERVER_CERTIFICATE_FILE_NOT_FOUND,
                            StatusMessage.SERVER_CERTIFICATE_NOT_FOUND.ToString());
                }
                if (!IsCertificateValid(serverCertFile, caCommonName, true))
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Server Certificate is not valid -" + serverCertFile);

                    throw new CertificateActivatorException(
                            CertificateActivatorException.ERROR_PROVIDED_SERVER_CERTIFICATE_IS_NOT_VALID,
                            StatusMessage.SERVER_CERTIFICATE_NOT_VALID.ToString());
                }
            }
            catch (CertificateActivatorException cee)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Exception while validating server certificate -" + cee.Message);
                throw cee;
            }
            return serverCertFile;
        }

        /// <summary>
        /// Mirrors the server check with the CA file name and codes 31 and 32. A call that reaches
        /// validate leaves that chain's last certificate in CACertificate.
        /// </summary>
        public static string CheckAndValidateCACertificate(string caCommonName)
        {
            string caCertFile = null;
            try
            {
                caCertFile = GetCertificateFile(CertificateConstants.REMINT_REPO, false);
                if (caCertFile == null)
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Ca Certificate is not found at -" + CertificateConstants.REMINT_REPO);

                    throw new CertificateActivatorException(
                            CertificateActivatorException.ERROR_CA_CERTIFICATE_FILE_NOT_FOUND,
                            StatusMessage.CA_CERTIFICATE_NOT_FOUND.ToString());
                }
                if (!IsCertificateValid(caCertFile, caCommonName, false))
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Ca Certificate is not valid at -" + CertificateConstants.REMINT_REPO);

                    throw new CertificateActivatorException(
                            CertificateActivatorException.ERROR_PROVIDED_CA_CERTIFICATE_IS_NOT_VALID,
                            StatusMessage.CA_CERTIFICATE_NOT_VALID.ToString());
                }
            }
            catch (CertificateActivatorException cee)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Exception while validating CA certificate -" + cee.Message);
                throw cee;
            }
            return caCertFile;
        }

        /// <summary>
        /// The keystore at futureKeystoreFilePath takes precedence over the key file in the remint
        /// repository; with neither present, the method throws code 33. The Java exit code then
        /// maps as follows: 0 passes, -1 means the key pair check failed (34), 37 means the server
        /// certificate chain could not be read, and any other value becomes 36.
        /// </summary>
        public static string CheckAndValidatePrivateKeyFile(ActivationData data, string futureKeystoreFilePath)
        {
            int result;
            if (File.Exists(futureKeystoreFilePath))
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Validating private key from keystore against server Certificate...");
                result = isCertAndKeyValid(data, futureKeystoreFilePath);
            }
            else if (File.Exists(CertificateConstants.KEY_FILE))
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Validating private key in remint-repo against server Certificate...");
                result = isCertAndKeyValid(data.ServerCertFile, CertificateConstants.KEY_FILE);
            }
            else
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Private key is not found at -" + CertificateConstants.KEY_FILE);

                throw new CertificateActivatorException(
                        CertificateActivatorException.ERROR_PRIVATE_KEY_FILE_NOT_FOUND,
                        StatusMessage.PRIVATEKEY_FILE_NOT_FOUND.ToString());
            }
            if (result == 0)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Key Pair validation returns true...");
                // On success, the result is null when the keystore was checked and the key file
                // path otherwise, so the caller can tell which source passed.
                if (File.Exists(futureKeystoreFilePath))
                {
                    return null;
                }
                return CertificateConstants.KEY_FILE;
            }
            else if (result == -1)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Key Pair validation returns false...");

                throw new CertificateActivatorException(
                        CertificateActivatorException.ERROR_PRIVATE_KEY_INVALID,
                        StatusMessage.KEY_PAIR_VALIDATION_FAILED.ToString());
            }
            else if (result == CertificateActivatorException.ERROR_RETRIEVING_CERTIFICATE)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Error fetching certificate chain from Server Cert...");

                throw new CertificateActivatorException(
                        CertificateActivatorException.ERROR_RETRIEVING_CERTIFICATE,
                        StatusMessage.SERVER_CERTIFICATE_NOT_VALID.ToString());
            }
            else
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Private key thrown exception while validating...");

                throw new CertificateActivatorException(
                        CertificateActivatorException.GENERIC_ERROR_PRIVATE_KEY,
                        StatusMessage.KEY_PAIR_VALIDATION_FAILED.ToString());
            }
        }

        /// <summary>
        /// Scans only the top level of the directory. It compares each file name without its
        /// extension, case-insensitively, with the server or CA base name, and accepts only
        /// extensions that CertUtilities approves. For example, server.pem and Server.crt both
        /// match when their extensions are valid, giving a count of 2 and the multiple-files
        /// exception. One match returns its full path; no match, a null location or a missing
        /// directory returns null.
        /// </summary>
        public static string GetCertificateFile(string certFileLocation, bool isServerCert)
        {
            string certificateFile = null;
            if (certFileLocation != null && Directory.Exists(certFileLocation))
            {
                string[] certFiles = Directory.GetFiles(certFileLocation);
                int numberOfCertFiles = 0;
                foreach (string certFile in certFiles)
                {
                    string fileExtension = Path.GetExtension(certFile);
                    string fileNameWithOutExtension = Path.GetFileNameWithoutExtension(certFile).ToLower();
                    string certFileName = CertificateConstants.CA_CERTIFICATE_FILE_NAME;
                    if (isServerCert)
                    {
                        certFileName = CertificateConstants.SERVER_CERTIFICATE_FILE_NAME;
                    }
                    if (fileNameWithOutExtension.Equals(certFileName, StringComparison.OrdinalIgnoreCase)
                            && CertUtilities.IsValidCertExtension(fileExtension.ToLower()))
                    {
                        numberOfCertFiles++;
                        certificateFile = certFile;
                    }
                }
                // The count is checked only after the loop, so duplicates are reported as an error
                // rather than one of them being returned.
                if (numberOfCertFiles > 1)
                {
                    if (isServerCert)
                    {
                        throw new CertificateActivatorException(
                                CertificateActivatorException.ERROR_MULTIPLE_CERTIFICATE_FILES_FOUND,
                                StatusMessage.MULTIPLE_SERVER_CERTIFICATE_FOUND.ToString());
                    }
                    throw new CertificateActivatorException(
                            CertificateActivatorException.ERROR_MULTIPLE_CERTIFICATE_FILES_FOUND,
                            StatusMessage.MULTIPLE_CA_CERTIFICATE_FOUND.ToString());
                }
            }
            return certificateFile;
        }

        /// <summary>
        /// Returns false without parsing when the file is missing or CertUtilities rejects its
        /// lowercased path.
        /// </summary>
        public static bool IsCertificateValid(string certFilePath, string caCommonName, bool isServerCert)
        {
            bool valid = false;
            X509Certificate2Collection certificateChain = null;
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Validating Certificate -" + certFilePath);
            if (File.Exists(certFilePath) && CertUtilities.IsValidCertExtension(certFilePath.ToLower()))
            {
                // The first pass reads the file as a sequence of BEGIN/END blocks. Any exception
                // here is discarded, leaving valid false.
                try
                {
                    certificateChain = CertUtilities.GetCertificateFromFileHavingMultipleBeginEnd(certFilePath);
                    if (certificateChain.Count != 0)
                    {
                        valid = validate(caCommonName, isServerCert, certificateChain);
                    }
                }
                catch (Exception)
                {
                    // Munch the exception
                }

                // The fallback runs whenever the first pass did not succeed, whether it threw,
                // found no certificates or found a chain that failed validation. Exceptions from
                // this second attempt are not caught here and reach the caller.
                if (!valid)
                {
                    certificateChain = CertUtilities.GetCertificateFromFile(certFilePath);
                    valid = validate(caCommonName, isServerCert, certificateChain);
                }
            }

            return valid;
        }

        /// <summary>
        /// The certificate whose expiry is tested is the first in the chain for a server and the
        /// last for a CA. The issuer check always uses the chain's last element, compared with
        /// caCommonName.
        /// </summary>
        private static bool validate(string caCommonName, bool isServerCert, X509Certificate2Collection certificateChain)
        {
            X509Certificate2 certificate = null;
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Certificate Chain length -" + certificateChain.Count);
            int certIndex;
            if (isServerCert)
            {
                certificate = certificateChain[0];
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Got the Certificate Object with Issuer " + certificate.Issuer);
            }
            else
            {
                certIndex = certificateChain.Count - 1;
                certificate = certificateChain[certIndex];
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Got the Root Certificate Object at position -" + certIndex);
                // The chosen root replaces the shared CACertificate before its own checks run, so
                // it stays stored even if the certificate then fails the issuer or expiry test.
                CACertificate = certificate;
            }

            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Validating Certificate for Same Issuer");
            bool isValid = CertUtilities.IsSameIssuer(certificateChain[certificateChain.Count - 1], caCommonName);

            if (isValid)
            {
                try
                {
                    if (isServerCert)
                    {
                        // Only an exception from this call can change the outcome; the catch below
                        // turns it into false.
                        CertUtilities.HostnameMatchesSubjectCN(certificate);

                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Verifiying Server Cert Chain using machine trust Store...");
                        // Passes the shared CACertificate, which holds the root from the most
                        // recent CA validation, or null if none has run.
                        isValid = CertUtilities.VerifyServerCertificateChain(certificateChain, CACertificate);
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Server Cert Chain Validation returned " + isValid);
                    }

                    if (isValid)
                    {
                        // The expiration string is parsed back with Convert.ToDateTime and
                        // compared with the local current time; a certificate counts as expired
                        // only once now is strictly later. A parse failure throws and is caught
                        // below as invalid.
                        string expDate = certificate.GetExpirationDateString();
                        DateTime expiryDate = Convert.ToDateTime(expDate);
                        //compare with current time to check for expiry
                        if (DateTime.Compare(DateTime.Now, expiryDate) > 0)
                        {
                            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Certificate is expired");
                            isValid = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Certificate is not valid -" + e.ToString());
                    isValid = false;
                }
            }
            return isValid;
        }

        /// <summary>
        /// Only the existence of certFilePath decides the result; caCommonName is not consulted.
        /// </summary>
        public static bool IsCACertificateValid(string certFilePath, string caCommonName)
        {
            bool valid = false;
            if (File.Exists(certFilePath))
            {
                valid = true;
            }
            return valid;
        }

        /// <summary>
        /// Runs the bundled java.exe under PREFIX/share/java/bin with the jar from BINDIR and the
        /// KeyPairValidation main class, passing the certificate and key paths in quotes. It
        /// returns the process exit code unchanged; the captured output is only logged.
        /// </summary>
        public static int isCertAndKeyValid(string serverCertFilePath, string privateKeyFilePath)
        {
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Validating Certificate and Key pair...");
            // Class with "main"
            String classPath = String.Format("-cp \"{0}\" com.novell.talsario.certificate.ca.external.KeyPairValidation \"{1}\" \"{2}\" ",
                                Path.Combine(BuildConfig.BINDIR, "certificate-activator.jar"), serverCertFilePath, privateKeyFilePath);
            string validationOut = null;
            string command = Path.Combine(Path.Combine(Path.Combine(Path.Combine(BuildConfig.PREFIX, "share"), "java"), "bin"), "java.exe");
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Executing java process :" + command + " with args " + classPath);
            int validationResult = SharedUtilities.ExecuteProcess(command, classPath, out validationOut);
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Exit Code :" + validationResult);
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Output :" + validationOut);
            return validationResult;
        }

        /// <summary>
        /// Same launch as the overload above, but with the keystore path, keystore password, key
        /// password and key alias as arguments in place of a key file path.
        /// </summary>
        public static int isCertAndKeyValid(ActivationData data, string futureKeystoreFilePath)
        {
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Validating Certificate and Key pair...");

            // Class with "main"
            String classPath = String.Format("-cp \"{0}\" com.novell.talsario.certificate.ca.external.KeyPairValidation \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\"",
                                Path.Combine(BuildConfig.BINDIR, "certificate-activator.jar"), data.ServerCertFile, futureKeystoreFilePath, data.JettyConfigInfo.KeyStorePass, data.JettyConfigInfo.KeyPass, data.JettyConfigInfo.KeyAlias);
            // A second argument string, with both passwords replaced by ****, is built only for
            // logging; the real arguments in classPath go to the process.
            String loggedArgs = String.Format("-cp \"{0}\" com.novell.talsario.certificate.ca.external.KeyPairValidation \"{1}\" \"{2}\" \"****\" \"****\" \"{3}\"",
                                Path.Combine(BuildConfig.BINDIR, "certificate-activator.jar"), data.ServerCertFile, futureKeystoreFilePath, data.JettyConfigInfo.KeyAlias);

            string validationOut = null;
            string command = Path.Combine(Path.Combine(Path.Combine(Path.Combine(BuildConfig.PREFIX, "share"), "java"), "bin"), "java.exe");
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Executing java process :" + command + " with args " + loggedArgs);
            int validationResult = SharedUtilities.ExecuteProcess(command, classPath, out validationOut);
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Exit Code :" + validationResult);
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Output :" + validationOut);
            return validationResult;
        }
    }
}
