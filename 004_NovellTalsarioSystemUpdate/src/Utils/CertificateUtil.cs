using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Novell.Talsario.CAService;

namespace Novell.Talsario.SystemUpdate.Utils
{
    /// <summary>
    /// Calls to the CA service at a given URI, and certificate and key files.
    /// </summary>
    public static class CertificateUtil
    {
        private static CAServiceService CreateService(string uri, string httpProxy)
        {
            return (CAServiceService)SoapUtil.CreateProxy(uri, typeof(CAServiceService), httpProxy);
        }

        public static CanceledRemintObject[] getCancelledGuids(string uri, string httpProxy)
        {
            return CreateService(uri, httpProxy).getCanceledRemints(new GetCanceledRemintsRequest());
        }

        /// <summary>
        /// A token the CA service issues to this device.
        /// </summary>
        public static string GetAuthToken(string uri, string httpProxy)
        {
            IssueTokenRequest request = new IssueTokenRequest();
            request.deviceGUID = SharedUtilities.GetDeviceGuid();
            IssueTokenResponse response = CreateService(uri, httpProxy).issueToken(request);
            return response == null ? null : response.authToken;
        }

        /// <summary>
        /// Has the CA sign the request in csrFile and writes what it returns beside that file: the
        /// signed certificate, the root CA (the self-signed one) and the authorities between them.
        /// Null when the CA returned no certificate.
        /// </summary>
        public static CSRResult SignCSR(string csrFile, string uri, string token, bool isPrimary, string caServerGuid, string suGuid, string httpProxy)
        {
            RemintCertificateRequest request = new RemintCertificateRequest();
            request.CSR = ReadCSR(csrFile);
            request.isPrimary = isPrimary;
            request.caServerGUID = caServerGuid;
            request.remintSUGuid = suGuid;
            request.Item = token;
            request.ItemElementName = ItemChoiceType1.authToken;
            RemintCertificateResponse response = CreateService(uri, httpProxy).remintCertificate(request);
            if (response == null || response.Certificates == null || response.Certificates.Length == 0)
            {
                return null;
            }

            string dir = Directory.GetParent(csrFile).FullName;
            CSRResult result = new CSRResult();
            List<string> intermediates = new List<string>();
            for (int i = 0; i < response.Certificates.Length; i++)
            {
                X509Certificate2 cert = new X509Certificate2(response.Certificates[i].CertificateData);
                string file;
                if (i == 0)
                {
                    file = result.SignedCertFile = Path.Combine(dir, "signed.cer");
                }
                else if (result.RootCACertFile == null && cert.SubjectName.Name == cert.IssuerName.Name)
                {
                    file = result.RootCACertFile = Path.Combine(dir, "rootca.cer");
                }
                else
                {
                    file = Path.Combine(dir, "intermediate" + i + ".cer");
                    intermediates.Add(file);
                }
                WriteCertToFile(cert, file);
            }
            result.IntermediateAuthorityCertFiles = intermediates;
            return result;
        }

        /// <summary>
        /// Hands the request in csrFile to the CA service for an outside CA; 3 means it was taken.
        /// </summary>
        public static int ImportCSR(string csrFile, string uri, string token, string httpProxy)
        {
            ImportCSRRequest request = new ImportCSRRequest();
            request.CSR = ReadCSR(csrFile);
            request.Item = token;
            request.ItemElementName = ItemChoiceType2.authToken;
            return CreateService(uri, httpProxy).importCSR(request).result;
        }

        /// <summary>
        /// Tells the CA service how far this device's certificate work has come; 0 means taken.
        /// </summary>
        public static int UpdateCertificateOpStatus(string uri, CertificateOpStatus status, string httpProxy)
        {
            SetCertificateOpStatusRequest request = new SetCertificateOpStatusRequest();
            request.deviceGUID = SharedUtilities.GetDeviceGuid();
            request.status = status.ToString();
            return CreateService(uri, httpProxy).setCertificateOpStatus(request).result;
        }

        // The certificate activator's calls.

        /// <summary>
        /// The device's certificates as the CA service holds them; isFutureCert asks for the
        /// renewed one that is not active yet.
        /// </summary>
        public static Certificates[] GetCertificate(string uri, string deviceGuid, bool isFutureCert, string httpProxy)
        {
            GetCertificateRequest request = new GetCertificateRequest();
            request.deviceGUID = deviceGuid;
            request.isFutureCert = isFutureCert;
            GetCertificateResponse response = CreateService(uri, httpProxy).getCertificate(request);
            return response == null ? null : response.Certificates;
        }

        /// <summary>
        /// Writes the certificates one after another in PEM form into one file, in the given order.
        /// </summary>
        public static void WriteCertsToFile(X509Certificate[] certs, string path)
        {
            StringBuilder pem = new StringBuilder();
            foreach (X509Certificate cert in certs)
            {
                pem.Append(Pem("CERTIFICATE", cert.GetRawCertData()));
            }
            File.WriteAllText(path, pem.ToString());
        }

