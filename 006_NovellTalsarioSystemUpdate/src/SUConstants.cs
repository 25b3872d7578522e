/*
 * Holds the negative result codes and fixed component names shared by the update tools.
 */
namespace Novell.Talsario.SystemUpdate
{
    public class SUConstants
    {
        /// <summary>
        /// Codes run from -8 to -1 with no gaps. Because they are const, they are copied into
        /// calling assemblies at build time.
        /// </summary>
        public const int RETURN_VALUE_CERTIFICATE_ACTIVATION_PENDING = -8;
        public const int RETURN_VALUE_UPDATER_FILES_MISSING = -7;
        public const int RETURN_VALUE_PRE_REQ_CHECK_FAILED = -6;
        public const int RETURN_VALUE_TALSARIO_HOME_UNDEFINED = -5;
        public const int RETURN_VALUE_USER_ABORTED = -4;
        public const int RETURN_VALUE_REBOOT_INITIATED = -3;
        public const int RETURN_VALUE_REBOOT_NEEDED = -2;
        public const int RETURN_VALUE_UNKNOWN_ERROR = -1;

        public const string COMPONENT_ZENUPDATER = "ZENUpdater";
        public const string COMPONENT_STANDALONEUPDATER = "StandaloneUpdater";
        public const string COMPONENT_CERTIFICATEACTIVATOR = "CertificateActivator";
    }
}
