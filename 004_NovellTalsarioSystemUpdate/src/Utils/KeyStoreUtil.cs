using System;
using System.IO;
using Novell.Talsario.Resolver;

namespace Novell.Talsario.SystemUpdate.Utils
{
    /// <summary>
    /// Keystore work done by the keytool of the agent's Java. A keytool that fails throws
    /// CertificateConfigureException with the text keytool printed.
    /// </summary>
    public static class KeyStoreUtil
    {
        private static readonly string KEYTOOL_EXE = Path.Combine(Path.Combine(Path.Combine(Path.Combine(BuildConfig.PREFIX, "share"), "java"), "bin"), "keytool.exe");

        public static void GenerateKeyPair(string keystore, string dname, string storePass, string alias, string keyPass, string keyLength, string validityDays)
        {
            RunKeytool("-genkeypair -keyalg RSA -storetype JKS -keysize " + keyLength + " -validity " + validityDays +
                " -dname " + Quote(dname) + Store(keystore, storePass) + " -alias " + Quote(alias) + " -keypass " + Quote(keyPass));
        }

        /// <summary>
        /// Writes the request for the key under alias to a file beside the keystore and returns its
        /// path. extension is a keytool extension such as "san=dns:host,ip:10.0.0.1".
        /// </summary>
        public static string GenerateCSR(string keystore, string storePass, string alias, string keyPass, string extension)
        {
            string csrFile = Path.Combine(Directory.GetParent(keystore).FullName, "server.csr" + CertificateConstants.TEMP_FILE_EXT);
            RunKeytool("-certreq" + Store(keystore, storePass) + " -alias " + Quote(alias) + " -keypass " + Quote(keyPass) +
                " -file " + Quote(csrFile) + (String.IsNullOrEmpty(extension) ? "" : " -ext " + Quote(extension)));
            return csrFile;
        }

        /// <summary>
        /// Imports a certificate, a CA certificate or the signed reply to a key; the keystore is made
        /// when it does not exist.
        /// </summary>
        public static void ImportCertificate(string certFile, string keystore, string storePass, string alias, string keyPass)
        {
            RunKeytool("-importcert -noprompt -trustcacerts -storetype JKS -file " + Quote(certFile) + Store(keystore, storePass) +
                " -alias " + Quote(alias) + " -keypass " + Quote(keyPass));
        }

        public static void ExportCertificate(string certFile, string keystore, string storePass, string alias, string keyPass)
        {
            RunKeytool("-exportcert -rfc -file " + Quote(certFile) + Store(keystore, storePass) + " -alias " + Quote(alias));
        }

        /// <summary>
        /// Writes the key under alias with its certificate to a PKCS#12 file protected by keyPass.
        /// </summary>
        public static void ExportPrivateKey(string keystore, string storePass, string keyPass, string alias, string outFile)
        {
            if (File.Exists(outFile))
            {
                File.Delete(outFile);
            }
            RunKeytool("-importkeystore -noprompt -srckeystore " + Quote(keystore) + " -srcstorepass " + Quote(storePass) +
                " -srcalias " + Quote(alias) + " -srckeypass " + Quote(keyPass) + " -destkeystore " + Quote(outFile) +
                " -deststoretype PKCS12 -deststorepass " + Quote(keyPass) + " -destkeypass " + Quote(keyPass));
        }

        private static string Store(string keystore, string storePass)
        {
            return " -keystore " + Quote(keystore) + " -storepass " + Quote(storePass);
        }

        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        private static void RunKeytool(string args)
        {
            string output = null;
            int exitCode;
            try
            {
                exitCode = SharedUtilities.ExecuteProcess(KEYTOOL_EXE, "-J-Duser.language=en " + args, out output);
            }
            catch (Exception e)
            {
                throw new CertificateConfigureException("Unable to run " + KEYTOOL_EXE + ": " + e.Message);
            }
            if (exitCode != 0)
            {
                throw new CertificateConfigureException(output == null ? "keytool failed with exit code " + exitCode : output.Trim());
            }
        }
    }
}
