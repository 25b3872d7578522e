using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Novell.Talsario.SystemUpdate;

namespace Novell.Talsario.CertificateActivator.Utils
{
    /// <summary>
    /// Reads certificate files of the remint repository and checks the certificates they hold.
    /// </summary>
    public class CertUtilities
    {
        private static readonly string[] CERT_EXTENSIONS = { ".cer", ".cert", ".crt", ".pem", ".der", ".p7b", ".p7c" };

        /// <summary>
        /// Every "-----BEGIN CERTIFICATE-----" block of a PEM file, in file order. Throws when the
        /// file holds no such block.
        /// </summary>
        public static X509Certificate2Collection GetCertificateFromFileHavingMultipleBeginEnd(string certFile)
        {
            X509Certificate2Collection certificates = new X509Certificate2Collection();
            string text = File.ReadAllText(certFile);
            const string begin = "-----BEGIN CERTIFICATE-----";
            const string end = "-----END CERTIFICATE-----";
            int start = text.IndexOf(begin);
            while (start != -1)
            {
                int stop = text.IndexOf(end, start);
                if (stop == -1)
                {
                    break;
                }
                string body = text.Substring(start + begin.Length, stop - start - begin.Length);
                certificates.Add(new X509Certificate2(Convert.FromBase64String(body)));
                start = text.IndexOf(begin, stop);
            }
            if (certificates.Count == 0)
            {
                throw new CryptographicException("No PEM certificate in " + certFile);
            }
            return certificates;
        }

        /// <summary>
        /// The certificates of a file in DER or PEM form (one certificate), or of a PKCS#7
        /// bundle in DER or PEM form (all its certificates).
        /// </summary>
        public static X509Certificate2Collection GetCertificateFromFile(string certFile)
        {
            byte[] data = File.ReadAllBytes(certFile);
            string text = Encoding.ASCII.GetString(data);
            if (text.Contains("-----BEGIN PKCS7-----"))
            {
                int start = text.IndexOf("-----BEGIN PKCS7-----") + "-----BEGIN PKCS7-----".Length;
                data = Convert.FromBase64String(text.Substring(start, text.IndexOf("-----END PKCS7-----") - start));
            }
            X509Certificate2Collection certificates = new X509Certificate2Collection();
            try
            {
                SignedCms pkcs7 = new SignedCms();
                pkcs7.Decode(data);
                certificates.AddRange(pkcs7.Certificates);
            }
            catch (CryptographicException)
            {
                certificates.Add(new X509Certificate2(data));
            }
            return certificates;
        }

        /// <summary>
        /// Whether the name (an extension such as ".pem", or a file path) ends with an extension
        /// of a certificate file. Case matters; callers pass lower case.
        /// </summary>
        public static bool IsValidCertExtension(string name)
        {
            foreach (string extension in CERT_EXTENSIONS)
            {
                if (name.EndsWith(extension))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the certificate was issued by the CA of the given common name, ignoring case.
        /// An empty or missing common name names no CA to compare with.
        /// </summary>
        public static bool IsSameIssuer(X509Certificate2 certificate, string caCommonName)
        {
            if (string.IsNullOrEmpty(caCommonName))
            {
                return true;
            }
            string issuerCN = SharedUtilities.getCN(certificate.Issuer);
            return caCommonName.Trim().Equals(issuerCN, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether this machine's name matches the certificate's subject common name; throws
        /// when the certificate has no common name.
        /// </summary>
        public static bool HostnameMatchesSubjectCN(X509Certificate2 certificate)
        {
            string subjectCN = SharedUtilities.getCN(certificate.Subject);
            if (string.IsNullOrEmpty(subjectCN))
            {
                throw new CertificateActivatorException(CertificateActivatorException.HOST_NAME_DOES_NOT_MATCH_CA_COMMON_NAME,
                    "No common name in the subject " + certificate.Subject);
            }
            string hostName = Dns.GetHostName();
            string fqdn = Dns.GetHostEntry(hostName).HostName;
            return HostNameValidator.Matches(hostName, subjectCN) || HostNameValidator.Matches(fqdn, subjectCN);
        }

        /// <summary>
        /// Builds the chain of the first certificate of the collection with the machine's trust
        /// store; true when it builds and ends in the given CA certificate.
        /// </summary>
        public static bool VerifyServerCertificateChain(X509Certificate2Collection certificates, X509Certificate2 caCertificate)
        {
            X509Chain chain = new X509Chain(true);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.ExtraStore.AddRange(certificates);
            if (caCertificate != null)
            {
                chain.ChainPolicy.ExtraStore.Add(caCertificate);
            }
            if (!chain.Build(certificates[0]))
            {
                foreach (X509ChainStatus status in chain.ChainStatus)
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Chain status: " + status.Status + " " + status.StatusInformation);
                }
                return false;
            }
            X509Certificate2 root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            return caCertificate == null || root.Thumbprint == caCertificate.Thumbprint;
        }
    }
}