        /// <summary>
        /// Has the CA service switch this device to its renewed certificate; true when it did.
        /// </summary>
        public static bool ActivateCertificate(string uri, string httpProxy)
        {
            ActivateCertificateRequest request = new ActivateCertificateRequest();
            request.deviceGUID = SharedUtilities.GetDeviceGuid();
            ActivateCertificateResponse response = CreateService(uri, httpProxy).activateCertificate(request);
            return response != null && response.result;
        }

        /// <summary>
        /// Registers a certificate signed by an outside CA as this device's renewed certificate; 2
        /// means it was taken. The request names the device by its GUID and has no place for the
        /// token the caller was issued.
        /// </summary>
        public static int ImportCertificate(string uri, Certificates certificates, string token, string httpProxy)
        {
            ImportCertificateRequest request = new ImportCertificateRequest();
            request.deviceGUID = SharedUtilities.GetDeviceGuid();
            request.Certificates = certificates;
            request.isFutureCert = true;
            return CreateService(uri, httpProxy).importCertificate(request).result;
        }

        private static CSR ReadCSR(string csrFile)
        {
            CSR csr = new CSR();
            csr.CSRData = PemToDer(File.ReadAllText(csrFile));
            return csr;
        }

        /// <summary>
        /// The bytes of the first PEM block of text, or of the whole text when it is plain base64.
        /// </summary>
        private static byte[] PemToDer(string pem)
        {
            StringBuilder body = new StringBuilder();
            foreach (string line in pem.Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("-----END"))
                {
                    break;
                }
                if (!trimmed.StartsWith("-----BEGIN"))
                {
                    body.Append(trimmed);
                }
            }
            return Convert.FromBase64String(body.ToString());
        }

        /// <summary>
        /// Writes the certificate in PEM form.
        /// </summary>
        public static void WriteCertToFile(X509Certificate2 cert, string path)
        {
            try
            {
                File.WriteAllText(path, Pem("CERTIFICATE", cert.RawData));
            }
            catch (Exception e)
            {
                throw new CertificateConfigureException("Unable to write certificate to " + path + ": " + e.Message);
            }
        }

        public static void WriteCertToFileInDEREncodedForm(X509Certificate2 cert, string path)
        {
            try
            {
                File.WriteAllBytes(path, cert.Export(X509ContentType.Cert));
            }
            catch (Exception e)
            {
                throw new CertificateConfigureException("Unable to write certificate to " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Reads the RSA key from the PKCS#12 file keyIn, opened with password, and writes it to keyOut
        /// as a PEM RSA private key.
        /// </summary>
        public static void WriteRSAPrivateKeyToFile(string keyIn, string keyOut, string password)
        {
            try
            {
                X509Certificate2 cert = new X509Certificate2(keyIn, password, X509KeyStorageFlags.Exportable);
                RSAParameters key = ((RSA)cert.PrivateKey).ExportParameters(true);
                byte[][] parts = { new byte[] { 0 }, key.Modulus, key.Exponent, key.D, key.P, key.Q, key.DP, key.DQ, key.InverseQ };
                MemoryStream sequence = new MemoryStream();
                foreach (byte[] part in parts)
                {
                    // DER INTEGER: unsigned big-endian value, with a leading zero when the top bit is set.
                    byte[] value = (part[0] & 0x80) != 0 ? Concat(new byte[] { 0 }, part) : part;
                    WriteDer(sequence, 0x02, value);
                }
                MemoryStream der = new MemoryStream();
                WriteDer(der, 0x30, sequence.ToArray());
                File.WriteAllText(keyOut, Pem("RSA PRIVATE KEY", der.ToArray()));
            }
            catch (Exception e)
            {
                throw new CertificateConfigureException("Unable to write private key to " + keyOut + ": " + e.Message);
            }
        }

        /// <summary>
        /// The PEM block of the given label holding der.
        /// </summary>
        private static string Pem(string label, byte[] der)
        {
            return "-----BEGIN " + label + "-----" + Environment.NewLine +
                Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + Environment.NewLine +
                "-----END " + label + "-----" + Environment.NewLine;
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] result = new byte[first.Length + second.Length];
            first.CopyTo(result, 0);
            second.CopyTo(result, first.Length);
            return result;
        }

        private static void WriteDer(Stream stream, byte tag, byte[] value)
        {
            stream.WriteByte(tag);
            if (value.Length < 0x80)
            {
                stream.WriteByte((byte)value.Length);
            }
            else
            {
                byte[] length = BitConverter.GetBytes(value.Length);
                int count = value.Length > 0xFFFF ? 3 : value.Length > 0xFF ? 2 : 1;
                stream.WriteByte((byte)(0x80 | count));
                for (int i = count - 1; i >= 0; i--)
                {
                    stream.WriteByte(length[i]);
                }
            }
            stream.Write(value, 0, value.Length);
        }

        public static X509Certificate2 Base64EncodedStringToCert(string base64)
        {
            return new X509Certificate2(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// Adds the certificate to the machine's trusted root store; throws when it cannot.
        /// </summary>
        public static void AddCertToMachineStore(X509Certificate2 cert)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(cert);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Whether the certificate's validity has ended.
        /// </summary>
        public static bool IsCertificateExpired(X509Certificate2 cert)
        {
            return cert.NotAfter < DateTime.Now;
        }
    }
}
