using System;

namespace Novell.Talsario.SystemUpdate
{
    /// <summary>
    /// Names are the status contract; values are positional, so inserting members shifts the
    /// numbers of all later entries.
    /// </summary>
    public enum UpdateStatus
    {
        
        /// <summary>
        /// DEBUG
        /// </summary>
        DEBUG,

        /// <summary>
        /// Update is waiting for the device user to grant updater permissions.
        /// </summary>
        AWAITING_PERMISSION,

        /// <summary>
        /// Updater permissions have been granted to the device user.
        /// </summary>
        PERMISSION_GRANTED,

        /// <summary>
        /// There was an error during the update process.
        /// </summary>
        ERROR,

        /// <summary>
        /// The update was aborted by the user.
        /// </summary>
        ABORTED,

        /// <summary>
        /// Unknown
        /// </summary>
        UNKNOWN,

        /// <summary>
        /// Update has been sent to agent.
        /// </summary>
        ASSIGNED,

        /// <summary>
        /// The update process is still running.
        /// </summary>
        INSTALLING,

        REMINTING_CA,

        PENDING_CERTIFICATE_ACTIVATION,

        WAITING_FOR_CERTIFICATE,

        CERTIFICATE_ACTIVATION_FAILED,

        CERTIFICATE_VERIFICATION_FAILED,

        AWAITING_REBOOT,

        REBOOT_STARTED,

        REBOOT_CANCELLED,

        /// <summary>
        /// The update process finished with one or more errors.
        /// </summary>
        FINISHED_WITH_ERROR,
        
        /// <summary>
        /// The update finished successfully.
        /// </summary>
        FINISHED,

        /// <summary>
        /// Written by the standalone updater; None is no status yet.
        /// </summary>
        FailedAndCleanupCompleted,
        StatusInfo,
        INFORMATION,
        FAILURE,
        None
    }

    /// <summary>
    /// Explicit values because these numbers are exchanged as integers.
    /// </summary>
    public enum RebootControl
    {
        SuppressReboot = 0,
        ForceReboot = 1,
        SuppressRebootWithoutStartServices = 2
    }

    /// <summary>
    /// Positional values as well; add new messages at the end to keep existing numbers stable.
    /// </summary>
    public enum StatusMessage
    {
        INSTALLING_PERCENTAGE,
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
        UNKNOWN,
        None
    }

    public enum CertificateOpStatus
    {
        GENERATE_CSR_IN_PROGRESS,
        GENERATE_CSR_COMPLETE,
        GENERATE_CSR_FAILED,
        CREATE_NEW_CERT_COMPLETE,
        CREATE_NEW_CERT_FAILED,
        NEW_CERTIFICATE_UPLOADED,
    }

    /// <summary>
    /// statusParams carries message-specific detail such as a percentage for INSTALLING_PERCENTAGE.
    /// </summary>
    public delegate bool SetDeviceStatusDelegate(String updateId, UpdateStatus status, StatusMessage message, String statusParams);
    public delegate void LogMessageDelegate(UpdateStatus status, String message, String updateUid);
    public delegate void DebugMessageDelegate(String message, String updateUid);
    public delegate void GeneralDebugMessageDelegate(String message);
    public delegate void DumpDebugExceptionDelegate(Exception e, String message, Object[] paramArray, String updateUid);
    public delegate void DumpGeneralDebugExceptionDelegate(Exception e, String message, params Object[] array);
}
