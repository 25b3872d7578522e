/*
 * Runs a single system update from files placed beside the executable. Main reads update.xml,
 * checks that the agent is present, and refuses non-certificate updates where a ZENServer service
 * exists. It then imports a future CA certificate if one is supplied, checks zone registration and
 * three groups of prerequisites, and hands the update to a SystemUpdateRunner. The static
 * constructor wires logging and runner callbacks back into this class before Main runs, so
 * messages go both to the console and to the log tagged with CurrentUpdateUid. Shared static state
 * (update id, download list, proxy, whether device prerequisites matched) links the steps, and
 * UsedDevicePrerequisites must be set by the prerequisite check before the install commands file
 * is chosen. Every outcome ends through Exit, which terminates the process with a return code.
 */
namespace Novell.Talsario.SystemUpdate.StandaloneUpdater
{
    using Novell.Talsario;
    using Novell.Talsario.Registration;
    using Novell.Talsario.Resolver;
    using Novell.Talsario.SystemUpdate;
    using Novell.Talsario.SystemUpdate.PreReqs;
    using Novell.Talsario.SystemUpdate.Utils;
    using Novell.Talsario.SystemUpdate.ZenUpdater;
    using Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners;
    using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
    using Novell.Talsario.SystemUpdateService.Wsdl;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Web.Services.Protocols;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceProcess;

    /// <summary>
    /// All members are static and Main handles one update per process run, so static fields are
    /// never reset between updates.
    /// </summary>
    public class StandaloneUpdater
    {
        /// <summary>
        /// Exit codes handed to Exit; Main also exits with the runner's own exit code when
        /// ApplyUpdate fails, so values outside this list can reach the caller.
        /// </summary>
        public const int RETURN_VALUE_AGENT_NOT_INSTALLED = 1;
        public const int RETURN_VALUE_PRE_REQ_CHECK_FAILED = -6;
        public const int RETURN_VALUE_UPDATER_FILES_MISSING = -7;
        public const int RETURN_VALUE_UPDATES_MISSING = -8;
        public const int RETURN_VALUE_PRIMARY_SERVER = -10;
        public const int RETURN_VALUE_GENERIC_ERROR = -11;
        public const int RETURN_VALUE_SUCCESS = 0;

        public const string MESSAGE_WINDOW_TITLE = "TalsaRio Standalone Agent Updater";
        public const string MESSAGE_WINDOW_TITLE_CERT_UPDATE = "TalsaRio Certificate Update";
        /// <summary>
        /// File names resolved against GetUpdateDir() or the per-update status directory; a missing
        /// update.xml ends the run with -8, a missing prerequisites file with -6.
        /// </summary>
        public const string UPDATE_XML_FILE = "update.xml";
        public const string UPDATE_PREREQS_FILE = "update-prerequisites.xml";
        public const string UPDATE_COMMANDS_XML_FILE = "update_commands_response.xml";
        public const string UPDATE_COMMANDS_XML_SERVER_FILE = "update_commands_from_server.xml";
        public const string UPDATE_COMMANDS_XML_PROCESSED_FILE = "update_commands.xml";
        public const string UPDATE_COMMANDS_METADATA_XML_FILE = "install-commands-metadata.xml";

        private static List<string> _currentDownloads;
        private static string _currentUpdateUid;
        /// <summary>
        /// Created on first access and never cleared; ApplyUpdate passes this same instance to the
        /// SystemUpdateRunner constructor.
        /// </summary>
        public static List<string> CurrentDownloads
        {
            get
            {
                if (_currentDownloads == null) _currentDownloads = new List<string>();
                return _currentDownloads;
            }
        }

        /// <summary>
        /// Set in Main right after update.xml is read; until then it is null, so log lines written
        /// during argument parsing, the agent check and GetUpdate carry a null update id.
        /// </summary>
        public static string CurrentUpdateUid
        {
            get { return _currentUpdateUid; }
            set { _currentUpdateUid = value; }
        }

        private static string _proxy;
        /// <summary>
        /// Filled from HttpProxyParser in Main; when it stays null nothing about a proxy is logged.
        /// </summary>
        public static string HttpProxy
        {
            get { return _proxy; }
            set { _proxy = value; }
        }

