/*
 * Decides whether the server certificate of an HTTPS connection is accepted.
 * GetCertValidationCallback hands ValidateServerCertificate to ServicePointManager, and that
 * method reads two registry settings on each call. For an expired chain it may compare the root
 * against a single exception certificate loaded by AddAcceptableCACertificate. On a host name
 * mismatch it matches the certificate CN against the host, then falls back to alternative names
 * read from a file in the update directory. The exception certificate is static and lasts for the
 * process.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;

namespace Novell.Talsario.SystemUpdate.StandaloneUpdater
{
    class SUCertManager
    {
        /// <summary>
        /// Each line of this file in the update directory has the form CN=name1,name2 and maps a
        /// certificate common name to host names accepted for it.
        /// </summary>
        private const string ALT_HOSTNAME_FILE = "alt_hostnames.txt";

        /// <summary>
        /// acceptedCertificate is set by Agent Installer server when it is trying to install the agent
        /// from SLP response. Only for this case, we are setting up this certificate as a 'Exception'
        /// certificate.
        /// </summary>
        static X509Certificate2 acceptedCertificate;
        public static X509Certificate2 AcceptedCertificate
        {
            get { return SUCertManager.acceptedCertificate; }
            set { SUCertManager.acceptedCertificate = value; }
        }

        /// <summary>
        /// Gets the cert validation callback which will be invoked during HTTPS connection. 
        /// </summary>
        /// <returns></returns>
        public static RemoteCertificateValidationCallback GetCertValidationCallback()
        {
            // SUServiceManager installs this as the process-wide ServicePointManager callback
            // before it contacts servers.
            return new RemoteCertificateValidationCallback(ValidateServerCertificate);
        }

        /// <summary>
        /// Validates the server certificate. Validation is skipped unless the "require-verified-certs" config var is set.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        public static bool ValidateServerCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Starts as valid. Each check below can only set it to false, so a single failed check
            // decides the result.
            bool validCert = true;
            // Read on every callback, so a registry change applies to the next connection.
            bool certificateValidationRequired = CertValidationRequired();

            if (!certificateValidationRequired)
            {
                Logger.GeneralDebugMessage("Certificate validation is disabled.");
                validCert = true;
            }
            else
            {
                // Each SslPolicyErrors bit is tested on its own because several can be set
                // together.
                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) ==
                   SslPolicyErrors.RemoteCertificateNotAvailable)
                {
                    Logger.GeneralDebugMessage("No TLS certificate was presented by the server.");
                    validCert = false;
                }

                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) ==
                   SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    /*
                     * For cases where the server certificate is expired, 
                     * Getting the chain to know the root certificate is important.
                     * Since even when the cert is expired, we do get the CA certificate
                     * to verify with the exception certificate. 
                     */
                    bool isExpiredCert = false;

                    X509ChainStatus[] status = chain.ChainStatus;

                    if (status.Length > 0)
                    {
                        foreach (X509ChainStatus chainEntry in status)
                        {
                            Logger.GeneralDebugMessage(String.Format("Error in TLS certificate chain. Message {0}", chainEntry.StatusInformation));
                            // Every entry is logged, and any NotTimeValid entry marks the chain as
                            // expired.
                            if (chainEntry.Status == X509ChainStatusFlags.NotTimeValid)
                            {
                                isExpiredCert = true;
                            }
                        }
                       
                       if (isExpiredCert)
                       {                           
                            // The exception certificate is consulted only when expiry is the
                            // single chain problem. A status of [NotTimeValid] checks the root;
                            // [NotTimeValid, UntrustedRoot] is rejected.
                            if (status.Length == 1)
                            {
                                //i.e. the error reported is due to the certificates which are in the chain due to Expiration
                                X509Certificate2 CACert = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;

                                // Below log just logs the failure cert details.
                                Logger.GeneralDebugMessage(String.Format("CA Cert Details, subject {0}, Issuer {1} ", CACert.Subject, CACert.Issuer));

                                // The last chain element is taken as the root. It passes only if
                                // its serial number equals the accepted certificate's, and &&
                                // keeps a false already set by the not-available check.
                                validCert = validCert && IsAcceptedCertificate(CACert);
                            }
                            else
                            {
                                validCert = false;
                            }
                        }// chainstatus for the specific Error code.
                        else
                        {
                            // Chain errors other than expiry are rejected outright.
                            validCert = false;
                        }
                    }
                    else
                    {
                        // A chain error reported with an empty ChainStatus gives nothing to check
                        // against the exception certificate, so the certificate is rejected.
                        validCert = false;
                    }
                }// Expired Dates errors...

                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) ==
                            SslPolicyErrors.RemoteCertificateNameMismatch)
                {
                    // The host comes from the request, so the name check runs only when the sender
                    // is an HttpWebRequest. For any other sender the type is logged and validCert
                    // is left unchanged.
                    HttpWebRequest webRequest = sender as HttpWebRequest;
                    if (webRequest != null)
                    {
                        // When this setting is true, the host check is skipped and validCert keeps
                        // the value set by the earlier checks.
                        if (IgnoreHostNameMismatch())
                        {
                            Logger.GeneralDebugMessage("Host name verification is disabled.");
                        }
                        else if (!IsKnownCertForHost(certificate, webRequest.RequestUri.Host))
                        {
                            Logger.GeneralDebugMessage(
                                String.Format(
                                    "The certificate presented by the server does not match the known certificate for host {0}. ",
                                    webRequest.RequestUri.Host));
                            validCert = false;
                        }


                    }
                    else
                    {
                        Logger.GeneralDebugMessage(String.Format("Unexpected sender type in ValidateServerCertificate method: {0}", sender.GetType().ToString()));
                    }
                }
            }

            return validCert;
        }

        /// <summary>
        /// Compares serial numbers only, ignoring case. With no accepted certificate set, or a null
        /// root, the result is false.
        /// </summary>
        private static bool IsAcceptedCertificate( X509Certificate2 CACert)
        {
            bool validCert=false;
            
            Logger.GeneralDebugMessage(String.Format("AcceptedCertificate - {0}", AcceptedCertificate));          
            if ((AcceptedCertificate != null) && (CACert != null))
            {
                Logger.GeneralDebugMessage(String.Format("Checking if certificate {0} maps to exception certificate {1}",CACert.SerialNumber,AcceptedCertificate.SerialNumber)); 
                if (CACert.SerialNumber.Equals(AcceptedCertificate.SerialNumber,StringComparison.OrdinalIgnoreCase))
                {
                    validCert = true;
                }
            }

            return validCert;
        }

        /// <summary>
        /// Defaults to true, so a missing setting keeps validation on. A value that bool.Parse
        /// rejects, such as "yes", throws; the exception is logged and validation also stays on.
        /// </summary>
        private static bool CertValidationRequired()
        {
            bool certValidationRequired = true;
            try
            {
                string certValidationRequiredVariable = Utility.GetConfigValueFromRegistry("require-verified-certs");
                if (certValidationRequiredVariable != null)
                {
                    certValidationRequired = bool.Parse(certValidationRequiredVariable);
                }
            }
            catch (Exception ex)
            {
                Logger.GeneralDebugMessage(String.Format("Got exception in getting config value for require-verified-certs. Exception is {0}", ex));
            }

            return certValidationRequired;
        }

        /// <summary>
        /// Lowercases the host and tries HostNameValidator against the certificate CN. If that
        /// fails, it checks the alternative names listed for that CN. A certificate without a CN
        /// never matches.
        /// </summary>
        public static bool IsKnownCertForHost(X509Certificate serverCert, string hostAddress)
        {
            hostAddress = hostAddress.ToLower();
            string certSubjectCN = GetCertSubjectCN(serverCert);
            Logger.GeneralDebugMessage(String.Format("Checking if host address {0} maps to cert subject {1}", hostAddress, certSubjectCN));
            if (String.IsNullOrEmpty(certSubjectCN))
            {
                return false;
            }
            if(HostNameValidator.Matches(hostAddress, certSubjectCN))
            {
                return true;
            }

            bool match = false;
            List<string> altHostNames = GetAltHostNames(certSubjectCN);
            Logger.GeneralDebugMessage(String.Format("Checking if host address {0} maps to cert subject {1}, alt host names are {2}", hostAddress, certSubjectCN, altHostNames == null ? null : String.Join(",", altHostNames.ToArray())));
            // Contains is ordinal and case-sensitive, so names in the file must be lower case to
            // match the lowercased host.
            if (altHostNames != null && altHostNames.Contains(hostAddress))
            {
                match = true;
                Logger.GeneralDebugMessage(String.Format("Host address {0} maps to cert subject {1}", hostAddress, certSubjectCN));
            }
            else
            {
                Logger.GeneralDebugMessage(String.Format("No alternative names found for server CN {0}, to check cert for host {1}", certSubjectCN, hostAddress));
            }
            return match;
        }


        /// <summary>
        /// Returns a copy of the list for the CN, or null when the file has no entry for it. The CN
        /// must match the file's key exactly, including case.
        /// </summary>
        private static List<string> GetAltHostNames(string certSubjectCN)
        {
            List<string> altHostNames= null;
            Dictionary<string, List<string>> altHostNameDict = GetAltHostNamesFromFile();
            if (altHostNameDict != null && altHostNameDict.Count > 0)
            {
                List<string> altHosts = null;
                if (altHostNameDict.TryGetValue(certSubjectCN, out altHosts))
                {
                    altHostNames = new List<string>(altHosts);
                }
            }

            return altHostNames;
        }

        /// <summary>
        /// The file is read again on every call, so edits apply to the next check. A missing file
        /// yields an empty dictionary.
        /// </summary>
        private static Dictionary<string,List<string>> GetAltHostNamesFromFile()
        {
            string altHostNameFile = Path.Combine(StandaloneUpdater.GetUpdateDir(), ALT_HOSTNAME_FILE);
            Dictionary<string, List<string>> altHostNames = new Dictionary<string, List<string>>();

            if (File.Exists(altHostNameFile))
            {
                Logger.GeneralDebugMessage(String.Format("Reading alternate hostnames from file {0}", altHostNameFile));
                string[] lines = File.ReadAllLines(altHostNameFile);
                foreach (string line in lines)
                {
                    // A line with no '=' or with more than one is logged and skipped. A line such
                    // as "srv1=alpha,beta" maps "srv1" to two host names.
                    string[] parts = line.Split('=');
                    if (parts.Length == 2)
                    {
                        string key = parts[0];
                        string[] value = parts[1].Split(',');
                        // Keys and names are not trimmed. Dictionary.Add throws ArgumentException
                        // when the same CN appears on two lines, and nothing here catches it.
                        altHostNames.Add(key, new List<string>(value));
                    }
                    else
                    {
                        Logger.GeneralDebugMessage(String.Format("alt hostname file at path {0} contains a wrong entry {1}", altHostNameFile, line));
                    }
                }
            }
            else
            {
                Logger.GeneralDebugMessage(String.Format("Couldn't find althostnames file at path {0}", altHostNameFile));
            }
            return altHostNames;
        }

        /// <summary>
        /// Splits the subject name on commas and then on '=', and takes the first non-empty CN
        /// value. For example, "CN=server1, O=Unit" yields "server1". A null certificate returns
        /// null.
        /// </summary>
        public static string GetCertSubjectCN(X509Certificate cert)
        {
            if (cert == null)
            {
                return null;
            }
            X509Certificate2 cert2 = new X509Certificate2(cert);

            string commonName = null;
            string[] certFields = cert2.SubjectName.Name.Split(",".ToCharArray());
            foreach (string field in certFields)
            {
                string[] keyValuePair = field.Split("=".ToCharArray());
                // A field whose value contains another '=' splits into more than two parts and is
                // ignored.
                if (keyValuePair.Length == 2)
                {
                    string key = keyValuePair[0].Trim();
                    if (key.Equals("CN", StringComparison.OrdinalIgnoreCase))
                    {
                        commonName = keyValuePair[1].Trim();
                        // An empty CN does not end the search, so a later non-empty CN field can
                        // still be found.
                        if (commonName != string.Empty)
                            break;
                    }
                }
            }
            if (String.IsNullOrEmpty(commonName))
            {
                Logger.GeneralDebugMessage(String.Format("CN not found from certificate subject {0}", cert2.SubjectName.Name));
            }
            return commonName;
        }

        /// <summary>
        /// Defaults to false, so host names are checked unless the setting parses as true. A parse
        /// failure is logged and keeps the default.
        /// </summary>
        private static bool IgnoreHostNameMismatch()
        {
            bool ignoreHostNameMismatch = false;
            try
            {
                string ignoreHostNameMismatchVal = Utility.GetConfigValueFromRegistry("ignore-hostname-mismatch");
                if (ignoreHostNameMismatchVal != null)
                {
                    ignoreHostNameMismatch = bool.Parse(ignoreHostNameMismatchVal);
                }
            }
            catch (Exception ex)
            {
                Logger.GeneralDebugMessage(String.Format("Got exception in getting config value for ignore-hostname-mismatch. Exception is {0}", ex));
            }
            return ignoreHostNameMismatch;
        }

        /// <summary>
        /// Replaces any previously accepted certificate, so only the last -a path counts. An empty
        /// path, a missing file or a file X509Certificate2 cannot load leaves the previous value in
        /// place.
        /// </summary>
        public static void AddAcceptableCACertificate(string certFileLocation)
        {
            if (!String.IsNullOrEmpty(certFileLocation))
            {
                if (File.Exists(certFileLocation))
                {
                    try
                    {
                        Logger.GeneralDebugMessage(String.Format("Adding certificate {0} as an exception certificate", certFileLocation));
                        SUCertManager.AcceptedCertificate = new X509Certificate2(certFileLocation);
                    }
                    catch (Exception e)
                    { 
                        Logger.GeneralDebugMessage(String.Format("Unable to set {0} as an accepted certificate during SSL: {1} ", certFileLocation, e));
                    }
                }
            }
        }
    }
}
