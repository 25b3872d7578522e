using System;
using System.IO;
using Novell.Talsario.Resolver;

namespace Novell.Talsario.SystemUpdate.Utils
{
    /// <summary>
    /// Names, folders and defaults shared by the certificate commands of the updater and by the
    /// certificate activator.
    /// </summary>
    public class CertificateConstants
    {
        public static readonly string CA_TYPE_INTERNAL = "Internal";
        public static readonly string CA_TYPE_EXTERNAL = "External";
        public static readonly string PROXY_NOT_CONFIGURED = "PROXYNOTCONFIGURED";

        /// <summary>
        /// The schedule the activator and the schedule module read; CREATESCHEDULE writes it.
        /// </summary>
        public static readonly string CERTIFICATE_ACTIVATOR_SCHEDULE_FILE = Path.Combine(BuildConfig.CONF_DIR, "CertificateActivator.xml");
        public static readonly string REMINT_REPO = Path.Combine(BuildConfig.PREFIX, "remint-repo");
        public static readonly string KEY_FILE = Path.Combine(REMINT_REPO, "key.der");

        /// <summary>
        /// Holds the server passphrase and one folder per update for the new certificate files.
        /// </summary>
        public static readonly string SERVER_CERT_FILES_LOCATION = Path.Combine(BuildConfig.CONF_DIR, "security");

        /// <summary>
        /// Certificate file names are compared with names whose extension is removed.
        /// </summary>
        public static readonly string CA_CERTIFICATE_FILE_NAME = "ca";
        public static readonly string SERVER_CERTIFICATE_FILE_NAME = "server";

        /// <summary>
        /// A new certificate file waits beside the one in use under this suffix; the one it
        /// replaces is kept under the switch-over suffix until the activation is done.
        /// </summary>
        public static readonly string TEMP_FILE_EXT = ".tmp";
        public static readonly string SWITCHOVER_FILE_EXT = ".old";

        public static readonly string SIGNING_CERT_NAME = "casaSigning.cer";
        public static readonly string CLIENT_KEYSTORE_NAME = "ats-client-store.jks";
        public static readonly string TOMCAT_KEYSTORE_NAME = "tomcat.keystore";
        public static readonly string SERVER_PASSPHRASE = "server.passphrase";
        public static readonly string SERVER_TEMP_KEY_FILE = "ca.key";
        public static readonly string SERVER_CERT_PEM = "server.cert";
        public static readonly string SERVER_CERT_DER = "server.der";
        public static readonly string SERVER_CERT_KEY = "server.key";
        public static readonly string SERVER_CERT_CONFIG_FILE = "serverConfig.xml";
        public static readonly string CA_CERT = "ca.cert";
        public static readonly string CA_CERT_DER = "ca.der";

        public static readonly string DEFAULT_JETTY_KEYSTORE_PASS = "changeit";
        public static readonly string DEFAULT_JETTY_KEY_PASS = "changeit";
        public static readonly string DEFAULT_JETTY_CERT_ALIAS = "signing";
        public static readonly string DEFAULT_TOMCAT_CERT_ALIAS = "tomcat";
        public static readonly string DEFAULT_EXTERNALCA_CERT_ALIAS = "externalca";
        public static readonly string CA_ALIAS_FOR_PRIMARY = "rootca";
        public static readonly string CA_ALIAS_FOR_SATELLITE = "satelliteca";

        /// <summary>
        /// Follow "cn=name" directly in a distinguished name.
        /// </summary>
        public static readonly string DEFAULT_SERVER_OU_NAME = ", ou=Server, o=Talsario";
        public static readonly string DEFAULT_AUTH_CERT_OU_NAME = ", ou=Authentication, o=Talsario";

        /// <summary>
        /// Services that an activation stops and starts again.
        /// </summary>
        public static readonly string ZMD_SERVICE = "TalsarioAgentService";
        public static readonly string RM_SERVICE = "TalsarioRemoteManagementService";
        public static readonly string JETTY_SERVICE_SHORT_NAME = "TalsarioJettyService";
        public static readonly string PB_SERVICE = "TalsarioPBService";

        public static readonly string DEVICE_RESPONSE_CACHE_KEY = "DEVICE_RESPONSE";
        public static readonly string ELEMENT_NAME_CACHED_DEVICE_RESPONSE_FILEPATH = "CachedRegistrationDeviceResponseFile";
    }
}