        /// <summary>
        /// Runs before Main executes, so every Logger, CommandRunner and SystemUpdateRunner hook is
        /// subscribed before the first message is written. The General* handlers make messages echo
        /// to the console and go to the update log. The runner hooks send content, exception and
        /// device-id requests back to this class.
        /// </summary>
        static StandaloneUpdater()
        {
            Logger.DebugMessage += Logger.SystemUpdateLogDebugDelegateImpl;
            Logger.LogMessage += Logger.SystemUpdateLogDelegateImpl;
            Logger.DumpDebugException += Logger.SystemUpdateLogDumpExceptionDelegageImpl;
            Logger.GeneralDebugMessage += new Novell.Talsario.SystemUpdate.GeneralDebugMessageDelegate(StandaloneUpdater.GeneralDebugMessageImpl);
            Logger.DumpGeneralDebugException += new Novell.Talsario.SystemUpdate.DumpGeneralDebugExceptionDelegate(StandaloneUpdater.GeneralDebugExceptionImpl);
            CommandRunner.debugMessage += StandaloneUpdater.GeneralDebugMessageImpl;
            ControlFileGenerator.GenerateCommandContent += new ControlFileGenerator.GenerateCommandContentDelegate(StandaloneUpdater.GenerateCommandContent);
            SystemUpdateRunner.HandleUpdateException += new SystemUpdateRunner.HandleUpdateExceptionDelegate(StandaloneUpdater.HandleUpdateException);
            SystemUpdateRunner.LaunchWatcher += new SystemUpdateRunner.LaunchWatcherDelegate(StandaloneUpdater.LaunchWatcher);
            SystemUpdateRunner.UpdateStarting += new SystemUpdateRunner.UpdateStartingDelegate(StandaloneUpdater.UpdateStarting);
            SystemUpdateRunner.SendMessageToNotifiers += new SystemUpdateRunner.SendMessageToNotifierDelegate(StandaloneUpdater.SendMessageToNotifiers);
            SystemUpdateRunner.GetDeviceID += new SystemUpdateRunner.GetDeviceIDDelegate(StandaloneUpdater.GetDeviceID);
            NativePackageUtilsWin32.DebugMessage += Logger.GeneralDebugMessage;
            // These ServicePointManager settings are process-wide and apply to every later web
            // request, including the SU service calls: server certificates are judged by
            // SUCertManager's callback, and request bodies are sent without waiting for an HTTP
            // 100-Continue reply.
            ServicePointManager.ServerCertificateValidationCallback = SUCertManager.GetCertValidationCallback();
            ServicePointManager.Expect100Continue = false;
        } 

        /// <summary>
        /// Called through ControlFileGenerator.GenerateCommandContent. It builds one Content per
        /// server entry, all rooted at the update directory; for example, two entries give two
        /// Content objects, and a null array gives an empty array rather than null.
        /// </summary>
        private static Content[] GenerateCommandContent(AssignedSystemUpdateCommandsResponseSystemUpdateCommandContent[] contentArray)
        {
            List<Content> contents = new List<Content>();
            if (contentArray != null)
            {
                foreach (AssignedSystemUpdateCommandsResponseSystemUpdateCommandContent content in contentArray)
                {
                    contents.Add(new Content(content.ContentUID, content.Name, GetUpdateDir()));
                }
            }
            return contents.ToArray();
        }

        /// <summary>
        /// Runner callback for a failed update: logs the full exception under the update id, prints
        /// a short console note and always returns true to the runner.
        /// </summary>
        private static bool HandleUpdateException(string updateUID, Exception ue)
        {
            Logger.DumpGeneralDebugException(ue, "Error applying update " + updateUID, new object[0]);
            Console.WriteLine("Error applying update " + updateUID + ". Please check logs for further details.");
            return true;
        }

        private static string _deviceID = null;
        /// <summary>
        /// Reads the whole text of the DeviceGuid file under BuildConfig.CONF_DIR once and caches
        /// it unchanged. If the file is missing it returns null and, since nothing was cached,
        /// looks again on the next call. It serves both as the runner's device-id callback and as
        /// the DeviceUID of the server commands request.
        /// </summary>
        public static string GetDeviceID()
        {
            if (_deviceID == null)
            {
                FileInfo deviceFile = new FileInfo(Path.Combine(BuildConfig.CONF_DIR, "DeviceGuid"));
                if (deviceFile.Exists)
                {
                    _deviceID = File.ReadAllText(deviceFile.FullName);
                }
                else
                {
                    Logger.GeneralDebugMessage(string.Format("Device GUID file {0} does not exist.", deviceFile.FullName));
                }
            }
            return _deviceID;
        }

        /// <summary>
        /// Target of GeneralDebugMessage and CommandRunner.debugMessage: echoes the message to the
        /// console, then logs it under the current update id, which is null until Main sets it.
        /// </summary>
        private static void GeneralDebugMessageImpl(string message)
        {
            Console.WriteLine(message);
            Logger.DebugMessage(message, CurrentUpdateUid);
        }

        /// <summary>
        /// Formats only when a parameter array is given, so callers passing null, as the
        /// certificate helpers do, supply a finished string; the log receives the raw message and
        /// parameters.
        /// </summary>
        private static void GeneralDebugExceptionImpl(Exception e, string message, object[] paramArray)
        {
            Console.WriteLine((paramArray == null ? message : string.Format(message, paramArray)) + " : " + e.ToString());
            Logger.DumpDebugException(e, message, paramArray, CurrentUpdateUid);
        }

