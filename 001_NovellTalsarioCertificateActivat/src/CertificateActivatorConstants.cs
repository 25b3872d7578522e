/*
 * Collects the fixed strings the certificate activator shares: file names, paths rooted at
 * BuildConfig.PREFIX and BuildConfig.CONF_DIR, XML element names with XPath expressions composed
 * from them, a backup extension, a registry location and status flag names. All are static
 * readonly, so the path fields are computed once, when the type is first used, from the
 * BuildConfig values at that moment.
 */
using Novell.Talsario.Resolver;
using System;
using System.IO;

namespace Novell.Talsario.CertificateActivator
{
    internal class CertificateActivatorConstants
    {
        /// <summary>
        /// Standard constants, must not be changed
        /// </summary>
        public static readonly string CA_TYPE_INTERNAL = "Internal";

        public static readonly string CA_TYPE_EXTERNAL = "External";

        public static readonly string AUTO_CSR = "auto";

        /// <summary>
        /// Remint types
        /// Server
        /// External - External CA
        /// Zone
        /// </summary>
        public static readonly string ZONE_REMINT = "Zone";

        /// <summary>
        /// Static readonly fields initialize in textual order, so this must stay above
        /// CA_CERTIFICATE_FILE and KEY_FILE. If it were moved below them, it would still be null
        /// when they run and Path.Combine would throw ArgumentNullException.
        /// </summary>
        public static readonly string REMINT_REPO_PATH = Path.Combine(BuildConfig.PREFIX, "remint-repo");

        /// <summary>
        /// Certificate file name constants
        /// </summary>
        public static readonly string SERVER_CERTIFICATE_FILE_NAME = "server";

        public static readonly string CA_CERTIFICATE_FILE_NAME = "ca.pem";

        /// <summary>
        /// Certificate file paths
        /// </summary>
        public static readonly string CA_CERTIFICATE_FILE = Path.Combine(REMINT_REPO_PATH, CA_CERTIFICATE_FILE_NAME);

        public static readonly string KEY_FILE = Path.Combine(REMINT_REPO_PATH, "key.der");

        /// <summary>
        /// Certificate Activator Service Path
        /// </summary>
        public static readonly string SCHEDULE_FILE = Path.Combine(BuildConfig.CONF_DIR, "CertificateActivator.xml");

        /// <summary>
        /// Post Remint Cleanup Service path
        /// </summary>
        public static readonly string POST_REMINT_CLEANUP_SCHEDULE_FILE = Path.Combine(BuildConfig.CONF_DIR, "PostRemintCleanUp.xml");

        public static readonly string XPATH_EXPRESSION_FOR_UPDATEGUID = "/Remint/UpdateGUID";

        public static readonly string ELEMENT_NAME_POSTREMINT = "PostRemint";

        public static readonly string ELEMENT_NAME_REMINT = "Remint";

        public static readonly string ELEMENT_NAME_CERT_CLEANUP_SCHEDULE = "CertCleanUpSchedule";

        public static readonly string ELEMENT_NAME_OLDCACERTIFICATE = "OldCACertificate";

        public static readonly string ELEMENT_NAME_CURRENT_CA_CERT = "CurrentCACert";

        /// <summary>
        /// Composed from the element names above, giving "/Remint/CurrentCACert". If
        /// ELEMENT_NAME_REMINT were declared after this line, it would be null here and the
        /// concatenation would silently yield "//CurrentCACert".
        /// </summary>
        public static readonly string XPATH_EXPRESSION_FOR_CURRENTCACERT = "/" + ELEMENT_NAME_REMINT + "/" + ELEMENT_NAME_CURRENT_CA_CERT;

        public static readonly string XPATH_EXPRESSION_FOR_CERTCLEANUPSCHEDULE = "/" + ELEMENT_NAME_REMINT + "/" + ELEMENT_NAME_CERT_CLEANUP_SCHEDULE;

        public static readonly string BACKUP_EXTENSION = ".zbak";

        /// <summary>
        /// The doubled backslashes are escapes, so the stored key has single separators. It pairs
        /// with IS_EXTERNAL_CA_REGISTRY_VALUE, the value name read under that key.
        /// </summary>
        public static readonly string IS_EXTERNAL_CA_REGISTRY_KEY = "HKEY_LOCAL_MACHINE\\Software\\Novell\\ZCM";

        public static readonly string IS_EXTERNAL_CA_REGISTRY_VALUE = "CAIsExternal";

        public static readonly string PARTIAL_ACTIVATION_COMPLETED = "partialActivationCompleted";

        public static readonly string EXTERNAL_REMINT_IN_PROGRESS = "externalRemintInProgress";

        public static readonly string COMMANDLINE_DELIMITER = "@123#";
    }
}
