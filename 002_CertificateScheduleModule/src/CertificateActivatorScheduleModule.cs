/*
 * Schedules and runs certificate activation, verification and post-remint cleanup from an agent
 * module. On each refresh of a device session, the singleton module clears its earlier schedules
 * and reads the remint XML file from the config directory, or the cleanup file if the remint file
 * is absent. It packs the values it finds into a dictionary and adds a schedule for each event ID.
 * When a schedule fires, the handler that Start registered gets that dictionary back. It then
 * either builds a command line and launches the activator or configure executable, or removes the
 * old CA certificate from the certificate stores and deletes the cleanup file. Start must run
 * before Stop, because Stop unregisters the handler instance that Start created.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;


using Novell.Talsario.Zmd;
using Novell.Talsario.Tess.Scheduler;
using Novell.Talsario.Zmd.Refresh;
using Novell.Talsario.Tess.EventSystem;
using CertificateScheduleModule.Utilities;

namespace CertificateScheduleModule
{
	/// <summary>
	/// Holds the keys, file paths, element names and XPath expressions shared by the refresh code
	/// that stores the schedule data and the callback that reads it back.
	/// </summary>
	class CertificateActivatorModuleConstants
	{
		/// <summary>
		/// Compared without regard to case in both Refresh and EventCallBack, and only a match
		/// causes the remint mode to be read and passed on.
		/// </summary>
		public static readonly string CA_TYPE_EXTERNAL = "External";

		/// <summary>
		/// Dictionary keys: Refresh stores each file value under one of these keys and
		/// EventCallBack looks it up under the same key, so renaming only one side would leave that
		/// value null in the callback.
		/// </summary>
		public static readonly string SYSTEM_UPDATE_GUID = "SYSTEM_UPDATE_GUID";
		public static readonly string ALT_HOST_NAMES = "ALT_HOST_NAMES";
		public static readonly string CA_TYPE = "CA_TYPE";
		public static readonly string REMINT_TYPE = "REMINT_TYPE";
		public static readonly string COMMON_NAME = "COMMON_NAME";
		public static readonly string REMINT_MODE = "REMINT_MODE";
		public static readonly string ZONE_CA_EXPIRED = "ZONE_CA_EXPIRED";
		public static readonly string OLD_CA_CERTIFICATE = "OLD_CA_CERTIFICATE";

		/// <summary>
		/// Refresh adds the activation and verification schedules only while this file exists, and
		/// the callback checks it again before it launches anything.
		/// </summary>
		public static readonly string SCHEDULE_FILE = Path.Combine(PathConfig.CONF_DIR, "CertificateActivator.xml");
		/// <summary>
		/// Refresh reads this file only when SCHEDULE_FILE is absent, and the cleanup callback
		/// deletes it after it has run.
		/// </summary>
		public static readonly string POST_REMINT_CLEANUP_SCHEDULE_FILE = Path.Combine(PathConfig.CONF_DIR, "PostRemintCleanUp.xml");

		public static readonly string ELEMENT_NAME_REMINT = "Remint";
		public static readonly string ELEMENT_NAME_POSTREMINT = "PostRemint";
		public static readonly string ELEMENT_NAME_UPDATEGUID = "UpdateGUID";
		public static readonly string ELEMENT_NAME_ALTHOSTNAMES = "AltHostNames";
		public static readonly string ELEMENT_NAME_SCHEDULE = "Schedule";
		public static readonly string ELEMENT_NAME_CATYPE = "CAType";
		public static readonly string ELEMENT_NAME_REMINTTYPE = "RemintType";
		public static readonly string ELEMENT_NAME_HAS_CA_EXPIRED = "ZoneCAExpired";
		public static readonly string ELEMENT_NAME_COMMONNAME = "CommonName";
		public static readonly string ELEMENT_NAME_REMINTMODE = "RemintMode";
		public static readonly string ELEMENT_NAME_OLDCACERTIFICATE = "OldCACertificate";
		public static readonly string ELEMENT_NAME_CERT_CLEANUP_SCHEDULE = "CertCleanUpSchedule";

		/// <summary>
		/// Each expression is an absolute path under the root Remint element, for example
		/// "/Remint/UpdateGUID". The paths carry no namespace prefix, so they match the unprefixed
		/// child elements.
		/// </summary>
		public static readonly string XPATH_EXPRESSION_FOR_UPDATEGUID = "/" + ELEMENT_NAME_REMINT + "/" + ELEMENT_NAME_UPDATEGUID;
		public static readonly string XPATH_EXPRESSION_FOR_ALTHOSTNAMES = "/" + ELEMENT_NAME_REMINT + "/" + ELEMENT_NAME_ALTHOSTNAMES;
		public static readonly string XPATH_EXPRESSION_FOR_CATYPE = "/" + ELEMENT_NAME_REMINT + "/" + ELEMENT_NAME_CATYPE;
		public static readonly string XPATH_EXPRESSION_FOR_REMINTTYPE = "/" + ELEMENT_NAME_REMINT + "/" + ELEMENT_NAME_REMINTTYPE;
		public static readonly string XPATH_EXPRESSION_FOR_HASCAEXPIRED = "/" + ELEMENT_NAME_REMINT + "/" + ELEMENT_NAME_HAS_CA_EXPIRED;
		public static readonly string XPATH_EXPRESSION_FOR_COMMONNAME = "/" + ELEMENT_NAME_REMINT + "/" + ELEMENT_NAME_COMMONNAME;
		public static readonly string XPATH_EXPRESSION_FOR_REMINTMODE = "/" + ELEMENT_NAME_REMINT + "/" + ELEMENT_NAME_REMINTMODE;
		/// <summary>
		/// Unlike the expressions above, this one is rooted at PostRemint and is read from the
		/// cleanup file.
		/// </summary>
		public static readonly string XPATH_EXPRESSION_FOR_OLDCACERTIFICATE = "/" + ELEMENT_NAME_POSTREMINT + "/" + ELEMENT_NAME_OLDCACERTIFICATE;



		public static readonly string CERTIFICATE_ACTIVATOR_EXE_NAME = "CertificateActivator.exe";
		public static readonly string CERTIFICATE_ACTIVATOR_CONFIGUREACTION_NAME = "ActivateCertificate";
		/// <summary>
		/// Stands in for spaces in a multi-word common name, so "Web Server" becomes
		/// "Web@123#Server" and stays one space-free token on the launched command line.
		/// </summary>
		public static readonly string COMMANDLINE_DELIMITER = "@123#";
	}

	/// <summary>
	/// Receives the scheduler events for all three event IDs and turns each event into either a
	/// process launch or a certificate cleanup.
	/// </summary>
	public class CertificateActivatiorScheduleHandler : IEventCallBack
	{


		public void EventCallBack(string eventID, Object session, Object eventData, Object consumerData, bool isBlackOut)
		{

			ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "EventCallBack has been triggered, eventID :" + eventID);
			// eventData is the dictionary that Refresh passed to addSchedule, cast back to its
			// original type.
			Dictionary<object, object> data = (Dictionary<object, object>)eventData;
			Object obj = null;

			// Routing uses StartsWith, so any ID that begins with the activation or verification
			// prefix takes this branch.
			if (eventID.StartsWith("VerifyCertificateEvent") || eventID.StartsWith("ActivateCertificateEvent"))
			{

				// The file is checked again when the event fires. If it was removed after the
				// schedule was added, nothing is launched.
				if(File.Exists(CertificateActivatorModuleConstants.SCHEDULE_FILE))
				{

					bool checkCertificate = false;
					string updateGUID = null;
					string altHostNames = null;
					string CAtype = null;
					string remintType = null;
					string zoneCAExpired = null;
					string commonName = null;
					string RemintMode = null;
					string httpProxy = null;
					// A key may be absent or may hold null, because GetValueFromScheduleFile
					// returns null for a missing element. The local then stays null, and
					// LaunchActivator either leaves that value out or appends it as empty text.
					if (data.TryGetValue(CertificateActivatorModuleConstants.SYSTEM_UPDATE_GUID, out obj))
					{
						updateGUID = (string)obj;
					}
					if (data.TryGetValue(CertificateActivatorModuleConstants.ALT_HOST_NAMES, out obj))
					{
						altHostNames = (string)obj;
					}
					if (data.TryGetValue(CertificateActivatorModuleConstants.CA_TYPE, out obj))
					{
						CAtype =  (string)obj;
						// Remint mode is read only for the external CA type, mirroring Refresh,
						// which stores it only in that case.
						if(CertificateActivatorModuleConstants.CA_TYPE_EXTERNAL.Equals(CAtype, StringComparison.OrdinalIgnoreCase))
						{
							if (data.TryGetValue(CertificateActivatorModuleConstants.REMINT_MODE, out obj))
							{
								RemintMode = (string)obj;
							}
						}
					}
					if (data.TryGetValue(CertificateActivatorModuleConstants.REMINT_TYPE, out obj))
					{
						remintType = (string)obj;
					}
					if (data.TryGetValue(CertificateActivatorModuleConstants.ZONE_CA_EXPIRED, out obj))
					{
						zoneCAExpired = (string)obj;
					}
					if (data.TryGetValue(CertificateActivatorModuleConstants.COMMON_NAME, out obj))
					{
						commonName = (string)obj;
						// The name is split on space and tab. "A B" gives two parts, so its spaces
						// are swapped for the delimiter, while a single word gives one part and
						// stays unchanged. Only spaces are replaced, so tabs count toward the
						// split but remain in the text.
						if(commonName != null)
						{
							char[] delimiters = new char[] { ' ', '\t' };
							string [] parts = commonName.Split(delimiters);
							if(parts.Length > 1 )
							{
								commonName =  commonName.Replace(" ", CertificateActivatorModuleConstants.COMMANDLINE_DELIMITER);
							}
						}
					}
					// The proxy is read when the event fires rather than stored in the schedule
					// data, and only the Windows command line uses it.
					httpProxy = CertificateScheduleModule.Utilities.Utilities.getConfiguredProxyString(); 

					ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "EventCallBack has been triggered to start certificate activation, eventID: "+eventID);
					// This test is an exact match, while the routing above used StartsWith. Only
					// the verification event ID itself adds the check-certificate switch, and the
					// activation event launches without it.
					if (eventID.Equals("VerifyCertificateEvent"))
					{

						checkCertificate = true;
					}
					// The return code from LaunchActivator is not checked here; the outcome shows
					// up only in its log lines.
					LaunchActivator(CertificateScheduleModule.Utilities.Utilities.getDeviceType(),updateGUID, altHostNames, checkCertificate, CAtype, remintType, zoneCAExpired, commonName, RemintMode, httpProxy);

					ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Activator is launched");
				}
				else
				{
					ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Activator could not be launched since "+CertificateActivatorModuleConstants.SCHEDULE_FILE+" is not present");
				}
		
			}

			else if (eventID.StartsWith("PostRemintCleanUpEvent"))
			{

				if(File.Exists(CertificateActivatorModuleConstants.POST_REMINT_CLEANUP_SCHEDULE_FILE))
				{
					string oldCaCert = null;
					// The value of the PostRemint/OldCACertificate element, passed unchanged to
					// each store removal below.
					if (data.TryGetValue(CertificateActivatorModuleConstants.OLD_CA_CERTIFICATE, out obj))
					{
						oldCaCert = (string)obj;
					}

					ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Post Remint CleanUp Activation is launched...");
					try
					{
						// If building the certificate object or reading its serial number throws,
						// the outer catch logs the error and no store is touched. The finally
						// still deletes the cleanup file in that case.
						X509Certificate2 oldX509Cert = CertificateScheduleModule.Utilities.Utilities.GetX509Certificate2Object(oldCaCert);
						ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Old CA Cert : SerialNumber=" + oldX509Cert.SerialNumber);

						//Remove old CA cert from zenCACertStore
						bool isPrimaryServer = CertificateScheduleModule.Utilities.Utilities.IsRunningOnPrimaryServer;
						// The first store is cleared only on a primary server, while the other two
						// removals are tried on every device.
						if (isPrimaryServer)
						{
							// Each removal has its own try block, so a failure in one store is
							// logged and the next store is still tried.
							try
							{
								ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Deleting cert from zenCACertStore...");
								int response = CertificateScheduleModule.Utilities.Utilities.removeCertFromZENcaCertStore(oldCaCert);
								ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "zenCACertStore Cert Deletion call Exit Code: "+response);
							}
							catch (Exception e)
							{
								ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Exception deleting cert from zenCACertStore. Exception: "+e.Message);
							}
						}
						//Remove from MachineStore
						try
						{
							ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Deleting cert from MachineStore...");
							CertificateScheduleModule.Utilities.Utilities.removeCertFromMachineStore(oldCaCert);
						}
						catch (Exception e)
						{
							ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Exception deleting cert from MachineStore. Exception: "+e.Message);
						}

						//Remove from ZEUScaTrustStore
						try
						{
							ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Deleting cert from ZEUScaTrustStore...");
							int response = CertificateScheduleModule.Utilities.Utilities.removeCertFromZEUScaTrustStore(oldCaCert);
							ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "ZEUScaTrustStore Cert Deletion call Exit Code: "+response);
						}
						catch (Exception e)
						{
							ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Exception deleting cert from ZEUScaTrustStore. Exception: "+e.Message);
						}
					}
					catch (Exception e)
					{
						ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Exception occured during Post Remint CleanUp Activity. Exception: "+e.Message);
					}
					finally
					{
						try
						{
							// Runs whatever happened above, so the cleanup is tried only once: on
							// the next refresh the file is gone and Refresh adds no cleanup
							// schedule.
							System.IO.File.Delete(CertificateActivatorModuleConstants.POST_REMINT_CLEANUP_SCHEDULE_FILE);
						}
						catch (Exception e)
						{
							ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Error deleting "+CertificateActivatorModuleConstants.POST_REMINT_CLEANUP_SCHEDULE_FILE+". Exception: "+e.Message);
						}
					}

				}
				else
				{
					ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Activator could not be launched since "+CertificateActivatorModuleConstants.POST_REMINT_CLEANUP_SCHEDULE_FILE+" is not present");
				}
			}
			else
			{
				// Unknown IDs are only logged, and no file or process is touched.
				ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "Unknown EventID: "+eventID);
			}
		}

		/// <summary>
		/// Builds the command line for the device type and runs it, returning the process exit
		/// code. Primary servers get -D style properties for the configure action; Windows devices
		/// get the activator switches, including alt host names and proxy; a switch whose value is
		/// missing is left out. On primary servers null values are appended as empty text.
		/// </summary>
		public int LaunchActivator(DeviceType deviceType, string updateGUID, string altHostNames, bool checkCertificate, string CAtype, string remintType, string zoneCAExpired, string commonName, string RemintMode, string httpProxy)
		{
			string activatorExecutable = null;
			StringBuilder args = new StringBuilder();
			switch (deviceType)
			{
			case DeviceType.PRIMARY:
				activatorExecutable = CertificateScheduleModule.Utilities.Utilities.getConfigureExecutable();

				// On a primary server the GUID, CA type, remint type and expiry properties are
				// always emitted. Only the remint mode, common name and check flag below depend on
				// their values.
				args.Append(" -c ").Append(CertificateActivatorModuleConstants.CERTIFICATE_ACTIVATOR_CONFIGUREACTION_NAME)
					.Append(" -Dsuguid=" + updateGUID)
					.Append(" -DcaType=" + CAtype)
					.Append(" -DremintType=" + remintType)
					.Append(" -DcaExpired=" + zoneCAExpired);
				if (!String.IsNullOrEmpty(RemintMode))
				{
					args.Append(" -Drmode=" + RemintMode);
				}
				if(!String.IsNullOrEmpty(commonName))
				{
					args.Append(" -Dcn=" + commonName);
				}
				if (checkCertificate)
					args.Append(" -DcheckCert=true");

				break;
			case DeviceType.WINDOWS:
				activatorExecutable = CertificateScheduleModule.Utilities.Utilities.getActivatorExecutable();

				// Unlike the switches that follow, -g is appended even when the GUID is null or
				// empty.
				args.Append(" -s")
					.Append(" -g " + updateGUID);
				if (!String.IsNullOrEmpty(altHostNames))
					args.Append(" -a " + altHostNames);
				if (!String.IsNullOrEmpty(CAtype))
					args.Append(" -catype " + CAtype);
				if (!String.IsNullOrEmpty(remintType))
					args.Append(" -reminttype " + remintType);
				if (!String.IsNullOrEmpty(zoneCAExpired))
					args.Append(" -caexpired " + zoneCAExpired);
				if (!String.IsNullOrEmpty(RemintMode))
				{
					args.Append(" -rmode " + RemintMode);
				}
				if(!String.IsNullOrEmpty(commonName))
				{
					// The callback has already replaced the spaces in commonName with the
					// delimiter, so the name arrives as one token.
					args.Append(" -cn " + commonName);
				}
				if(!String.IsNullOrEmpty(httpProxy))
				{
					args.Append(" -p "+httpProxy);
				}
				if (checkCertificate)
					args.Append(" -checkCert");

				break;

			// Any other device type leaves the executable null and the arguments empty, and the
			// launch below still runs.
			default:
				break;
			}
			
			
			ZenLogger.DebugAlways(null, CertificateActivatorScheduleModule.Name, "Launching :" + activatorExecutable+ " Arguments :"+args);
			// The exit code from launchProcess is logged and returned unchanged to the caller.
			int returnCode = CertificateScheduleModule.Utilities.Utilities.launchProcess(activatorExecutable, args.ToString());
			ZenLogger.DebugAlways(null, CertificateActivatorScheduleModule.Name, "Return Code :" + returnCode);
			return returnCode;
		}
	}

	/// <summary>
	/// Singleton agent module that, in Start, registers itself as a refresh handler and registers
	/// one handler for the three event IDs. It rebuilds the schedules from the schedule files on
	/// each device refresh.
	/// </summary>
	public class CertificateActivatorScheduleModule : IModule, IRefreshHandler
	{
		/// <summary>
		/// Created eagerly, and the constructor is private. Instance is the only way to reach this
		/// object, and Start registers this same object as the refresh handler.
		/// </summary>
		private static CertificateActivatorScheduleModule _instance = new CertificateActivatorScheduleModule();

		private const string name = "CertificateActivatorModule";

		public static readonly string RefreshHandlerName = "CertificateSchedulerRefreshHandler";
		public const string ACTIVATE_CERTIFICATE_EVENT_ID = "ActivateCertificateEvent";
		public const string VERIFY_CERTIFICATE_EVENT_ID = "VerifyCertificateEvent";
		public const string POST_REMINT_CLEANUP_EVENT_ID = "PostRemintCleanUpEvent";

		/// <summary>
		/// These hold the IDs returned by addSchedule, which are only logged. Refresh removes
		/// schedules by event ID, not by these values.
		/// </summary>
		private long activationScheuleId;
		private long verificationScheduleId;
		private long postRemintCleanUpScheduleId;
		private ModuleStatus _moduleStatus;
		private CertificateActivatiorScheduleHandler scheduleHandler;

		public char GenerateChar(Random rng)
		{
			// Random.Next excludes its upper bound, so the value falls between 65 and 90
			// inclusive, which casts to an uppercase letter A through Z.
			return (char)(rng.Next(65, 66 + 25));
		}

		/// <summary>
		/// Returns length random uppercase letters, or an empty string when length is 0. Refresh
		/// uses it to replace the UniqueID text with a string of the same length.
		/// </summary>
		public string GenerateString(Random rng, int length)
		{
			char[] captchaChar = new char[length];
			for (int i = 0; i < length; i++)
			{
				captchaChar[i] = GenerateChar(rng);
			}
			return new string(captchaChar);
		}

		private CertificateActivatorScheduleModule()
		{
		}

		public static CertificateActivatorScheduleModule Instance
		{
			get
			{
				return _instance;
			}
		}

		public void Cleanup()
		{
		}

		public void Initialize()
		{
			// Start sets the status again on its own, so the status still reaches Running if
			// Initialize is skipped.
			ModuleStatus = ModuleStatus.Initialized;
		}

		public string[] ModuleDependencies
		{
			get
			{
				return new string [] { } ;
			}
		}

		public string ModuleDescription
		{
			get
			{
				return "Adds a schedule to perform TalsaRio certificate activities";
			}
		}

		public string ModuleId
		{
			get
			{
				return "com.novell.talsario.module.certificateScheduleModule";
			}
		}

		public string ModuleName
		{
			get
			{
				return "Certificate Scheduler Module";
			}
		}

		[XmlIgnore] // only interested in the moduleId
		public ModuleStatus ModuleStatus
		{
			get
			{
				return _moduleStatus;
			}

			// The setter is private, so only Initialize, Start and Stop change the status.
			private set
			{
				_moduleStatus = value;
			}
		}


		public void Start()
		{
			// Logs the status as it stands before Start changes it.
			ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "[CertificateScheduleModule_DEBUG]" + ModuleStatus.ToString() + "[CertificateScheduleModule_DEBUG]");

			// Registers for the "GeneralRefresh" type only, so Refresh runs for that refresh type
			// alone.
			RefreshManager.RegisterRefreshHandler(CertificateActivatorScheduleModule.Instance, new string[] { "GeneralRefresh" });

			// One handler instance serves all three registrations. Stop unregisters that same
			// field, so Stop depends on Start having run first.
			scheduleHandler = new CertificateActivatiorScheduleHandler();
			EventManager.Register(ACTIVATE_CERTIFICATE_EVENT_ID, null, scheduleHandler, null);
			EventManager.Register(VERIFY_CERTIFICATE_EVENT_ID, null, scheduleHandler, null);
			EventManager.Register(POST_REMINT_CLEANUP_EVENT_ID, null, scheduleHandler, null);

			ModuleStatus = ModuleStatus.Initialized;
			// The status passes through Initialized and ends at Running.
			ModuleStatus = ModuleStatus.Running;
		}

		public ModuleStopResponse Stop(ModuleStopReason reason)
		{
			// The status is Unloading while the handlers are unregistered and Stopped afterwards,
			// and Stop always reports Stopped.
			ModuleStatus = ModuleStatus.Unloading;
			RefreshManager.UnregisterRefreshHandler(CertificateActivatorScheduleModule.Instance);
			EventManager.Unregister(ACTIVATE_CERTIFICATE_EVENT_ID, scheduleHandler);
			EventManager.Unregister(VERIFY_CERTIFICATE_EVENT_ID, scheduleHandler);
			EventManager.Unregister(POST_REMINT_CLEANUP_EVENT_ID, scheduleHandler);
			ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "[CertificateScheduleModule_DEBUG]" + ModuleStatus.ToString() + "[CertificateScheduleModule_DEBUG]");

			ModuleStatus = ModuleStatus.Stopped;
			ZenLogger.Debug(null, CertificateActivatorScheduleModule.Name, "[CertificateScheduleModule_DEBUG]" + ModuleStatus.ToString() + "[CertificateScheduleModule_DEBUG]");

			return ModuleStopResponse.Stopped;
		}

		public static string Name 
		{
			get { return name; }
		}


		string[] IRefreshHandler.GetRefreshDependencies(string refreshType)
		{
			// A primary server has no refresh dependency. On any other device this refresh is
			// ordered after AuthSatelliteRefreshHandler.
			if (CertificateScheduleModule.Utilities.Utilities.IsRunningOnPrimaryServer)
				return null;
			return new string[] { "AuthSatelliteRefreshHandler" };
		}

		/// <summary>
		/// Only device sessions change anything. Other sessions get Success and the existing
		/// schedules stay as they are.
		/// </summary>
		public RefreshResult Refresh(Session session, RefreshContext context, RefreshResults results) 
		{

			RefreshResult toReturn = new RefreshResult();
			toReturn.Code = RefreshCode.Success;

			if (session.IsDeviceSession)
			{
				// Schedules are cleared before any file is read, so each refresh rebuilds from the
				// current files. If neither file exists, none of the three schedules remains.
				Scheduler.Instance.removeSchedules(VERIFY_CERTIFICATE_EVENT_ID);
				Scheduler.Instance.removeSchedules(ACTIVATE_CERTIFICATE_EVENT_ID);
				Scheduler.Instance.removeSchedules(POST_REMINT_CLEANUP_EVENT_ID);

				// The activation file takes precedence: while it exists, the cleanup file is not
				// read even if it is also present.
				if (File.Exists(CertificateActivatorModuleConstants.SCHEDULE_FILE))
				{
					string schedule = null;
					try
					{
						XmlDocument scheduleDoc = XPathUtil.getDocument(CertificateActivatorModuleConstants.SCHEDULE_FILE);

						Dictionary<object, object> data = new Dictionary<object, object>();
						// A missing element is stored as null. Each key is added only once per
						// refresh, so Dictionary.Add does not meet a duplicate key.
						data.Add(CertificateActivatorModuleConstants.SYSTEM_UPDATE_GUID, GetValueFromScheduleFile(scheduleDoc, CertificateActivatorModuleConstants.XPATH_EXPRESSION_FOR_UPDATEGUID));
						data.Add(CertificateActivatorModuleConstants.ALT_HOST_NAMES, GetValueFromScheduleFile(scheduleDoc, CertificateActivatorModuleConstants.XPATH_EXPRESSION_FOR_ALTHOSTNAMES));
						string CAType = GetValueFromScheduleFile(scheduleDoc, CertificateActivatorModuleConstants.XPATH_EXPRESSION_FOR_CATYPE);
						data.Add(CertificateActivatorModuleConstants.CA_TYPE, CAType);
						string remintType = GetValueFromScheduleFile(scheduleDoc, CertificateActivatorModuleConstants.XPATH_EXPRESSION_FOR_REMINTTYPE);
						data.Add(CertificateActivatorModuleConstants.REMINT_TYPE, remintType);
						string zoneCAExpired = GetValueFromScheduleFile(scheduleDoc, CertificateActivatorModuleConstants.XPATH_EXPRESSION_FOR_HASCAEXPIRED);
						data.Add(CertificateActivatorModuleConstants.ZONE_CA_EXPIRED, zoneCAExpired);
						if(CertificateActivatorModuleConstants.CA_TYPE_EXTERNAL.Equals(CAType, StringComparison.OrdinalIgnoreCase))
						{
							data.Add(CertificateActivatorModuleConstants.REMINT_MODE, GetValueFromScheduleFile(scheduleDoc, CertificateActivatorModuleConstants.XPATH_EXPRESSION_FOR_REMINTMODE));
						}
						data.Add(CertificateActivatorModuleConstants.COMMON_NAME, GetValueFromScheduleFile(scheduleDoc, CertificateActivatorModuleConstants.XPATH_EXPRESSION_FOR_COMMONNAME));


						// The expression becomes "/Remint/CertActivationSchedule/ns:Schedule"
						// through GetRemintScheduleString.
						schedule = GetRemintScheduleString(scheduleDoc, "CertActivationSchedule");
						if (schedule != null && schedule != "")
						{
							// Gives the schedule a fresh UniqueID. For "<UniqueID>abc</UniqueID>"
							// at position 0, skipping the 10-character tag sets index to 10 and
							// index2 is 13. uniqueId is then "abc", which three random letters
							// replace. Replace changes every occurrence of that text in the
							// schedule, not only the one inside the tag.
							int index = schedule.LastIndexOf("<UniqueID>");
							if (index >= 0)
							{
								int index2 = schedule.LastIndexOf("</UniqueID>");
								index += 10;
								string uniqueId = schedule.Substring(index, index2 - index);
								Random rnd = new Random();
								string rndString = GenerateString(rnd, index2 - index);
								schedule = schedule.Replace(uniqueId, rndString);
							}

							// The activation and verification schedules share this same data
							// dictionary instance.
							activationScheuleId = Scheduler.Instance.addSchedule(ACTIVATE_CERTIFICATE_EVENT_ID
									, null
									, schedule
									, data);

							ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "Schedule :" + schedule);
							ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "Schedule ID for ACTIVATE_CERTIFICATE_EVENT_ID is :" + activationScheuleId);
						}
						else
						{
							ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "CertActivationSchedule not present");
						}

						// The verification schedule is added as read, without the UniqueID
						// replacement.
						schedule = GetRemintScheduleString(scheduleDoc, "CertVerificationSchedule");
						if (schedule != null && schedule != "")
						{
							verificationScheduleId = Scheduler.Instance.addSchedule(VERIFY_CERTIFICATE_EVENT_ID
									, null
									, schedule
									, data);

							ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "Schedule :" + schedule);
							ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "Schedule ID for VERIFY_CERTIFICATE_EVENT_ID is :" + verificationScheduleId);
						}
						else
						{
							ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "CertVerificationSchedule not present");
						}
					}
					catch (Exception e)
					{
						// we ignore errors to leave the device in a good state
						toReturn.Code = RefreshCode.Failure;
						// Only this branch marks the refresh as failed. Errors on the cleanup path
						// below are only logged, and the result stays Success.
						toReturn.Message = e.Message;
						ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "Error adding Activation/Verification schedule to agent scheduler : "+e);
					}
				}
				else if(File.Exists(CertificateActivatorModuleConstants.POST_REMINT_CLEANUP_SCHEDULE_FILE))
				{
					//PostRemintCleanUp Schedule
					string schedule = null;
					try
					{
						XmlDocument scheduleDoc = XPathUtil.getDocument(CertificateActivatorModuleConstants.POST_REMINT_CLEANUP_SCHEDULE_FILE);

						Dictionary<object, object> data = new Dictionary<object, object>();
						// The old CA certificate is the only value the cleanup schedule carries.
						data.Add(CertificateActivatorModuleConstants.OLD_CA_CERTIFICATE, GetValueFromScheduleFile(scheduleDoc, CertificateActivatorModuleConstants.XPATH_EXPRESSION_FOR_OLDCACERTIFICATE));

						schedule = GetPostRemintScheduleString(scheduleDoc, CertificateActivatorModuleConstants.ELEMENT_NAME_CERT_CLEANUP_SCHEDULE);
						if (schedule != null && schedule != "")
						{
							// The same UniqueID replacement as for the activation schedule, with
							// the same length rule.
							int index = schedule.LastIndexOf("<UniqueID>");
							if (index >= 0)
							{
								int index2 = schedule.LastIndexOf("</UniqueID>");
								index += 10;
								string uniqueId = schedule.Substring(index, index2 - index);
								Random rnd = new Random();
								string rndString = GenerateString(rnd, index2 - index);
								schedule = schedule.Replace(uniqueId, rndString);
							}

							postRemintCleanUpScheduleId = Scheduler.Instance.addSchedule(POST_REMINT_CLEANUP_EVENT_ID
									, null
									, schedule
									, data);

							ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "Schedule :" + schedule);
							ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "Schedule ID for POST_REMINT_CLEANUP_EVENT_ID is :" + postRemintCleanUpScheduleId);
						}
						else
						{
							ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "CertCleanUpSchedule not present");
						}
					}
					catch (Exception e)
					{
						// we ignore errors to leave the device in a good state
						ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "Error adding post remint cleanup schedule to agent scheduler : "+e);
					}
				}
				else
				{
					// Because of the earlier clearing, the device is left with none of the three
					// schedules.
					ZenLogger.Debug(session, CertificateActivatorScheduleModule.Name, "There is no schedule file");
				}
			}
			return toReturn;
		}

		string IRefreshHandler.RefreshHandlerName
		{
			get { return RefreshHandlerName; }
		}


		/// <summary>
		/// The Remint and child elements have no namespace, but the Schedule element must be in the
		/// TalsaRio namespace for the expression to match.
		/// </summary>
		private string GetRemintScheduleString(XmlDocument xmlDoc, string scheduleString)
		{
			// The prefix "ns" is bound only for the Schedule element, and the parent path stays
			// unprefixed.
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
			nsmgr.AddNamespace("ns", "http://www.novell.com/TalsaRio/v1.0");
			return XPathUtil.getNodeStringForExpression(xmlDoc, nsmgr, "/Remint/" + scheduleString + "/ns:Schedule");
		}

		/// <summary>
		/// Works like GetRemintScheduleString but is rooted at the PostRemint element of the
		/// cleanup file.
		/// </summary>
		private string GetPostRemintScheduleString(XmlDocument xmlDoc, string scheduleString)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
			nsmgr.AddNamespace("ns", "http://www.novell.com/TalsaRio/v1.0");
			return XPathUtil.getNodeStringForExpression(xmlDoc, nsmgr, "/PostRemint/" + scheduleString + "/ns:Schedule");
		}

		private string GetValueFromScheduleFile(XmlDocument xmlDoc, string expression)
		{
			string returnValue = null;
			// Returns null when no node matches. An element that is present but empty yields an
			// empty string, and InnerText joins the text of all descendants.
			XmlNode node = XPathUtil.getNodeForExpression(xmlDoc, expression);
			if (node != null)
			{
				returnValue = node.InnerText;
			}
			return returnValue;
		}
	}
}
