/*
 * Shared status codes, reboot modes and certificate operation states, plus the delegate signatures
 * used for logging, debug dumps and device status reporting. The enums hold no behavior;
 * SetDeviceStatusDelegate is the signature that carries an UpdateStatus together with a
 * StatusMessage.
 */
using System;

namespace Novell.Talsario.SystemUpdate
{
    /// <summary>
    /// Every member has an explicit value from 0 to 17, so the numbers stay fixed if members are
    /// reordered. Several names also appear in StatusMessage with different numbers, for example
    /// AWAITING_REBOOT is 13 here and 34 there, so converting one enum to the other by value gives
    /// the wrong member.
    /// </summary>
    public enum UpdateStatus
    {
        DEBUG                           = 0,
        AWAITING_PERMISSION             = 1,
        PERMISSION_GRANTED              = 2,
        ERROR                           = 3, 
        ABORTED                         = 4,
        UNKNOWN                         = 5,
        ASSIGNED                        = 6,
        INSTALLING                      = 7,
        REMINTING_CA                    = 8,
        PENDING_CERTIFICATE_ACTIVATION  = 9,
        WAITING_FOR_CERTIFICATE         = 10,
        CERTIFICATE_ACTIVATION_FAILED   = 11,
        CERTIFICATE_VERIFICATION_FAILED = 12,
        AWAITING_REBOOT                 = 13,
        REBOOT_STARTED                  = 14,
        REBOOT_CANCELLED                = 15,
        FINISHED_WITH_ERROR             = 16,
        FINISHED                        = 17

    }

    /// <summary>
    /// Values are implicit and start at 0, one per member, so UNKNOWN is 39; inserting a member
    /// renumbers every member after it.
    /// </summary>
    public enum StatusMessage
    {
        INSTALLING_PERCENTAGE = 0,
        REMINTING_CA_PROGRESS,
        PENDING_CERTIFICATE_ACTIVATION,
        WAITING_FOR_CERTIFICATE,
        CERTIFICATE_ACTIVATION_FAILED,
        MULTIPLE_SERVER_CERTIFICATE_FOUND,
        SERVER_CERTIFICATE_NOT_VALID,
        SERVER_CERTIFICATE_NOT_FOUND,
        PRIVATEKEY_FILE_NOT_FOUND,
        KEY_PAIR_VALIDATION_FAILED,
        MULTIPLE_CA_CERTIFICATE_FOUND,
        CA_CERTIFICATE_NOT_FOUND,
        CA_CERTIFICATE_NOT_VALID,
        MSI_INSTALL_ERROR,
        ERROR_GENERIC,
        ERROR_REMINTING_CA,
        ERROR_DISTRIBUTING_CONTENT,
        ERROR_DISTRIBUTING_CONTENT_BLACKOUT_PERIOD,
        ERROR_TALSARIO_HOME_NOT_DEFINED,
        ERROR_CHECKING_PREREQUISITE,
        ERROR_MSI_UNAVAILABLE,
        ERROR_STOPPING_SERVICE,
        ERROR_STOPPING_SERVICE_RETRY,
        ERROR_STARTING_SERVICE,
        ERROR_STOPPING_PROCESS,
        ERROR_STARTING_PROCESS,
        ERROR_DELETING_FILE,
        ERROR_MOVING_FILE,
        ERROR_DURING_INSTALL,
        ERROR_UPDATER_STATUS_MISSING,
        ERROR_APPLYING_PREREQUISITE_UPDATES,
        ERROR_UPDATE_MISSING,
        ERROR_MISSING_CONTENT,
        REBOOT_CANCELLED,
        AWAITING_REBOOT,
        AWAITING_PERMISSION,
        USER_PERMISSION_GRANTED,
        USER_PERMISSION_DENIED,
        FINISHED,
        UNKNOWN
    }

    /// <summary>
    /// Implicit values: SuppressReboot is 0, ForceReboot is 1 and
    /// SuppressRebootWithoutStartServices is 2.
    /// </summary>
    public enum RebootControl
    {
        SuppressReboot = 0,
        ForceReboot,
        SuppressRebootWithoutStartServices
    }

    /// <summary>
    /// Only the first two values are explicit and the rest continue from 1, so GENERATE_CSR_FAILED
    /// is 2 and NEW_CERTIFICATE_UPLOADED is 5.
    /// </summary>
    public enum CertificateOpStatus
    {
        GENERATE_CSR_IN_PROGRESS = 0,
        GENERATE_CSR_COMPLETE = 1,
        GENERATE_CSR_FAILED,
        CREATE_NEW_CERT_COMPLETE,
        CREATE_NEW_CERT_FAILED,
        NEW_CERTIFICATE_UPLOADED
    }


    // Delegates
    public delegate void LogMessageDelegate(UpdateStatus status, string message, string updateUid);
    /// <summary>
    /// Takes the format arguments as a plain array followed by an update id, unlike the params form
    /// in DumpGeneralDebugExceptionDelegate.
    /// </summary>
    public delegate void DumpDebugExceptionDelegate(Exception e, string message, object[] paramArray, string updateUid);
    public delegate void DumpGeneralDebugExceptionDelegate(Exception e, string message, params object[] array);
    public delegate void GeneralDebugMessageDelegate(string message);
    public delegate void DebugMessageDelegate(string message, string updateUid);
    /// <summary>
    /// Reports a status and a message code for one update, with any extra details passed as a
    /// single string; what the bool result means is up to the method supplied.
    /// </summary>
    public delegate bool SetDeviceStatusDelegate(string updateId, UpdateStatus status, StatusMessage message, string statusParams);
}
