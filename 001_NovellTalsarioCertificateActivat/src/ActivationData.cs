/*
 * A plain holder for the settings passed to a certificate activator. It carries CA expiry and
 * key-store flags, the CA type, remint type and mode, certificate and key file paths, and a
 * JettyConfigInfo reference. Each property reads or writes its own backing field with no
 * validation. Strings and the config reference default to null, IsCaExpired to false and
 * CreateNewKeyStore to true. AgentCertActivator reads only RemintType and IsCaExpired from it.
 */
using Novell.Talsario.SystemUpdate.Utils;


namespace Novell.Talsario.CertificateActivator
{
    /// <summary>
    /// class whose object is used holder the argments.
    /// </summary>
    public class ActivationData
    {
        /// <summary>
        /// When true, AgentCertActivator holds back the agent restart until the initial web service
        /// file update has succeeded. It also deletes the cached registration response and sleeps
        /// 10 minutes instead of 5 after the restart.
        /// </summary>
        private bool isCAExpired = false;
        public bool IsCaExpired
        {
            get
            {
                return isCAExpired;
            }
            set
            {
                isCAExpired = value;
            }
        }

        private string caType = null;
        public string CaType
        {
            get
            {
                return caType;
            }
            set
            {
                caType = value;
            }
        }

        /// <summary>
        /// AgentCertActivator compares this case-insensitively with
        /// CertificateActivatorConstants.ZONE_REMINT, and a null value counts as a non-zone remint.
        /// It is also passed to UpdateInitialWebServiceFile.
        /// </summary>
        private string remintType = null;
        public string RemintType
        {
            get
            {
                return remintType;
            }
            set
            {
                remintType = value;
            }
        }

        private string serverCertFile = null;
        public string ServerCertFile
        {
            get
            {
                return serverCertFile;
            }
            set
            {
                serverCertFile = value;
            }
        }

        private string caCertFile = null;
        public string CaCertFile
        {
            get
            {
                return caCertFile;
            }
            set
            {
                caCertFile = value;
            }
        }

        private string privateKeyFile = null;
        public string PrivateKeyFile
        {
            get
            {
                return privateKeyFile;
            }
            set
            {
                privateKeyFile = value;
            }
        }

        /// <summary>
        /// Defaults to true, unlike the other flag, so a caller that never sets it gets true.
        /// </summary>
        private bool createNewKeyStore = true;
        public bool CreateNewKeyStore
        {
            get
            {
                return createNewKeyStore;
            }
            set
            {
                createNewKeyStore = value;
            }
        }

        private string remintMode = null;
        public string RemintMode
        {
            get
            {
                return remintMode;
            }
            set
            {
                remintMode = value;
            }
        }

        private JettyConfigInfo jettyConfigInfo = null;
        public JettyConfigInfo JettyConfigInfo
        {
            get
            {
                return jettyConfigInfo;
            }

            set
            {
                jettyConfigInfo = value;
            }
        }
    }
}
