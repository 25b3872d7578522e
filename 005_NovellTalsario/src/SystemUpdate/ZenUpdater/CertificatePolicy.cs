using Novell.Talsario.SystemUpdate.ZenUpdater;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
    /// <summary>
    /// Implements both the legacy ICertificatePolicy hook (CheckValidationResult) and the
    /// RemoteCertificateValidationCallback path. Both read the same static settings, so they apply
    /// to every request in the process.
    /// </summary>
    class CertificatePolicy : ICertificatePolicy
    {
        /// <summary>
        /// Maps a host name, as it appears in RequestUri.Host, to the certificate whose raw bytes
        /// must match exactly.
        /// </summary>
        static Dictionary<string, X509Certificate> _knownGoodCerts;

        internal static Dictionary<string, X509Certificate> knownGoodCerts
        {
            get { return CertificatePolicy._knownGoodCerts; }
            set { CertificatePolicy._knownGoodCerts = value; }
        }

        static bool _requireValidCerts;

        internal static bool requireValidCerts
        {
            get { return CertificatePolicy._requireValidCerts; }
            set { CertificatePolicy._requireValidCerts = value; }
        }
        //CertValidationCallback was added for the Platform / .Net 2 implementation 
        public static bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            //This routine has has to have everything handled or else the .Net 2 HTTP implement rejects the cert
            //The error codes to be concerned about are listed below, don't handle anything not listed below

            //SslPolicyErrors.RemoteCertificateChainErrors and/or
            //SslPolicyErrors.RemoteCertificateNameMismatch

            //User can define this setting to allow us to filter out certificates not defined by 
            //the user, which is what we are doing for restricting our current argument checking
            bool retVal = false;

            if (requireValidCerts == false)
            {
                // if we are in this path then the callback is set, but we don't want to use known certs
                // so we only accept certificates that pass the standard platform validation
                retVal = (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None);
            }
            else  // requireCerts == true
            {
                //need to do nothing to take care of the chain code path, just default deny
                if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) ==
                 System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    // retVal stays false on this path, so chain errors are rejected even when a
                    // name mismatch is flagged alongside and the host has a known cert. The
                    // statuses are only logged.
                    X509ChainStatus[] chainStatus = chain.ChainStatus;
                    foreach (X509ChainStatus chainStat in chainStatus)
                    {
                        ZENUpdater.debugMessage("CertificateChainError: " + chainStat.StatusInformation);
                    }

                }
                else if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None ||
                    ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) ==
                     System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch))
                {
                    // Reached with no errors as well as with a name mismatch. With
                    // requireValidCerts on, even a platform-valid certificate must also match the
                    // known cert for its host.
                    if (sender is HttpWebRequest)
                    {
                        HttpWebRequest request = sender as HttpWebRequest;
                        if (doesCertMatchKnownCerts(certificate, request.RequestUri.Host))
                        {
                            retVal = true;
                        }
                        else
                        {
                            ZENUpdater.debugMessage("CertificatesDoNotMatch: " + request.RequestUri.Host);

                        }
                    }
                    else
                    {

                        // Other senders have no host to look up a known cert by. They pass only
                        // with no policy errors, so a name mismatch is rejected for them.
                        ZENUpdater.debugMessage(
                            "Unexpected sender type in ValidateServerCertificate method: " + sender.GetType().ToString());
                        retVal = (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None);
                    }
                }
            }
            return retVal;
        }

        public bool CheckValidationResult(
            ServicePoint srvPoint,
            X509Certificate certificate,
            WebRequest request,
            int certificateProblem)
        {
            //this method is the IE 1 implementation 
            bool retVal = false;

            // With requireValidCerts off, this legacy hook accepts every certificate. The callback
            // above still demands no policy errors in that case.
            if (requireValidCerts == false)
            {
                return true;
            }

            // The problem code arrives as a signed int. The uint cast recovers its HRESULT form,
            // e.g. CN_NO_MATCH 0x800B010F.
            CertProblem cert = (CertProblem)((uint)certificateProblem);
            switch (cert)
            {
                case CertProblem.NONE:
                    retVal = true;
                    break;
                // Only a name mismatch can be overridden, and only by an exact byte match against
                // the known cert for the request's host.
                case CertProblem.CN_NO_MATCH:
                    //this is where we can do our checking for the certificates to see if 
                    //we want to allow certs to be different.
                    //But, we would only want to allow this action on certs that we 
                    //have defined in the configuration, the defaul action on this should be false
                    
                    //so we need to make sure the following is true before returning true
                    //the name in the certificate matches one of our defined servername and/or IP address
                    //the hash in our defined cert matches the hash of the supplied certificate
                    retVal = doesCertMatchKnownCerts(certificate, request.RequestUri.Host);
                    break;
                //These problems need to be explicitly handled
                case CertProblem.ROLE:
                case CertProblem.PATH_LEN_CONST:
                case CertProblem.CRITICAL:
                case CertProblem.PURPOSE:
                case CertProblem.ISSUER_CHAINING:
                case CertProblem.MALFORMED:
                case CertProblem.UNTRUSTED_ROOT:
                case CertProblem.CHAINING:
                case CertProblem.REVOKED:
                case CertProblem.UNTRUSTED_TEST_ROOT:
                case CertProblem.REVOCATION_FAILURE:
                case CertProblem.WRONG_USAGE:
                case CertProblem.UNTRUSTED_CA:
                case CertProblem.EXPIRED:
                case CertProblem.VALIDITY_PERIOD_NESTING:
                    //do not allow these to not be explicitly defined, we don't want these to be arg'ble
                    break;
            }

            // Any code with no case in the switch leaves retVal false, so the certificate is
            // rejected.
            return retVal;
        }


        //CertValidationCallback was added for the Platform / .Net 2 implementation 

        public static RemoteCertificateValidationCallback GetCertValidationCallback()
        {
            return new RemoteCertificateValidationCallback(ValidateServerCertificate);
        }


        /// <summary>
        /// This function will check out that the supplied cert does match the known 
        /// cert we have defined for the server.
        /// 
        /// We compare the binary representation of the certificate just because it 
        /// seems easier than taking the hash of it every time.
        /// </summary>
        /// <param name="serverCert"></param>
        /// <returns></returns>
        static private Boolean doesCertMatchKnownCerts(X509Certificate serverCert, string server)
        {
            Boolean retVal = false;
            byte[] serverBytes = serverCert.GetRawCertData();

            // A host with no entry is rejected. knownGoodCerts must be assigned before
            // certificates are checked with requireValidCerts on, since it is read without a null
            // check.
            if (knownGoodCerts.ContainsKey(server))
            {
                byte[] knownCert = knownGoodCerts[server].GetRawCertData();
                retVal = CompareCertificates(serverBytes, knownCert);
            }

            return retVal;
        }

        static private bool CompareCertificates(byte[] cert1, byte[] cert2)
        {
            // Different lengths can never match. Equal lengths are compared byte by byte, stopping
            // at the first difference. Two empty arrays compare equal.
            if (cert1.Length != cert2.Length)
            {
                return false;
            }

            int index = 0;
            int length = cert1.Length;

            for (; index < length; index++)
            {
                if (cert1[index] != cert2[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Certificate-trust codes as CheckValidationResult receives them after the uint cast.
        /// Codes outside this list fail there.
        /// </summary>
        public enum CertProblem : uint
        {
            NONE = 0,
            EXPIRED = 0x800B0101,
            VALIDITY_PERIOD_NESTING = 0x800B0102,
            ROLE = 0x800B0103,
            PATH_LEN_CONST = 0x800B0104,
            CRITICAL = 0x800B0105,
            PURPOSE = 0x800B0106,
            ISSUER_CHAINING = 0x800B0107,
            MALFORMED = 0x800B0108,
            UNTRUSTED_ROOT = 0x800B0109,
            CHAINING = 0x800B010A,
            REVOKED = 0x800B010C,
            UNTRUSTED_TEST_ROOT = 0x800B010D,
            REVOCATION_FAILURE = 0x800B010E,
            CN_NO_MATCH = 0x800B010F,
            WRONG_USAGE = 0x800B0110,
            UNTRUSTED_CA = 0x800B0112
        }
    }
}
