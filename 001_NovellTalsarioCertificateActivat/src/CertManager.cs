/*
 * Keeps a process-wide map from a lowercased certificate common name (CN) to extra host names, and
 * uses it in two TLS validation callbacks. AddURIToAlternateHostNames decodes a Base64
 * certificate, takes its CN and stores the hosts of the given URIs under it. When the platform
 * reports a host name mismatch, either callback can still accept the certificate if its CN matches
 * the host or the host is stored under that CN or its wildcard form.
 * ValidateServerCertificateAgainstCA also, during a zone remint, compares the serial number of the
 * chain's last element with that of the CA file in the remint repository. Hosts must be registered
 * before the connection is validated, or a mismatch fails.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Novell.Talsario.CertificateActivator.Utils;
using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate;

#endregion

namespace Novell.Talsario.CertificateActivator
{
    class CertManager
    {
        /// <summary>
        /// Shared map from lowercased CN (or a wildcard CN such as "*.example.com") to lowercased
        /// host names. It stays null until the first registration, and it is only read or written
        /// under _certSubjectAltHostNames_Lock.
        /// </summary>
        static Dictionary<string, List<string>> _certSubjectAltHostNames = null;
        /// <summary>
        /// Guards every read and write of _certSubjectAltHostNames, because registration and the
        /// validation callbacks can run on different threads.
        /// </summary>
        static object _certSubjectAltHostNames_Lock = new object();

        /// <summary>Adds the URI ot alternate host names.</summary>
        /// <param name="zoneuri">Add the uri of the zone to the CN's alternate hostnames.</param>
        /// <param name="exisitingCertBase64">The existing cert base64.</param>
        public static void AddURIToAlternateHostNames(string[] zoneuri, string exisitingCertBase64)
        {
            // Returns null for a null or empty string, and then GetCertSubjectCN also yields null.
            // Text that is not valid Base64 throws here.
            var cert = Base64EncodedStringToCert(exisitingCertBase64);
            // Runs before the CN check, so a relative or malformed URI throws even when the
            // certificate has no usable CN.
            string[] hosts = GetHostsFromURIs(zoneuri);
            string serverCN = GetCertSubjectCN(cert);

            if (string.IsNullOrEmpty(serverCN))
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                    "Could not add hosts for cert subject : " + (cert == null ? "null" : cert.Subject) + " could not obtain common name.");
                return;
            }

            // The key is lowercased because GetAltHostNames is called with serverCN.ToLower(), and
            // a key in any other case would never be found.
            serverCN = serverCN.ToLower();
            AddToAltHostNames(hosts, serverCN.ToLower());
        }

        /// <summary>
        /// Merges hosts into the list stored under key. Each host is lowercased, the new hosts come
        /// first and any list already stored for key is appended after them. The key is used as
        /// given, so a caller must pass it lowercased, as AddURIToAlternateHostNames does.
        /// </summary>
        public static void AddToAltHostNames(string[] hosts, string key)
        {
            List<string> alternateHostNames = new List<string>();
            for(int i=0; i<hosts.Length; i++)
            {
                if(!(alternateHostNames.Contains(hosts[i])))
                {
                    alternateHostNames.Add(hosts[i].ToLower());
                }
            }
            List<string> altHostsNameFromDict = null;
            // The lazy creation, the merge and the store all happen under one lock, so two
            // concurrent registrations for the same key cannot overwrite each other's entries.
            lock (_certSubjectAltHostNames_Lock)
            {
                if (_certSubjectAltHostNames == null)
                {
                    _certSubjectAltHostNames = new Dictionary<string, List<string>>();
                }
                else if (_certSubjectAltHostNames.TryGetValue(key, out altHostsNameFromDict))
                {
                    alternateHostNames.AddRange(altHostsNameFromDict);
                }

                // A new list object replaces the stored one. Copies already handed out by
                // GetAltHostNames are not affected.
                _certSubjectAltHostNames[key] = alternateHostNames;

                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                    "Alternative Host name for the key : " + key + " are " +
                    IEnumerableToString(alternateHostNames));
            }
        }
        /// <summary>
        /// Gets the certifcate subject name.
        /// </summary>
        /// <param name="cert"> input certificate</param>
        /// <returns>CN from certificate subject</returns>
        public static string GetCertSubjectCN(X509Certificate cert)
        {
            if (cert == null)
            {
                return null;
            }
            // Wrapping the certificate in X509Certificate2 gives access to SubjectName.Name, the
            // distinguished name as a comma-separated string.
            X509Certificate2 cert2 = new X509Certificate2(cert);
            string serverCN = null;
            string[] valuePair = {};
            // Example: "CN=zone.example.com, O=Example" splits into "CN=zone.example.com" and "
            // O=Example". The first part yields "zone.example.com". A component whose value itself
            // holds a comma or "=" does not split into exactly two parts and is skipped.
            var subjects = cert2.SubjectName.Name.Split(",".ToCharArray());
            foreach (var subject in subjects)
            {
                valuePair = subject.Split("=".ToCharArray());
                if (valuePair.Length == 2)
                {
                    var valuePair0Trimmed = valuePair[0].Trim();
                    if (valuePair0Trimmed.Equals("CN", StringComparison.OrdinalIgnoreCase))
                    {
                        serverCN = valuePair[1].Trim();
                        // The loop stops at the first CN with a non-empty value. An empty CN lets
                        // it keep looking, and if nothing better follows, the empty string is
                        // returned rather than null.
                        if (serverCN!=string.Empty)
                        {
                            break;
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(serverCN))
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                    "CN not found from certificate subject " + cert2.SubjectName.Name);
            }
            return serverCN;
        }

        /// <summary>
        /// Gets the hosts from uris.
        /// </summary>
        /// <param name="uris">URI's.</param>
        /// <returns> Host names from the URI's.</returns>
        private static string[] GetHostsFromURIs(string[] uris)
        {
            string[] hosts = new string[uris.Length];

            for (int i = 0; i < uris.Length; i++)
            {
                hosts[i] = new Uri(uris[i]).Host;
            }

            return hosts;
        }

        /// <summary>
        /// Convert a Certificate into a string.
        /// </summary>
        /// <param name="certificate">The certificate in raw byte format.</param>
        /// <param name="insertLineBreaks">flag to indicaate if new line break should be added to the string.</param>
        /// <returns>string representing the cert that was examined.</returns>
        public static string ConvertCertToBase64Format(X509Certificate certificate, bool insertLineBreaks)
        {
            // GetRawCertData returns the whole DER-encoded certificate, not only a key, so the
            // result decodes back into a full certificate.
            byte[] publicKey = certificate.GetRawCertData();

            if (insertLineBreaks)
            {
                // InsertLineBreaks wraps the output every 76 characters. No PEM header or footer
                // lines are added.
                return Convert.ToBase64String(publicKey, Base64FormattingOptions.InsertLineBreaks);
            }
            else
            {
                return Convert.ToBase64String(publicKey);
            }
        }
        /// <summary>
        /// Inverse of ConvertCertToBase64Format. Convert.FromBase64String ignores white space, so
        /// output with line breaks also decodes. A null or empty string returns null instead of
        /// throwing.
        /// </summary>
        public static X509Certificate2 Base64EncodedStringToCert(string certBase64)
        {
            if(string.IsNullOrEmpty(certBase64))
            {
                return null;
            }
            byte[] fromBase64 = Convert.FromBase64String(certBase64);
            X509Certificate2 certificate = new X509Certificate2(fromBase64);
            return certificate;
        }
        /// <summary>
        /// Validates the server certificate based on CN and alternate name list.
        /// </summary>
        /// <param name="sender">sender object.</param>
        /// <param name="certificate">certificate.</param>
        /// <param name="chain">chain.</param>
        /// <param name="sslPolicyErrors">ssl policy.</param>
        /// <returns>true is service certificate is valid; otherwise, false.</returns>
        public static bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Matches the RemoteCertificateValidationCallback shape. The three checks below run in
            // order, and the chain-error check can override an earlier true.
            bool result = false;
            // Get the HttpWebRequest object
            HttpWebRequest httpWebRequest = sender as HttpWebRequest;
            // If no SslPolicy error then the validation of the server certificate succeeded.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                // No errors means the platform accepted both the chain and the name, so the
                // certificate passes unless a later check clears result.
                result = true;
            }

            // The hostname (or the IP) of the peer does not match with the CN or the Subject Alternative Name of the certificate.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == 
                SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                // The request host is only reachable through an HttpWebRequest sender. With any
                // other sender, a name mismatch leaves result false.
                if (httpWebRequest != null)
                {
                    // Check if the certificate is a known certificate of a known host.
                    if (IsKnownCertForHost(certificate, httpWebRequest.RequestUri.Host))
                    {
                        result = true;
                    }
                    else
                    {
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME,
                            "The certificate presented by the server does not match the known certificate for host : " +
                            httpWebRequest.RequestUri.Host);
                    }
                }
                else
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                        "Unexpected sender type in ValidateServerCertificate method: " + sender.GetType());
                }
            }

            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) ==
                SslPolicyErrors.RemoteCertificateChainErrors)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                        "Remote Certificate chain error");
                // A broken chain always fails, even after a name mismatch was resolved through the
                // registered host names above.
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Determines whether [is known cert for host] [the specified server cert].
        /// </summary>
        /// <param name="serverCert">The server cert.</param>
        /// <param name="hostAddress">The host address.</param>
        /// <returns>
        ///   <c>true</c> if [is known cert for host] [the specified server cert]; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsKnownCertForHost(X509Certificate serverCert, string hostAddress)
        {
            // The host is lowercased because both the stored entries and the keys are lowercase,
            // and List.Contains compares case-sensitively.
            hostAddress = hostAddress.ToLower();
            var serverCN = GetCertSubjectCN(serverCert);

            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                    "Checking if host address " + hostAddress + " maps to the cert subject " + serverCN);

            if (string.IsNullOrEmpty(serverCN))
            {
                return false;
            }
            // The direct CN comparison is tried first. The registered host names are consulted
            // only when it fails.
            if (HostNameValidator.Matches(hostAddress, serverCN))
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                   "HostAddress matched with serverCN");
                return true;
            }
            bool result = false;
            // Returns a copy, so the Contains check below runs without holding the lock.
            var altHostnames = GetAltHostNames(serverCN.ToLower());
            if (altHostnames != null)
            {
                if (altHostnames.Contains(hostAddress.ToLower()))
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                        "Alternate hostnames list for serverCN " + serverCN + " contains hostAddress" + hostAddress);
                    result = true;
                }
            }
            else
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                        "No alternative names found for server CN " + serverCN + ", to check cert for host " + hostAddress);
            }
            return result;
        }

        private static string IEnumerableToString(IEnumerable<string> strings)
        {
            if (strings == null)
            {
                return string.Empty;
            }

            string result = string.Empty;
            foreach (var item in strings)
            {
                result += "," + item;
            }
            // The loop produces a leading comma, and Substring(1) removes it: ["a","b"] becomes
            // ",a,b" and then "[a,b]".
            return "[" + result.Substring(1) + "]";
        }

        /// <summary>
        /// Returns a copy of the hosts stored for certSubjectCN. If there is no exact entry and the
        /// CN has no "*", it falls back to the wildcard key. It returns null when the map is null
        /// or empty, when no key matches, or when the CN has no dot.
        /// </summary>
        private static List<string> GetAltHostNames(string certSubjectCN)
        {
            // The map's size is read outside the lock and is only used for this log line.
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                                    "Getting AltHostNames for " + certSubjectCN + "from dictionary of size " +
                                    (_certSubjectAltHostNames == null ? 0 : _certSubjectAltHostNames.Count));
            bool isCertSubjectCNWildCart = IsWildCardCertSubjectCN(certSubjectCN);
            List<string> cloneAltHostNames = null;

            lock (_certSubjectAltHostNames_Lock)
            {
                if (_certSubjectAltHostNames != null && _certSubjectAltHostNames.Count > 0)
                {
                    List<string> altHostnames;
                    if (_certSubjectAltHostNames.TryGetValue(certSubjectCN, out altHostnames))
                    {
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                                    "AltHostName for the key " + certSubjectCN + ", while getting " + IEnumerableToString(altHostnames));
                        // The list is copied inside the lock, so callers never hold a reference to
                        // the shared list that AddToAltHostNames replaces.
                        cloneAltHostNames = new List<string>(altHostnames);
                    }
                    else if (!isCertSubjectCNWildCart)
                    {
                        // The wildcard key replaces the first label with "*". For example,
                        // "node1.zone.example.com" becomes "*.zone.example.com". Only that single
                        // level is tried.
                        var indexOfDot = certSubjectCN.IndexOf(".");
                        if (indexOfDot != -1)
                        {
                            string certSubjectCNWithDomain = certSubjectCN.Substring(indexOfDot);
                            certSubjectCNWithDomain = "*" + certSubjectCNWithDomain;
                            if (_certSubjectAltHostNames.TryGetValue(certSubjectCNWithDomain, out altHostnames))
                            {
                                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                                    "AltHostName for the key " + certSubjectCNWithDomain + ", while getting " + IEnumerableToString(altHostnames));
                                cloneAltHostNames = new List<string>(altHostnames);
                            }
                        }
                    }
                }
            }
            return cloneAltHostNames;
        }

        private static bool IsWildCardCertSubjectCN(string certSubjectCN)
        {
            // A "*" at any position counts as a wildcard. Such a CN is looked up only under its
            // exact key.
            int indOfStar = certSubjectCN.IndexOf("*");
            if (indOfStar != -1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Validates the server certificate.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="certificate">The certificate.</param>
        /// <param name="chain">The chain.</param>
        /// <param name="sslPolicyErrors">The SSL policy errors.</param>
        /// <returns>
        /// true is service certificate is valid; otherwise, false.
        /// </returns>
        public static bool ValidateServerCertificateAgainstCA(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME,
                "Validating Server Certificate Against CA");

            // result stays false unless the last branch sets it to true, so a chain error, an
            // unresolved name mismatch or a sender that is not an HttpWebRequest all return false.
            bool result = false;
            var httpWebRequest = sender as HttpWebRequest;

            // Chain errors are checked first and fail regardless of any other flag.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) ==
                SslPolicyErrors.RemoteCertificateChainErrors)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                        "Remote Certificate chain error");
                result = false;
            }
            else if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) ==
                SslPolicyErrors.RemoteCertificateNameMismatch && httpWebRequest != null &&
                !IsKnownCertForHost(certificate, httpWebRequest.RequestUri.Host))
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME,
                    "The certificate presented by the server does not match the known certificate for host : " +
                    httpWebRequest.RequestUri.Host);
            }
            else if (httpWebRequest != null)
            {
                // Only the zone remint mode pins the CA. In any other mode, the certificate passes
                // here once the chain and name checks above have not rejected it.
                if (CertificateActivatorConstants.ZONE_REMINT.Equals(ArgumentParser.RemintType,
                    StringComparison.OrdinalIgnoreCase)){

                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME,
                    "Zone remint, Comparing serial number of the CA certificate  from remint-repo and server certificate chain");
                     var remintRepoRootCert = GetCACertificateFromRemintRepo();
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME,
                        "Remint Repo CA Subject :" + remintRepoRootCert.Subject);
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME,
                        "Remint Repo CA CA Serial Num :" + remintRepoRootCert.GetSerialNumberString());

                   

                    X509ChainElementCollection chainElements = chain.ChainElements;
                    X509ChainElementEnumerator enChainElements = chainElements.GetEnumerator();
                    X509ChainElement elementChain = null;
                    // ChainElements is ordered from the server certificate to the root, so after
                    // this loop elementChain holds the last element, which is the root end of the
                    // built chain.
                    while (enChainElements.MoveNext())
                    {
                        elementChain = enChainElements.Current;
                    }
                    X509Certificate2 caCertFromChain = elementChain.Certificate;
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME,
                        "CA Subject :" + caCertFromChain.Subject);
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME,
                        " CA Serial Num :" + caCertFromChain.GetSerialNumberString());

                    // Only the serial number strings are compared. A matching serial number is
                    // enough for the result to be true.
                    if (caCertFromChain.GetSerialNumberString().Equals(remintRepoRootCert.GetSerialNumberString()))
                    {
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                            "Root CA Certificate from Server Certificate Chain and remint-repo folder are the same");
                        result = true;
                    }
                    else
                    {
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                            "Root CA Certificate from Server Certificate Chain and remint-repo folder does not match.");
                    }

                }
                else
                {
                result = true;
                }

            }
            else
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                    "Unexpected sender type in ValidateServerCertificateAgainstCA method: " + sender.GetType());
            }

            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                "ValidateServerCertificateAgainstCA is returning " + result);

            return result;
        }
        /// <summary>
        /// Gets the CA certificate from remint repo.
        /// </summary>
        /// <returns></returns>
        private static X509Certificate2 GetCACertificateFromRemintRepo()
        {
            X509Certificate2 caCert = null;
            // The file is PREFIX/remint-repo/ca.cert. If it is missing, null is returned.
            string caFilePath = Path.Combine(Path.Combine(BuildConfig.PREFIX, "remint-repo"),"ca.cert");
            X509Certificate2Collection certColl = null;
            if (File.Exists(caFilePath))
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Reading Root Certificate from CA certificate file at path: " + caFilePath);
                try
                {
                    // When the file holds several certificates, the last one is taken as the root.
                    certColl = CertUtilities.GetCertificateFromFileHavingMultipleBeginEnd(caFilePath);
                    int lastIndexOfCert = certColl.Count - 1;
                    caCert = certColl[lastIndexOfCert];
                }
                catch (Exception)
                {
                }
                if (caCert == null)
                {
                    // Exceptions from this second reader are not caught here and pass to the
                    // caller.
                    certColl = CertUtilities.GetCertificateFromFile(caFilePath);
                    int lastIndexOfCert = certColl.Count - 1;
                    caCert = certColl[lastIndexOfCert];
                }
            }
            else
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "CA file does not exist in remint repo");
            }
            return caCert;
        }

    }
}
