/*
 * Carries a numeric Code alongside the message so callers can tell failure kinds apart. The static
 * fields list the codes, grouped in ranges: file renames, service control, database update,
 * arguments, certificate and key checks, and canceled remints. CertificateValidator also compares
 * a child process exit code against ERROR_RETRIEVING_CERTIFICATE, so that value doubles as an exit
 * status.
 */
using System;

namespace Novell.Talsario.CertificateActivator
{
    public class CertificateActivatorException : Exception
    {
        public static int ERROR_CERT_FILE_NOT_FOUND = 1;

        public static int ERROR_CERT_FILE_RENAME_TO_OLD_FAILED = 2;

        public static int ERROR_CERT_FILE_RENAME_TO_ORIG_FAILED = 3;

        public static int ERROR_CREATING_SERVICE = 10;

        public static int ERROR_STOPPING_STARTING_SERVICE = 11;

        public static int ERROR_ROLLBACK = 12;

        public static int ERROR_UPDATING_CERTIFICATE_IN_DB = 15;

        public static int ERROR_MISSING_COMMAND_LINE_ARGS = 20;

        public static int ERROR_INVALID_UPDATE_GUID = 21;

        public static int ERROR_MISSING_ARGS_DISPLAY_HELP = 22;

        public static int ERROR_FAILED_TO_UPDATE_STATUS = 25;

        public static int ERROR_INVALID_REMINTTYPE = 26;

        public static int ERROR_INVALID_ISCAEXPIRED = 27;

        public static int ERROR_SERVER_CERTIFICATE_FILE_NOT_FOUND = 28;

        public static int ERROR_MULTIPLE_CERTIFICATE_FILES_FOUND = 29;

        public static int ERROR_PROVIDED_SERVER_CERTIFICATE_IS_NOT_VALID = 30;

        public static int ERROR_CA_CERTIFICATE_FILE_NOT_FOUND = 31;

        public static int ERROR_PROVIDED_CA_CERTIFICATE_IS_NOT_VALID = 32;

        public static int ERROR_PRIVATE_KEY_FILE_NOT_FOUND = 33;

        public static int ERROR_PRIVATE_KEY_INVALID = 34;

        public static int ERROR_RETRIEVING_PRIVATE_KEY = 35;

        public static int GENERIC_ERROR_PRIVATE_KEY = 36;

        public static int ERROR_RETRIEVING_CERTIFICATE = 37;

        public static int ERROR_CREATING_SERVER_KEYSTORE = 38;

        public static int HOST_NAME_DOES_NOT_MATCH_CA_COMMON_NAME = 39;

        public static int ERROR_GETTING_CANCELED_GUIDS = 51;

        public static int ERROR_CLEANING_UP_CANCELED_REMINTS = 52;

        /// <summary>
        /// Settable after construction; only the constructors that take a code assign it.
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// Leaves Code at its default of 0, which matches none of the listed codes.
        /// </summary>
        public CertificateActivatorException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// No message is passed to the base, so Message falls back to the default text of
        /// Exception.
        /// </summary>
        public CertificateActivatorException(int code)
        {
            Code = code;
        }

        public CertificateActivatorException(int code, string message)
            : base(message)
        {
            Code = code;
        }
    }
}
