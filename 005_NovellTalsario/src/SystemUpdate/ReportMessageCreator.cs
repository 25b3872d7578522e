/*
 * Declares the status vocabulary for system updates: update progress states, certificate operation
 * states, reboot handling modes, and delegates for setting device status and logging messages.
 */
using Novell.Talsario.SystemUpdate;

using log4net;
using Camux;

namespace Novell.Talsario.SystemUpdate
{
	/// <summary>
	/// Members have no explicit values, so their numbers follow declaration order, with DEBUG as 0
	/// and FINISHED as 17.
	/// </summary>
	public enum UpdateStatus
	{
		DEBUG,
		AWAITING_PERMISSION,
		PERMISSION_GRANTED,
		ERROR,
		ABORTED,
		UNKNOWN,
		ASSIGNED,
		INSTALLING,
		REMINTING_CA,
		PENDING_CERTIFICATE_ACTIVATION,
		WAITING_FOR_CERTIFICATE,
		CERTIFICATE_ACTIVATION_FAILED,
		CERTIFICATE_VERIFICATION_FAILED,
		AWAITING_REBOOT,
		REBOOT_STARTED,
		REBOOT_CANCELLED,
		FINISHED_WITH_ERROR,
		FINISHED
	}

	public enum CertificateOpStatus
	{
		GENERATE_CSR_IN_PROGRESS = 0,
		GENERATE_CSR_COMPLETE = 1,
		GENERATE_CSR_FAILED = 2,
		CREATE_NEW_CERT_COMPLETE = 3,
		CREATE_NEW_CERT_FAILED = 4,
		NEW_CERTIFICATE_UPLOADED = 5,
	}

	public delegate bool SetDeviceStatusDelegate(string updateId, UpdateStatus status, StatusMessage message, string statusParams);
	public delegate void LogMessageDelegate(UpdateStatus status, string message, string updateUid);

	public enum RebootControl
	{
		SuppressReboot,
		ForceReboot,
		SuppressRebootWithoutStartServices,
	}
}
