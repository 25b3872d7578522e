/*
 * Turns an externally signed certificate into the satellite's keystores and registers that
 * certificate with a zone. GenerateSecurityFiles runs three steps in a fixed order. First a Java
 * process builds the server keystore from the settings. Then the server certificate is sent to the
 * CA service of each server URI until one import succeeds. Finally the signing certificate is
 * exported from that keystore and imported into a newly created client keystore under a folder for
 * the current update. A nonzero exit code from the Java process throws before any web call is
 * made, and certificate files may be single certificates, binary PKCS#7 or PEM.
 */
using Novell.Talsario.CAService;
using Novell.Talsario.CertificateActivator.Utils;
using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate;
using Novell.Talsario.SystemUpdate.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Novell.Talsario.CertificateActivator
{
    class ExternalSatelliteCertActivationHelper
    {
        public ExternalSatelliteCertActivationHelper()
        {
        }
        /// <summary>
        /// Registration runs before saving, and both the keystore failure and a failed registration
        /// throw, so the export in SaveSatelliteCertFiles only runs once the keystore exists and
        /// the zone accepted the certificate.
        /// </summary>
        public void GenerateSecurityFiles(ExternalKeyPairSettings keyPairSettings)
        {
            int ret = createServerKeyStore(keyPairSettings);

            // An exit code of 0 from the Java process is the only result treated as success.
            if (ret == 0)
            {
                RegisterExternallySignedCert(keyPairSettings.ServerCertFile);
            }
            else if (ret != 0)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Generating server keystore was not successful.");
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_CREATING_SERVER_KEYSTORE,
                   "Error while creating the server keystore.");
            }

            // Reached only when both earlier steps succeeded, since each of their failure paths
            // throws.
            SaveSatelliteCertFiles(keyPairSettings);
        }

        /// <summary>
        /// Exports the certificate stored under KeyAlias from the server keystore to a temp file.
        /// It then imports that file into the client keystore using the default Jetty password,
        /// alias and key password rather than the caller's values.
        /// </summary>
        private void SaveSatelliteCertFiles(ExternalKeyPairSettings keyPairSettings)
        {
            // export the signing certificate
            string executingPath = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid);
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Exporting casa signing certificate");
            // The folder is CONF_DIR/security/<ArgumentParser.UpdateGuid>, and both output files
            // carry the temp extension.
            string signingCert = Path.Combine(executingPath, CertificateConstants.SIGNING_CERT_NAME + CertificateConstants.TEMP_FILE_EXT);
            KeyStoreUtil.ExportCertificate(signingCert, keyPairSettings.KeyStorePath, keyPairSettings.KeyStorePass, keyPairSettings.KeyAlias, keyPairSettings.KeyPass);

            // import the signing cert to client store
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Importing signing certificate into client store");
            string clientStorePath = Path.Combine(executingPath, CertificateConstants.CLIENT_KEYSTORE_NAME + CertificateConstants.TEMP_FILE_EXT);
            // Any existing client store is deleted first, so the import does not run against a
            // store left by an earlier run.
            if (System.IO.File.Exists(clientStorePath))
            {
                System.IO.File.Delete(clientStorePath);
            }
            
            KeyStoreUtil.ImportCertificate(signingCert, clientStorePath, CertificateConstants.DEFAULT_JETTY_KEYSTORE_PASS, CertificateConstants.DEFAULT_JETTY_CERT_ALIAS, CertificateConstants.DEFAULT_JETTY_KEY_PASS);

        }

       

        /// <summary>
        /// Starts the bundled certificate-activator.jar with the Java runtime under
        /// PREFIX/share/java/bin. It returns the process exit code unchanged, and
        /// GenerateSecurityFiles treats 0 as success.
        /// </summary>
        public int createServerKeyStore(ExternalKeyPairSettings keyPairSettings)
        {
            // The flag reaches the Java tool as the literal text true or false.
            string newKS = "true";
            if(keyPairSettings.CreateNewKeyStore==false)
            {
                newKS = "false";
            }
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Generating server keystore");

            // Each placeholder sits inside double quotes, which is why every value except newKS is
            // passed through EscapeArgument first.
            string argsFormat = @"-cp ""{0}"" com.novell.talsario.certificate.activator.ExternalSatelliteCertActivationHelper -newks ""{1}"" -c ""{2}"" -ca ""{3}"" -pk ""{4}"" -ks ""{5}""  -ksp ""{6}""  -kp ""{7}""  -ka ""{8}""";
            string args = string.Format(argsFormat,
                                        EscapeArgument(Path.Combine(BuildConfig.BINDIR, "certificate-activator.jar")),
                                        newKS,
                                        EscapeArgument(keyPairSettings.ServerCertFile), EscapeArgument(keyPairSettings.CACertFile),
                                        EscapeArgument(keyPairSettings.PrivateKeyFile),
                                        EscapeArgument(keyPairSettings.KeyStorePath), EscapeArgument(keyPairSettings.KeyStorePass),
                                        EscapeArgument(keyPairSettings.KeyPass), EscapeArgument(keyPairSettings.KeyAlias));
            // Builds the same command with the keystore and key passwords replaced by asterisks;
            // only this copy is logged, while args is the one executed.
            string logArgs = string.Format(argsFormat,
                                        EscapeArgument(Path.Combine(BuildConfig.BINDIR, "certificate-activator.jar")),
                                        newKS,
                                        EscapeArgument(keyPairSettings.ServerCertFile), EscapeArgument(keyPairSettings.CACertFile),
                                        EscapeArgument(keyPairSettings.PrivateKeyFile),
                                        EscapeArgument(keyPairSettings.KeyStorePath), "********",
                                        "********", EscapeArgument(keyPairSettings.KeyAlias));
            string line = null;

            string javaexe = Path.Combine(Path.Combine(Path.Combine(Path.Combine(BuildConfig.PREFIX, "share"), "java"), "bin"), "java.exe");
            
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
               "Executing java process :" + javaexe + " with args " + logArgs);

            // The process output comes back in line, and it is logged together with the exit code.
            int exitCode = SharedUtilities.ExecuteProcess(javaexe, args, out line);

            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
               "Exit Code :" + exitCode);
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                   "Output :" + line);

            return exitCode;
        }

        /// <summary>
        /// Escapes a value for use inside a double-quoted Windows command-line argument.
        /// Backslashes are counted rather than copied, and they are doubled only when a quote or
        /// the end of the value follows. Example: a\"b becomes a\\\"b, and C:\dir\ becomes
        /// C:\dir\\.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            // Null or empty values are returned as they are, and string.Format renders both as an
            // empty quoted argument.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            StringBuilder escaped = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // For n buffered backslashes followed by a quote, 2n+1 are written: n pairs
                    // keep the original backslashes literal and one more escapes the quote. With
                    // n=1 this gives three backslashes.
                    escaped.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes that are not followed by a quote are written back unchanged.
                    escaped.Append('\\', backslashes);
                }
                escaped.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote that
            // argsFormat adds after the value.
            escaped.Append('\\', backslashes * 2);
            return escaped.ToString();
        }

        /// <summary>
        /// Tries the server URIs in order, taking an auth token from each zone's CA service and
        /// importing the certificate. It stops at the first response code of 2 and throws if no
        /// URIs are set or none succeeds.
        /// </summary>
        public void RegisterExternallySignedCert(string certFile)
        {
            // Set a custom server certificate validation callback
            RemoteCertificateValidationCallback servercertCallback = ServicePointManager.ServerCertificateValidationCallback;
            // This replaces the callback process-wide, so it also applies to the HTTPS calls to
            // the CA services below.
            ServicePointManager.ServerCertificateValidationCallback = CertManager.ValidateServerCertificate;

            if (null == ArgumentParser.ServerURI || ArgumentParser.ServerURI.Count == 0)
            {
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_UPDATING_CERTIFICATE_IN_DB,
                                                 "No server URIs available!");
            }
            bool success = false;
            foreach (string zoneuri in ArgumentParser.ServerURI)
            {
                try
                {
                    string caURI = ServiceUtil.GetCAServiceURI(zoneuri);
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                        "Getting the Authentication Token from URI: " + caURI);
                    string authTokenString = CertificateUtil.GetAuthToken(caURI, ArgumentParser.HttpProxy);
                    // With no token, the URI is logged and skipped.
                    if (string.IsNullOrEmpty(authTokenString))
                    {
                        CertificateActivatorLogger.DebugAlways(CertificateActivator.COMPONENT_NAME,
                            "Failed to get the authToken from webservice: " + zoneuri);
                        continue;
                    }
                    else
                    {
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                        "Calling ImportCertificate on URI: " + caURI);
                        // The certificate file is read again for each URI attempted, so a file
                        // that cannot be parsed fails every URI through the catch below.
                        int responseCode = CertificateUtil.ImportCertificate(caURI, getCertificateFromFile(certFile),
                                            authTokenString, ArgumentParser.HttpProxy);
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                            "Result of ImportCertificate on URI: " + caURI + " is : " + responseCode);
                        // Only response code 2 counts as success; any other code leaves success
                        // false and the loop moves to the next URI.
                        if (responseCode == 2)
                        {
                            success = true;
                        }
                    }

                }
                catch (Exception e)
                {
                    // Any exception for one URI is logged, whether from the web calls or from
                    // reading the certificate, and the next URI is tried.
                    CertificateActivatorLogger.DebugAlways(CertificateActivator.COMPONENT_NAME,
                        "Web service call ActivateCertificate failed for uri: " + zoneuri + ". Exception: " +
                       e.Message);
                    success = false;
                }

                if (success)
                {
                    break;
                }
            }
            // Success is false here when every URI lacked a token, threw, or returned a code other
            // than 2.
            if (!success)
            {
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_UPDATING_CERTIFICATE_IN_DB,
                                                  "Failed to update the certificate through web service call");
            }
        }

        /// <summary>
        /// Returns the raw DER bytes of one certificate. It first reads the file as a single
        /// certificate. If that fails, it decodes the file as binary PKCS#7, and if that also
        /// fails, as PEM text passed to CreateCertificateChainFromPem. For PKCS#7 input it takes
        /// the first certificate in the message's collection.
        /// </summary>
        public Certificates getCertificateFromFile(string certFile)
        {            
            Certificates certificates = new Certificates();
            X509Certificate cert = null;

            try
            {
                //If certificate file is in .pem format create X509Certificate.
                certificates.CertificateData = X509Certificate.CreateFromCertFile(certFile).GetRawCertData();
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                //Try to create signedCms message to read certificates.
                try
                {
                    System.Security.Cryptography.Pkcs.SignedCms pkcs7Message = new System.Security.Cryptography.Pkcs.SignedCms();
                    
                    try
                    {
                        // Binary PKCS#7 is tried first; a CryptographicException here sends the
                        // file to the PEM path, which fills the same pkcs7Message.
                        pkcs7Message.Decode(System.IO.File.ReadAllBytes(certFile));
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        //Create certificates chain from .pem file.  
                        CreateCertificateChainFromPem(certFile, pkcs7Message);
                    }

                    X509Certificate2Collection certCollection = pkcs7Message.Certificates;

                    // A message that decodes but holds no certificates is reported as
                    // CertificateConfigureException.
                    if (certCollection != null && certCollection.Count > 0)
                    {
                        //Get the parent certificate.
                        cert = certCollection[0];
                        certificates.CertificateData = cert.GetRawCertData();
                    }
                    else
                    {
                        throw new CertificateConfigureException("Unable to register external certificate with zonePKCS7 message does not contain certificates");
                    }
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    // Only CryptographicException is wrapped here; other errors from the PEM path,
                    // such as a base64 FormatException or file errors, propagate unchanged.
                    throw new CertificateConfigureException("Unable to register external certificate with zone, Exception :" + e.Message);
                }
            }
            return certificates;
        }

        /// <summary>
        /// Reads the whole file, removes every BEGIN and END CERTIFICATE marker, base64-decodes the
        /// rest and decodes those bytes into the SignedCms passed in. The caller's pkcs7Message is
        /// therefore filled in place, and the decoded bytes must themselves form a PKCS#7
        /// structure.
        /// </summary>
        public static void CreateCertificateChainFromPem(string certPath, System.Security.Cryptography.Pkcs.SignedCms pkcs7Message)
        {
            StringBuilder pemString = new StringBuilder();
            using (System.IO.StreamReader reader = new System.IO.StreamReader(certPath))
            {
                pemString.Append(reader.ReadToEnd());
            }
            try
            {
                //Removing the first two headers and trailing lines.

                pemString.Replace("-----BEGIN CERTIFICATE-----", "");
                pemString.Replace("-----END CERTIFICATE-----", "");

                // Drops the line breaks left by the removed BEGIN marker. If nothing is left after
                // the markers are stripped, pemString[0] throws, and the catch below rethrows that
                // exception.
                while ('\r' == pemString[0] || '\n' == pemString[0])
                {
                    //Removing starting extra new lines.
                    pemString.Remove(0, 1);
                }

                byte[] derCertBytes = Convert.FromBase64String(pemString.ToString());

                pkcs7Message.Decode(derCertBytes);
            }
            catch (Exception ex)
            {
                //For some reason the pem file cannot be parsed, throw it.
                throw ex;
            }
        }
    }
}
