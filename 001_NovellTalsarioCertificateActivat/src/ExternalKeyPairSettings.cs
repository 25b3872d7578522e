/*
 * Holds the file paths, alias and passwords needed to build a server keystore from an externally
 * signed certificate, its CA certificate and its private key. Each property is a plain get/set
 * over its field, with no checks, so null or empty values pass through unchanged to
 * createServerKeyStore and SaveSatelliteCertFiles.
 */
namespace Novell.Talsario.CertificateActivator
{
    class ExternalKeyPairSettings
    {
        /// <summary>
        /// Defaults to true, so unless a caller sets CreateNewKeyStore to false the Java tool
        /// receives -newks "true".
        /// </summary>
        private bool _createNewKeyStore = true;
        private string _caCertFile;
        private string _privateKeyFile;
        private string _serverCertFile;
        private string _keyAlias;
        private string _keyPass;
        private string _keystorePath;
        private string _keystorePass;

        public string CACertFile
        {
            get { return _caCertFile; }
            set { _caCertFile = value; }
        }

        public string PrivateKeyFile
        {
            get { return _privateKeyFile; }
            set { _privateKeyFile = value; }
        }

        public string ServerCertFile
        {
            get { return _serverCertFile; }
            set { _serverCertFile = value; }
        }

        public string KeyAlias
        {
            get { return _keyAlias; }
            set { _keyAlias = value; }
        }

        public string KeyPass
        {
            get { return _keyPass; }
            set { _keyPass = value; }
        }

        public string KeyStorePath
        {
            get { return _keystorePath; }
            set { _keystorePath = value; }
        }

        public string KeyStorePass
        {
            get { return _keystorePass; }
            set { _keystorePass = value; }
        }

        public bool CreateNewKeyStore
        {
            get { return _createNewKeyStore; }
            set { _createNewKeyStore = value; }
        }
    }
}