        /// <summary>
        /// This and the next two runner hooks are subscribed in the static constructor but ignore
        /// their arguments, so watcher launches, update-start notices and notifier messages have no
        /// effect in this program.
        /// </summary>
        private static void LaunchWatcher(string cmd, string cmdLine, string description)
        {
        }

        private static void UpdateStarting(string statusDir)
        {
        }

        private static void SendMessageToNotifiers(string message)
        {
        }

        /// <summary>
        /// Enumerates the Windows services on every read and compares each service name with
        /// "ZENServer" using exact, case-sensitive Equals. Main uses the result both to refuse
        /// non-certificate updates and to decide whether a failed CA import is fatal.
        /// </summary>
        public static bool IsRunningOnZenServer
        {
            get
            {
                return Array.Exists(ServiceController.GetServices(), (ServiceController service) => service.ServiceName.Equals("ZENServer"));
            }
        }

        /// <summary>
        /// The single way out of the program. It shows a dialog when showMessageBox is set, with
        /// the information icon for code 0 and the error icon otherwise, and the certificate title
        /// for certificate updates. It then runs Cleanup.Do(false) and ends the process.
        /// Environment.Exit does not return, so callers rely on code after an Exit call never
        /// running.
        /// </summary>
        private static void Exit(int exitCode, string message, params object[] args)
        {
            if (showMessageBox)
            {
                MessageBox.Show(string.Format(message, args), SharedUtilities.IsCertificateUpdate(CurrentUpdateUid) ? MESSAGE_WINDOW_TITLE_CERT_UPDATE : MESSAGE_WINDOW_TITLE, MessageBoxButtons.OK, (exitCode == 0) ? MessageBoxIcon.Asterisk : MessageBoxIcon.Hand);
            }
            Cleanup.Do(false);
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Read only by Exit; when false, a run ends with console and log output only.
        /// </summary>
        public static bool showMessageBox = true;

        private static void Main(string[] args)
        {
            // A parsing failure ends the run with -11 before the agent check.
            if (args.Length > 0)
            {
                // Handle args if they are passed
                try
                {
                    CommandLineArgurmentsParser.ParseArgs(args);
                }
                catch (Exception ex)
                {
                    Exit(RETURN_VALUE_GENERIC_ERROR, "Exception in parsing arguments. Exception is {0}", ex.Message);
                }
            }

            // Exits with the agent-missing code if the TalsaRio home cannot be found, before any
            // update files are read.
            VerifyAgentPresence();
            // update.xml beside the executable names the one update to apply; a missing file or a
            // null deserialization result leads to exit code -8.
            AssignedSystemUpdatesResponseAssignedSystemUpdate systemUpdate = GetUpdate();
            if (systemUpdate == null)
            {
                Console.WriteLine("No updates found to process.");
                Exit(RETURN_VALUE_UPDATES_MISSING, "Update information is not present.");
            }

            // Exit never returns, so systemUpdate is non-null here. The id is stored first so
            // every later log line and the dialog title can use it.
            CurrentUpdateUid = systemUpdate.UpdateUID;
            // Only certificate updates may run where a ZENServer service exists; any other update
            // exits with -10.
            if (IsRunningOnZenServer && !SharedUtilities.IsCertificateUpdate(CurrentUpdateUid))
            {
                Exit(RETURN_VALUE_PRIMARY_SERVER, "Update of a Primary Server is not supported.");
            }

            HttpProxyParser httpProxyParser = new HttpProxyParser();
            HttpProxy = httpProxyParser.GetProxy();
            if (HttpProxy != null)
            {
                Logger.GeneralDebugMessage("Using configured Proxy :" + HttpProxy + "...");
            }
            try
            {
                // Everything up to the install sits inside this try, so an exception not handled
                // below ends with a FailedAndCleanupCompleted log entry and code -11.
                SharedUtilities.loadKnownVariables(CommandRunner.knownVariables);
                // Import the future CA certificate into the trust store if present
                try
                {
                    ImportCACertificateIntoTrustStore();
                }
                catch (Exception ex)
                {
                    // A failed import is fatal only when the current ca.pem root has already
                    // expired and this machine runs ZENServer or has the Authentication satellite
                    // role; the rethrow reaches the outer catch and exits with -11. In every other
                    // case, including an expired CA on an ordinary device, the run logs and
                    // continues.
                    if (IsCACertificateExpired())
                    {
                        // If the certificate has already expired and import fails then the device would lose communication. So lets return an error.
                        if (IsRunningOnZenServer || SharedUtilities.IsSatelliteRoleEnabled("Authentication"))
                        {
                            Logger.LogMessage(UpdateStatus.FailedAndCleanupCompleted, "Failed to import new CA cert into trust store. This is a server/authentication satellite, exiting...", CurrentUpdateUid);
                            throw ex;
                        }
                    }
                    Logger.LogMessage(UpdateStatus.StatusInfo, "Failed to import new CA cert into trust store. Continuing...", CurrentUpdateUid);
                }

                string newZoneCertsDir = null;
                // IsDeviceRegistered throws when the device belongs to another zone, or when it is
                // unregistered during a certificate update; both end in the outer catch with -11.
                // newZoneCertsDir stays null for a registered device, which ApplyUpdate reads as
                // registered.
                if (!IsDeviceRegistered(CurrentUpdateUid))
                {
                    // Certificates need to be updated if the device is not registered.
                    newZoneCertsDir = GetUpdateDir();
                }

                Logger.GeneralDebugMessage("Checking pre-requisites ...");
                string prereqFailMessage = null;
                // Also sets UsedDevicePrerequisites, which GetInstallCommandsFilePath reads inside
                // ApplyUpdate, so this check must come before the install.
                if (HavePrerequisitesMet(out prereqFailMessage))
                {
                    int updaterExitCode = 0;
                    Cleanup.Do(true);
                    try
                    {
                        // On failure the process exits with the runner's own code, with -7 when no
                        // commands file existed, or with -11 when ApplyUpdate caught an exception.
                        if (!ApplyUpdate(systemUpdate, newZoneCertsDir, out updaterExitCode))
                        {
                            Console.WriteLine("Update could not be successfully applied.");
                            Logger.LogMessage(UpdateStatus.FailedAndCleanupCompleted, "Update could not be successfully applied.", CurrentUpdateUid);
                            Exit(updaterExitCode, "Update could not be applied. Check logs for more details.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exits with whatever ApplyUpdate left in updaterExitCode, which starts at
                        // -11.
                        Console.WriteLine(ex.Message);
                        Logger.LogMessage(UpdateStatus.FailedAndCleanupCompleted, ex.Message, CurrentUpdateUid);
                        Exit(updaterExitCode, ex.Message + " Check logs for more details.");
                    }
                }
                else
                {
                    // The message comes from the last prerequisite group that ran, or is the
                    // missing-file text; it becomes both the log entry and the dialog text, with
                    // exit code -6.
                    Logger.LogMessage(UpdateStatus.FailedAndCleanupCompleted, prereqFailMessage, CurrentUpdateUid);
                    Exit(RETURN_VALUE_PRE_REQ_CHECK_FAILED, prereqFailMessage);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage(UpdateStatus.FailedAndCleanupCompleted, ex.Message, CurrentUpdateUid);
                Exit(RETURN_VALUE_GENERIC_ERROR, ex.Message);
            }

            // Reached only after a successful apply. If the last status in this update's log is
            // AWAITING_REBOOT, the update is recorded in AppliedSystemUpdateManager before the
            // success exit; with any other status the run still exits with 0 without recording it.
            UpdateStatus lastStatus = UpdateStatus.None;
            StatusMessage LastStatusCode = StatusMessage.None;
            string updateStatusMessage = null;
            UpdateStatusReader.readLastStatus(new FileInfo(Paths.GetUpdateLog(systemUpdate.UpdateUID)),
                                                    systemUpdate.UpdateUID,
                                                    out lastStatus,
                                                    out LastStatusCode,
                                                    out updateStatusMessage);
            if (lastStatus == UpdateStatus.AWAITING_REBOOT)
            {
                AppliedSystemUpdateManager.Instance.addCompletedUpdate(systemUpdate.UpdateUID);
            }
            Exit(RETURN_VALUE_SUCCESS, "The update has been successfully applied.");
        }

        /// <summary>
        /// Checks the root certificate of the ca.pem chain in the update directory. A missing file,
        /// an empty chain, or any exception while parsing or checking counts as not expired, which
        /// makes a failed import non-fatal in Main.
        /// </summary>
        private static bool IsCACertificateExpired()
        {
            bool isExpired = false;
            // Retrieve the existing ca.pem from the update dir
            string currentCa = Path.Combine(GetUpdateDir(), "ca.pem");
            if (File.Exists(currentCa))
            {
                X509Certificate2Collection x509Collection = null;
                try
                {
                    x509Collection = ZoneRegistration.CreateCertificateChainFromPem(currentCa);
                    if (x509Collection != null && x509Collection.Count > 0)
                    {
                        // Find root CA
                        X509Certificate2 rootX509 = ZoneRegistration.GetRootCAFromCertificateChain(x509Collection);
                        isExpired = CertificateUtil.IsCertificateExpired(rootX509);
                    }
                }
                catch (Exception ex)
                {
                    Logger.DumpGeneralDebugException(ex, string.Format("Unable to determine if existing zone CA certificate {0} has expired ", currentCa), null);
                }
            }

            if (isExpired)
            {
                Logger.DebugMessage("The certificate " + currentCa + " has expired!", CurrentUpdateUid);
            }
            return isExpired;
        }

        /// <summary>
        /// Does nothing when ca.cert.future is absent or yields an empty chain. Otherwise the
        /// chain's root must have identical subject and issuer name strings before it is added to
        /// the machine store. Parse errors, a root that is not self-signed, and store errors are
        /// all logged and rethrown to Main.
        /// </summary>
        private static void ImportCACertificateIntoTrustStore()
        {
            string futureCaCert = Path.Combine(GetUpdateDir(), "ca.cert.future");
            if (File.Exists(futureCaCert))
            {
                X509Certificate2Collection x509Collection = null;
                try
                {
                    x509Collection = ZoneRegistration.CreateCertificateChainFromPem(futureCaCert);
                }
                catch (Exception ex)
                {
                    Logger.DumpGeneralDebugException(ex, string.Format("Exception reading CA certificate from file {0} ", futureCaCert), null);
                    throw ex;
                }
                if (x509Collection != null && x509Collection.Count > 0)
                {
                    try
                    {
                        // Find root CA
                        X509Certificate2 rootX509 = ZoneRegistration.GetRootCAFromCertificateChain(x509Collection);
                        string subjectName = rootX509.SubjectName.Name;
                        string issuerName = rootX509.IssuerName.Name;
                        Logger.GeneralDebugMessage("Import future CA certificate - Checking if CA is self signed");
                        Logger.GeneralDebugMessage("Issuer.SubjectName -" + subjectName + ", Issuer - " + issuerName);
                        // A plain string comparison of the two distinguished names: for example,
                        // subject CN=A with issuer CN=B throws here.
                        if (!subjectName.Equals(issuerName))
                        {
                            Logger.GeneralDebugMessage("The provided certificate is not a self signed CA..");
                            throw new Exception("ca.cert.future certificate is not self-signed");
                        }
                        CertificateUtil.AddCertToMachineStore(rootX509);
                    }
                    catch (Exception ex)
                    {
                        Logger.DumpGeneralDebugException(ex, string.Format("Failed to import certificate {0} into trust store", futureCaCert), null);
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// An empty home path and any exception from SharedUtilities.getZenHome both lead to exit
        /// code 1, the only positive return value.
        /// </summary>
        private static void VerifyAgentPresence()
        {
            try
            {
                string zenhome = SharedUtilities.getZenHome();
                if (string.IsNullOrEmpty(zenhome)) Exit(RETURN_VALUE_AGENT_NOT_INSTALLED, "TalsaRio Agent could not be detected.");
            }
            catch
            {
                Exit(RETURN_VALUE_AGENT_NOT_INSTALLED, "TalsaRio Agent could not be detected.");
            }
        }

        /// <summary>
        /// Returns true only for a device registered to the same zone, and false for an
        /// unregistered device when the update is not a certificate update; every other case
        /// throws. Certificate updates compare against the currently stored zone, while other
        /// updates compare against ca.pem in the update directory.
        /// </summary>
        private static bool IsDeviceRegistered(string updateGuid)
        {
            Logger.LogMessage(UpdateStatus.StatusInfo, "Checking if device is registered.", updateGuid);
            bool isRegisteredToSameZone = false;
            if (!ZoneRegistration.IsDeviceUnregistered())
            {
                if (SharedUtilities.IsCertificateUpdate(updateGuid))
                {
                    // Cert refresh. Used for certificate reminting
                    isRegisteredToSameZone = ZoneRegistration.IsDeviceRegisteredToSameZone();
                }
                else
                {
                    isRegisteredToSameZone = ZoneRegistration.IsDeviceRegisteredToSameZone(Path.Combine(GetUpdateDir(), "ca.pem"));
                }
                if (!isRegisteredToSameZone)
                {
                    throw new Exception("Device registered to different zone");
                }
            }
            else
            {
                Logger.GeneralDebugMessage("Device found to be unregistered.");
                // Unmanaged Device, There is nothing that we can do since we dont have credentials
                if (SharedUtilities.IsCertificateUpdate(CurrentUpdateUid))
                {
                    throw new Exception("Device found to be unregistered.");
                }
            }
            return isRegisteredToSameZone;
        }

        /// <summary>
        /// Starts from -11, so an exception before the runner reports, including one thrown by
        /// GetInstallCommandsFilePath, returns false with the generic code. The runner is set up
        /// for a standalone run, using the update directory as ZenUpdaterDir and the new-zone
        /// certificate directory from Main.
        /// </summary>
        private static bool ApplyUpdate(AssignedSystemUpdatesResponseAssignedSystemUpdate update, string newZoneCertsDir, out int updaterExitCode)
        {
            updaterExitCode = RETURN_VALUE_GENERIC_ERROR;
            bool isApplied = false;
            try
            {
                SystemUpdateRunner runner = new SystemUpdateRunner(CurrentUpdateUid, CurrentDownloads);
                runner.PreInstallRequired = false;
                runner.StandaloneUpdate = true;
                runner.LaunchWatcherByUpdater = true;
                runner.ZenUpdaterDir = GetUpdateDir();
                runner.NewZoneCertsDir = newZoneCertsDir;
                // string.IsNullOrEmpty(newZoneCertsDir) is true exactly when Main found the device
                // registered; only then may the commands be requested from the server.
                runner.InstallCommandsFilePath = GetInstallCommandsFilePath(update.UpdateUID, string.IsNullOrEmpty(newZoneCertsDir));
                // Without an existing commands file nothing runs and the code becomes -7.
                if (runner.InstallCommandsFilePath != null && new FileInfo(runner.InstallCommandsFilePath).Exists)
                {
                    Logger.GeneralDebugMessage("Using " + runner.InstallCommandsFilePath);
                    runner.ApplyUpdates(new AssignedSystemUpdatesResponseAssignedSystemUpdate[] { update });
                    updaterExitCode = runner.UpdaterExitCode;
                    // The runner's raw code is kept; for example, -2 counts as applied, and Main
                    // then takes its success path and exits with 0 rather than -2.
                    isApplied = IsUpdateApplied(updaterExitCode);
                }
                else
                {
                    updaterExitCode = RETURN_VALUE_UPDATER_FILES_MISSING;
                    Logger.LogMessage(UpdateStatus.FailedAndCleanupCompleted, string.Format("Update commands file {0} not present.", runner.InstallCommandsFilePath), CurrentUpdateUid);
                }
            }
            catch (Exception e)
            {
                Logger.DumpGeneralDebugException(e, "Exception applying update {0}", new object[] { CurrentUpdateUid });
            }
            return isApplied;
        }

        /// <summary>
        /// Maps runner exit codes to success: 0 and the reboot-related -2, -3 and -4 count as
        /// applied, and any other value does not.
        /// </summary>
        private static bool IsUpdateApplied(int updaterExitCode)
        {
            bool isApplied = false;
            switch (updaterExitCode)
            {
                case -3:
                case -2:
                    Logger.GeneralDebugMessage("Update is applied and requires a reboot");
                    isApplied = true;
                    break;
                case -4:
                    Logger.GeneralDebugMessage("Update is applied but reboot is aborted by the user.");
                    isApplied = true;
                    break;
                case 0:
                    Logger.GeneralDebugMessage("Update is applied successfully.");
                    isApplied = true;
                    break;
                default:
                    isApplied = false;
                    break;
            }
            return isApplied;
        }

        /// <summary>
        /// Prefers commands fetched from the SU service, but only when device prerequisites did not
        /// match and the device is registered. Otherwise, or when the server yields nothing, it
        /// filters update_commands_response.xml from the update directory. A certificate update on
        /// a machine that SharedUtilities reports as a ZEN server or Authentication satellite
        /// refuses that fallback and throws.
        /// </summary>
        public static string GetInstallCommandsFilePath(string updateUID, bool isDeviceRegistered)
        {
            string installCommandsFilePath = null;
            if (!UsedDevicePrerequisites)
            {
                if (isDeviceRegistered)
                {
                    installCommandsFilePath = GetInstallCommandsFromServer(updateUID);
                }
            }
            // Fallback to generic code path if the handshake with SU Service fails
            if (string.IsNullOrEmpty(installCommandsFilePath))
            {
                if (SharedUtilities.IsCertificateUpdate(updateUID))
                {
                    if (SharedUtilities.IsRunningOnZenServer || SharedUtilities.IsSatelliteRoleEnabled("Authentication"))
                    {
                        throw new Exception("Unable to get update commands from server");
                    }
                }
                // request the device has used device or OS target prereqs
                Logger.GeneralDebugMessage("Proceeding with the generic update_commands_response.xml");
                // The filter receives the UsedDevicePrerequisites flag, and its returned path is
                // the one whose existence ApplyUpdate checks.
                UpdateCommandsFilter idfilter = new UpdateCommandsFilter(UsedDevicePrerequisites);
                installCommandsFilePath = idfilter.FilterCommands(updateUID, Path.Combine(GetUpdateDir(), UPDATE_COMMANDS_XML_FILE));
                Logger.GeneralDebugMessage("Update commands present in file " + installCommandsFilePath);
            }
            return installCommandsFilePath;
        }

        /// <summary>
        /// Returns the per-update status directory, creating it if needed; a creation failure ends
        /// the process with -7 instead of throwing.
        /// </summary>
        public static string GetUpdateXMLDir(string updateID)
        {
            string statusDir = Paths.GetStatusDir(updateID);
            
            if (!Directory.Exists(statusDir))
            {
                Console.WriteLine("Creating directory " + statusDir);
                try
                {
                    Directory.CreateDirectory(statusDir);
                }
                catch (Exception e)
                {
                    Exit(RETURN_VALUE_UPDATER_FILES_MISSING, "Update failed with the error " + e.Message);
                }
                
            }
            return statusDir;
        }

        /// <summary>
        /// Asks SUServiceManager for a service and, after each failed call, marks that URL bad and
        /// asks again. The loop ends once a call returns or the manager has no service to give. It
        /// returns an empty string unless a control file was generated, and the caller reads that
        /// as a cue to use the local fallback.
        /// </summary>
        private static string GetInstallCommandsFromServer(string updateUID)
        {
            string installCommandsFilePath = string.Empty;
            bool isReceived = false;
            while(!isReceived)
            {
                SystemUpdateServiceService suService = SUServiceManager.Instance.GetSystemUpdateService();
                if (suService != null)
                {
                    AssignedSystemUpdateCommandsResponseSystemUpdateCommand [] commands = null;
                    AssignedSystemUpdateCommandsRequest request = new AssignedSystemUpdateCommandsRequest()
                    {
                        CommandLocation = "INSTALL",
                        DeviceUID = GetDeviceID(),
                        UpdateUID = updateUID
                    };

                    try
                    {
                        Logger.GeneralDebugMessage(string.Format("Fetching commands from {0}", suService.Url));
                        commands = suService.getAssignedSystemUpdateCommands(request);
                        // isReceived is set as soon as the call returns, so a later failure in
                        // this block, such as in control file generation, still marks the URL bad
                        // but ends the loop.
                        isReceived = true;
                        Logger.GeneralDebugMessage("Got the update commands from server. Generating control file");
                        // The server response is written as update_commands_from_server.xml inside
                        // the per-update status directory, which is created if missing.
                        string updateFilePath = Path.Combine(GetUpdateXMLDir(updateUID), StandaloneUpdater.UPDATE_COMMANDS_XML_SERVER_FILE);
                        FileInfo updateFileInfo = ControlFileGenerator.generateControlFile(updateFilePath, updateUID, commands);
                        if (updateFileInfo != null)
                        {
                            Logger.GeneralDebugMessage("Control file generated " + updateFileInfo.FullName);
                            installCommandsFilePath = updateFileInfo.FullName;
                        }
                        else
                        {
                            Logger.GeneralDebugMessage("Unable to generate control file for update");
                        }
                    }
                    catch (Exception e)
                    {
                        SUServiceManager.Instance.MarkUriBad(suService.Url);
                        Logger.DebugMessage(e.Message, updateUID);
                        Logger.DebugMessage(e.StackTrace, updateUID);
                    }
                }
                else
                {
                    isReceived = true;
                    Logger.GeneralDebugMessage("Couldn't fetch SU Service");
                }
            }
            return installCommandsFilePath;
        }

        /// <summary>
        /// Directory of the running executable, computed once when the class initializes.
        /// update.xml, the prerequisites file, ca.pem, ca.cert.future and the generic commands file
        /// are all looked up here.
        /// </summary>
        private static string _updateDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
        public static string GetUpdateDir()
        {
            return _updateDir;
        }

        /// <summary>
        /// Returns null when update.xml is missing; otherwise the file is deserialized with the
        /// root mapping from CreateXmlSerializer.
        /// </summary>
        private static AssignedSystemUpdatesResponseAssignedSystemUpdate GetUpdate()
        {
            FileInfo updateFile = new FileInfo(Path.Combine(GetUpdateDir(), UPDATE_XML_FILE));
            if (!updateFile.Exists)
            {
                Logger.GeneralDebugMessage("Update file not found at " + updateFile.FullName);
                return null;
            }

            Logger.GeneralDebugMessage("Using update file " + updateFile);
            XmlSerializer serializer = CreateXmlSerializer();
            XmlTextReader reader = new XmlTextReader(updateFile.FullName);
            // A null resolver stops the reader from fetching external entities or DTDs that the
            // file refers to.
            reader.XmlResolver = null;

            AssignedSystemUpdatesResponseAssignedSystemUpdate update = (AssignedSystemUpdatesResponseAssignedSystemUpdate)serializer.Deserialize(reader);
            if (update != null)
            {
                Logger.GeneralDebugMessage("Update found : " + update.UpdateUID);
            }
            else
            {
                Logger.GeneralDebugMessage("No update found.");
            }
            return update;
        }

        /// <summary>
        /// Sets the expected root element to AssignedSystemUpdate in the systemupdate namespace; a
        /// document whose root has another name or namespace fails to deserialize.
        /// </summary>
        private static XmlSerializer CreateXmlSerializer()
        {
            XmlAttributeOverrides overrides = new XmlAttributeOverrides();
            overrides.Add(typeof(AssignedSystemUpdatesResponseAssignedSystemUpdate),
                    new XmlAttributes { XmlRoot = new XmlRootAttribute { ElementName = "AssignedSystemUpdate", Namespace = "http://www.novell.com/talsario/webservice/systemupdate" } });

            XmlSerializer serializer = new XmlSerializer(typeof(AssignedSystemUpdatesResponseAssignedSystemUpdate), overrides);
            return serializer;
        }

        /// <summary>
        /// Runs the checkers in order and returns the first status other than SUCCESS; an empty
        /// array returns SUCCESS. Only FAILURE fills prereqFailMessage with the checker name and
        /// its text, so other non-success statuses leave it null. An exception counts as FAILURE
        /// and uses the exception's message.
        /// </summary>
        private static PrerequisiteStatus CheckPrerequisites(string preReqsFile, IPrereqChecker[] checkers, out string prereqFailMessage)
        {
            prereqFailMessage = null;
            PrerequisiteStatus prereqStatus = PrerequisiteStatus.SUCCESS;
            foreach (IPrereqChecker prereqChecker in checkers)
            {
                Logger.GeneralDebugMessage("Evaluating " + prereqChecker.Name);
                try
                {
                    prereqStatus = prereqChecker.HasPrereqMet(preReqsFile);
                    if (prereqStatus == PrerequisiteStatus.FAILURE)
                    {
                        prereqFailMessage = GetPrereqFailMessage(prereqChecker.Name, prereqChecker.PrereqFailureMessage);
                        Logger.GeneralDebugMessage(prereqFailMessage);
                    }
                    if (prereqStatus != PrerequisiteStatus.SUCCESS)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Logger.DumpGeneralDebugException(e, "Exception checking pre-requisite {0}", new object[] { prereqChecker.Name });
                    prereqFailMessage = e.Message;
                    prereqStatus = PrerequisiteStatus.FAILURE;
                    break;
                }
                Logger.GeneralDebugMessage("Executed " + prereqChecker.Name + ", Status: " + prereqStatus + (!string.IsNullOrEmpty(prereqFailMessage) ? ", Error: " + prereqFailMessage : string.Empty));
            }
            return prereqStatus;
        }

        private static bool _usedDevicePrereqs = false;
        /// <summary>
        /// Set only by HavePrerequisitesMet when the device checker group succeeds. When true,
        /// GetInstallCommandsFilePath skips the server request and passes true to
        /// UpdateCommandsFilter.
        /// </summary>
        public static bool UsedDevicePrerequisites
        {
            get
            {
                return _usedDevicePrereqs;
            }
            set
            {
                _usedDevicePrereqs = value;
            }
        }

        /// <summary>
        /// Needs update-prerequisites.xml in the update directory and returns false with an
        /// explanatory message without it. It runs three groups in order against the same file:
        /// certificate-remint, then device, then OS-target. A FAILURE in any group skips the rest,
        /// other non-success statuses let the next group run, and only the final status decides the
        /// result.
        /// </summary>
        private static bool HavePrerequisitesMet(out string prereqFailMessage)
        {
            prereqFailMessage = string.Empty;
            string preReqsFile = Path.Combine(GetUpdateDir(), UPDATE_PREREQS_FILE);
            if (!new FileInfo(preReqsFile).Exists)
            {
                prereqFailMessage = preReqsFile + " does not exist. Cannot proceed.";
                return false;
            }
            PrerequisiteStatus status = CheckPrerequisites(preReqsFile, PrereqCheckerUtil.CARemintPrereqCheckers, out prereqFailMessage);
            if (PrerequisiteStatus.FAILURE != status)
            {
                status = CheckPrerequisites(preReqsFile, PrereqCheckerUtil.DevicePrereqCheckers, out prereqFailMessage);
                // Example: if the certificate group returns SUCCESS and the device group returns a
                // status that is neither SUCCESS nor FAILURE, UsedDevicePrerequisites stays false
                // and the OS-target group alone decides. If the device group succeeds, the flag
                // becomes true and the OS-target group still runs.
                if (status == PrerequisiteStatus.SUCCESS)
                {
                    UsedDevicePrerequisites = true;
                }
            }
            if (PrerequisiteStatus.FAILURE != status)
            {
                status = CheckPrerequisites(preReqsFile, PrereqCheckerUtil.OSTargetPrereqCheckers, out prereqFailMessage);
            }

            return status == PrerequisiteStatus.SUCCESS;
        }

        private static string GetPrereqFailMessage(string checkerName, string failMessage)
        {
            return checkerName + " prerequisite check failed. Error : " + failMessage;
        }
    }
}
