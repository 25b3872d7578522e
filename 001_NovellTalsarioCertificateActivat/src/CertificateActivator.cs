/*
 * Drives a one-shot certificate activation (remint) on a managed device as a console program that
 * exits early unless a schedule file exists and no other instance holds its global mutex. Run
 * parses the arguments, confirms admin rights, asks the configured servers whether this update
 * GUID was cancelled, checks the last system-update status and checks that the prepared temporary
 * files exist before anything is changed. For authentication satellites it validates and activates
 * the satellite certificates with the agent and Jetty services stopped. It then activates the
 * agent and, for zone remints on devices with the imaging role, the imaging satellite. Progress
 * survives reruns through marker files under the update's security folder, and every step shares
 * the static _activator and activationData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml;
using Novell.Talsario.CAService;
using Novell.Talsario.CertificateActivator.Utils;
using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate;
using Novell.Talsario.SystemUpdate.Utils;
using System.Net;
using System.Net.NetworkInformation;

namespace Novell.Talsario.CertificateActivator
{
    /// <summary>
    ///  This program can be run with or without arguments. The arguments that can be given are:
    /// 
    ///  // Required
    ///  -ca AUTOGEN|EXTERNAL 
    ///  -serveruri {server URI}
    ///  
    ///  // CA AUTOGEN and EXTERNAL CA
    ///  -capublickey {host}:{port}
    ///  -carootcertificate {Ca common name}
    ///  
    /// EXTERNAL CA:
    /// -tempsystemrootcertificate {path to temp system root cert} 
    /// -temptrustroot             {path to temp trusted root cert}
    /// -tempcertcert              {path to temp cert cert}
    /// -authenticationdir         {directory where authentication configuration resides}
    /// -clusterdir                {directory where cluster configuration resides}
    /// -authenticationconfig      {authentication config file}
    /// -clusterconfig             {cluster config file}
    /// -oldkeystore               {shutdown the authentication service before using this keystore}
    /// -newkeystore               {restart authentication service after changing the key store configuration}
    ///  
    /// -httpproxy  //deprecated
    ///      *{host}:{port}         
    /// 
    /// </summary>
    public class CertificateActivator
    {
        /// <summary>
        /// Flag for NetUserGetLocalGroups that also returns local groups the user belongs to
        /// indirectly, through a global group, so isAdmin also sees Administrators membership
        /// granted through a domain group.
        /// </summary>
        public const int LG_INCLUDE_INDIRECT = 0x00000001;        
        /// <summary>
        /// Passed as prefmaxlen so NetUserGetLocalGroups allocates a buffer large enough for every
        /// group; that buffer must then be released with NetApiBufferFree.
        /// </summary>
        public const int MAX_PREFERRED_LENGTH = -1;
        /// <summary>
        /// Well-known SID of the built-in Administrators group; isAdmin resolves it to the local
        /// account name so the check works whatever language the group name is in.
        /// </summary>
        public const string ADMIN_GROUP_SID = "S-1-5-32-544";

        /// <summary>
        /// When true, console prompts are skipped and errors are not echoed to the console; Run
        /// sets it from the arguments, and until then the backing field defaults to true so nothing
        /// blocks on input.
        /// </summary>
        public static bool SilentInstall
        {
            get { return _silentInstall; }
            set { _silentInstall = value; }
        }

        /// <summary>
        /// True when the Authentication satellite role is enabled; it selects the satellite
        /// branches in Run, RunValidator, RunActivator, ShouldRunActivator,
        /// createAgentActivationCPR and the service restarts.
        /// </summary>
        public static bool IsAuthSatellite
        {
            get { return _isAuthSatellite; }
            set { _isAuthSatellite = value; }
        }

        /// <summary>
        ///  main entry point for certificate activation.
        /// </summary>
        /// <param name="args"></param>
        static public void Main(string[] args)
        {
            // This first init writes to the initial log in the log directory; Run switches to the
            // per-update log folder only after the update GUID has been parsed.
            CertificateActivatorLogger.init(CertificateActivatorLogger.INIT_LOG_FILE, BuildConfig.LOG_DIR);
            // Check if another instance of certificate activator is running
            string guid = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value.ToString();
            // The Global prefix makes the name a single object across all logon sessions, so a
            // copy started in another session is also detected. Example: an assembly GuidAttribute
            // value G gives the name Global\{G}.
            string mutexId = string.Format("Global\\{{{0}}}", guid);
            bool createdNew;
            // Allow everyone to use this mutex
            MutexAccessRule rule = new MutexAccessRule(
              new SecurityIdentifier(WellKnownSidType.WorldSid, null)
              , MutexRights.FullControl, AccessControlType.Allow);
            // The rule grants the World SID full control, so a later process running under a
            // different account can open the existing mutex and see createdNew as false instead of
            // being refused access.
            MutexSecurity mSec = new MutexSecurity();
            mSec.AddAccessRule(rule);

            // The mutex is never waited on; its existence alone marks a running instance. The
            // using block keeps the handle open for the whole of Run and closes it on exit, which
            // lets the next launch create it again.
            using (new Mutex(false, mutexId, out createdNew, mSec))
            {
                // createdNew is false whenever a mutex with this name already exists, meaning
                // another instance still holds a handle to it.
                if (!createdNew)
                {
                    CertificateActivatorLogger.Debug(COMPONENT_NAME, "Another instance of CertificateActivator is already running! Exiting...");
                    return;
                }
                // check if we have the schedule file , if we don;t have then stop processing and return!!
                if(!File.Exists(CertificateConstants.CERTIFICATE_ACTIVATOR_SCHEDULE_FILE))
                {
                    // CleanUpCertificateScheduleFile deletes this file after a successful agent
                    // activation or a successfully cancelled remint for this GUID, so its absence
                    // means there is nothing left to do.
                    CertificateActivatorLogger.Debug(COMPONENT_NAME, "Schedule file does not exist.  Activation has already compelted. Exiting...");
                    return;
                }                
                // Run's boolean result is not used here; outcomes are reported only through the
                // log and the status sender.
                Run(args);
            }
        }

        /// <summary>
        /// Run - does the following  
        /// ------------------------
        /// 1) Runs AgentActivator if it has not existing before 
        /// 2) If imaging role is enabled while running the operation, then reconfigures the media creation.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static bool Run(string[] args)
        {
            // Run has two phases: the try block only checks and prepares and returns false before
            // anything changes, while validation and activation come after it. Any exception in
            // the first phase ends in the catch below, including the one getRemintCancelStatus
            // throws when no server answers.
            bool success = false;
            try
            {
                CertificateActivatorLogger.Debug(COMPONENT_NAME, "******************************");
                CertificateActivatorLogger.Debug(COMPONENT_NAME, "Starting Certificate Activator");
                CertificateActivatorLogger.Debug(COMPONENT_NAME, "******************************");

                CertificateActivatorLogger.Debug(COMPONENT_NAME, "Loading the command line arguments");
                // Arguments are loaded before the silent flag and the satellite role are read, and
                // ParseArgs runs after both; the UpdateGuid used to build every per-update path
                // below comes from this parsing.
                ArgumentParser.LoadCommandLineArgs(args);
                SilentInstall = ArgumentParser.CheckSilentInstall();
                CertificateActivatorLogger.Debug(COMPONENT_NAME, "Check for silent install is done with value -" + SilentInstall);
                IsAuthSatellite = SharedUtilities.IsSatelliteRoleEnabled("Authentication");
                CertificateActivatorLogger.Debug(COMPONENT_NAME, "Satellite role check is done with value -" + IsAuthSatellite);
                ArgumentParser.ParseArgs();
                // Servers from configuration-servers.txt are appended after the command-line
                // servers, so getRemintCancelStatus tries them only after those.
                AppendClosestConfigurationServers();
                // The admin check comes after parsing, so SilentInstall already decides whether
                // the error is shown on the console.
                if (!isAdmin())
                {
                    CertificateActivatorLogger.Error(COMPONENT_NAME, "You need Administrator privileges to run the Certificate Activator", !SilentInstall);
                    return false;
                }
                // From here on the log goes to system-update\{UpdateGuid} under the log directory,
                // the same folder that holds configuration-servers.txt.
                CertificateActivatorLogger.init(CertificateActivatorLogger.LOG_FILE, Path.Combine(Path.Combine(BuildConfig.LOG_DIR, "system-update"), ArgumentParser.UpdateGuid));

                //build up the ActivationData
                activationData.CaType = ArgumentParser.CAType;
                // activationData is the single static instance later handed to each activator's
                // Validate or Activate call, so these fields must be set before RunValidator runs.
                activationData.RemintMode = ArgumentParser.RemintMode;
                activationData.IsCaExpired = ArgumentParser.IsCAExpired;
                activationData.RemintType = ArgumentParser.RemintType;

                // The proxy is only logged here; getRemintCancelStatus passes it on to the
                // cancelled-GUID web service call.
                if (ArgumentParser.HttpProxy != null)
                {
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "Using configured proxy :" + ArgumentParser.HttpProxy + "...");
                }

                // Asks the servers whether this update GUID was cancelled. As a side effect, the
                // folders of successfully cancelled remints are deleted, along with the schedule
                // file for this GUID. A null result means the GUID was not in the returned list,
                // and activation goes on.
                string remintCancelStatus = getRemintCancelStatus();
                if ("REMINT_CANCEL_SUCCESS".Equals(remintCancelStatus, StringComparison.OrdinalIgnoreCase))
                {
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "The current activation operation is already cancelled. Not proceeding with activation and removing the schedule file", !SilentInstall);
                    WaitForUserInput();
                    return false;
                }
                else if ("REMINT_CANCEL_STARTED".Equals(remintCancelStatus, StringComparison.OrdinalIgnoreCase))
                {
                    // A cancel that is still running blocks activation without removing anything,
                    // so the next scheduled run checks again.
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "The remint cancel has been initiated and is in progress. Will try next time", !SilentInstall);
                    WaitForUserInput();
                    return false;
                }
                // Activation depends on the system update having succeeded; an error status stops
                // here and points the user to the manual certificate update tool.
                if (hasSUFailed())
                {
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "System Update failed with errors.... Errors would have been logged in system-update.log file...", !SilentInstall);
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "Please run TalsaRio Certificate Update to proceed with the remint...", !SilentInstall);
                    WaitForUserInput();
                    return false;
                }
                // ActivateAgent creates agentActivationCPR once the satellite part has finished;
                // while the file is absent, satellite work is still pending and the block below
                // prepares it.
                string partialActivationFile = Path.Combine(Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid), "agentActivationCPR");
                if (IsAuthSatellite && !File.Exists(partialActivationFile))
                {
                    JettyConfigInfo configInfo = new JettyConfigInfo();
                    configInfo.Initialize();
                    FileInfo fileInfo = new FileInfo(configInfo.KeyStorePath);
                    // These three files are switched over during satellite activation.
                    // ShouldRunActivator reads this same array to require a temporary copy of each
                    // file for an internal CA, so the array must be filled before that check.
                    AuthSatelliteCertActivator.FilesToSwitchOver = new string[] {
                        fileInfo.FullName,
                        Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), "ats-client-store.jks"),
                         Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), "casaSigning.cer")};
                    activationData.JettyConfigInfo = configInfo;
                    // Temporary keystore path: the keystore file name plus TEMP_FILE_EXT, inside
                    // the update's security folder.
                    string tempRemintKeyStore = Path.Combine(Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid), fileInfo.Name + CertificateConstants.TEMP_FILE_EXT);
                    // An existing temporary keystore means an earlier run already produced it, so
                    // CreateNewKeyStore is turned off and that keystore is used rather than a new
                    // one.
                    if (File.Exists(tempRemintKeyStore))
                    {
                        activationData.CreateNewKeyStore = false;
                    }
                }

                // Before we even start the activation, we need to validate that is what we are trying to do is indeed safe!! 
                // We don't do this validation for agents because the repairagent call is going to bring it correctly anyway.
                bool shouldRunActivator = ShouldRunActivator();
                if(!shouldRunActivator)
                {
                    // This means that necessary files were deleted.  Either they are deliberately deleted or
                    // this script is getting run in a different node?  If its a separate node we should simply quit
                    // If this is the same node, we should log enough info that its clear to the support teams what the issue was
                    CertificateActivatorLogger.Error(COMPONENT_NAME, "Failed to locate one or more certificate files on the device. This may mean that the certificate udpate has already been run successfully. If you are not sure about the status of the device, run the TalsaRio Certificate Update tool", !SilentInstall);
                    WaitForUserInput();
                    return false;
                }
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Error(COMPONENT_NAME, "Caught exception while initializing the activator: " + e.ToString(), !SilentInstall);
                // For satellites the failure is also reported to the server as
                // CERTIFICATE_ACTIVATION_FAILED; agents only log it.
                if (IsAuthSatellite)
                {
                    UpdateSuStatus(UpdateStatus.CERTIFICATE_ACTIVATION_FAILED.ToString(), StatusMessage.CERTIFICATE_ACTIVATION_FAILED.ToString(), null, true);
                }
                CertificateActivatorLogger.Debug(COMPONENT_NAME, "******************************Exiting Certificate Activator******************************");
                WaitForUserInput();
                return false;
            }
            // Validation runs even when ArgumentParser.CertificateCheck is set; in that mode the
            // activation block is skipped and only the validation result is returned.
            success = RunValidator();
            if (success && !ArgumentParser.CertificateCheck)
            {                
                string customSecurityDir = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid);
                string partialActivationFile = Path.Combine(customSecurityDir, "agentActivationCPR");
                try
                {
                    // if both the files are existing then 
                    if (IsAuthSatellite && !File.Exists(partialActivationFile))
                    {
                        // The agent and Jetty services are stopped only while satellite activation
                        // is still pending, so satellite activation runs with both down; each stop
                        // is followed by a 5-second pause.
                        StopService(CertificateConstants.ZMD_SERVICE);
                        Thread.Sleep(5000);
                        StopService(CertificateConstants.JETTY_SERVICE_SHORT_NAME);
                        Thread.Sleep(5000);
                    }
                    // RunActivator does the satellite part if it is still pending, then the agent
                    // part, and reports status itself.
                    success = RunActivator();
                }
                catch(Exception e)
                {
                    // A StopService failure also lands here because it throws
                    // CertificateActivatorException, so activation is skipped and the failure is
                    // reported.
                    success = false;
                    CertificateActivatorLogger.Error(COMPONENT_NAME, "Exception occurred during activation - " + e.ToString());                    
                    UpdateSuStatus(UpdateStatus.CERTIFICATE_ACTIVATION_FAILED.ToString(), StatusMessage.CERTIFICATE_ACTIVATION_FAILED.ToString(), null, true);
                    WaitForUserInput();
                }
                finally
                {
                    // Whatever happened, the agent (ZMD) service is started again, even when it
                    // was never stopped, because StartService does nothing when the service
                    // already runs. Each start is wrapped separately so that one failure does not
                    // prevent the other.
                    try
                    {
                            StartService(CertificateConstants.ZMD_SERVICE);
                    }
                    catch (Exception e)
                    {
                        CertificateActivatorLogger.Error(COMPONENT_NAME, "Exception occurred while starting the Agent(ZMD) service -" + e.ToString());
                    }

                    Thread.Sleep(5000);
                    // Jetty is restarted on every satellite run, not only when it was stopped
                    // above.
                    if (IsAuthSatellite)
                    {
                        try
                        {
                            StartService(CertificateConstants.JETTY_SERVICE_SHORT_NAME);
                        }
                        catch (Exception e)
                        {
                            CertificateActivatorLogger.Error(COMPONENT_NAME, "Exception occurred while starting the Auth(Jetty) service -" + e.ToString());
                        }
                    }
                    CertificateActivatorLogger.Debug(COMPONENT_NAME, "******************************Exiting Certificate Activator******************************");
                }
            }
            // success is false when validation or activation failed; with CertificateCheck set it
            // reflects validation alone.
            return success;
        }

        private static bool hasSUFailed()
        {
            bool sufFailed = false;
            string logFileLocation = Path.Combine(BuildConfig.LOG_DIR, "system-update");
            UpdateStatus status = UpdateStatus.UNKNOWN;
            StatusMessage statusMessage = StatusMessage.UNKNOWN;

            // Reads the last status recorded for this update GUID under the system-update log
            // folder for the ZENUpdater component. Only FINISHED_WITH_ERROR and ERROR count as
            // failure; any other status, UNKNOWN included, lets activation go on.
            SharedUtilities.readLastStatus(logFileLocation, ArgumentParser.UpdateGuid, out status, out statusMessage, "ZENUpdater");
            if (UpdateStatus.FINISHED_WITH_ERROR.ToString().Equals(status.ToString(), StringComparison.OrdinalIgnoreCase) ||
                UpdateStatus.ERROR.ToString().Equals(status.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                sufFailed = true;
                CertificateActivatorLogger.Info(COMPONENT_NAME, "Status : " + status.ToString(), !SilentInstall);
                CertificateActivatorLogger.Info(COMPONENT_NAME, "Message : " + statusMessage.ToString(), !SilentInstall);
            }
            return sufFailed;
        }
        /// <summary>
        /// AppendClosestConfigurationServers is to get the configuration servers from the file and append them to the 
        /// current lis to process
        /// </summary>
        private static void AppendClosestConfigurationServers()
        {
            // configuration-servers.txt is read from the same per-update log folder that Run later
            // logs to.
            string guidFolder = Path.Combine(Path.Combine(BuildConfig.LOG_DIR, "system-update"), ArgumentParser.UpdateGuid);
            string configServerFile = Path.Combine(guidFolder, "configuration-servers.txt");
            // A null list leaves ArgumentParser.ServerURI unchanged.
            ArrayList urilist = SharedUtilities.GetConfigurationServers(configServerFile);
            if (urilist != null)
            {
                // currentURIList is the list object taken from ArgumentParser, so entries are
                // appended in place and then assigned back.
                List<string> currentURIList = ArgumentParser.ServerURI;
                string serverURI = null;
                int port = 443;
                foreach (string line in urilist)
                {
                    // Lines in host:port form are read as https addresses.
                    string uri = line.Contains("://") ? line : "https://" + line;
                    port = 443;
                    if (SharedUtilities.GetPortFromURI(uri) > 0)
                    {
                        port = SharedUtilities.GetPortFromURI(uri);
                    }
                    // Each entry is stored as host:port with the scheme dropped;
                    // ServiceUtil.GetCAServiceURI later turns it into a service address.
                    serverURI = SharedUtilities.GetHostNameFromURI(uri) + ":" + port;
                    currentURIList.Add(serverURI);
                }
                ArgumentParser.ServerURI = currentURIList;
            }
        }
        /// <summary>
        /// Run the Validation activity - mainly done for external CA.
        /// </summary>
        /// <returns></returns>
        private static bool RunValidator()
        {
            bool success = true;
            // Validation happens only on satellites that use an external CA; every other case
            // returns true without any checks.
            if (IsAuthSatellite && ArgumentParser.CAType.Equals(CertificateConstants.CA_TYPE_EXTERNAL, StringComparison.OrdinalIgnoreCase))
            {
                string customSecurityDir = Path.Combine(Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid), "agentActivationCPR");
                string combineFile = Path.Combine(Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid), CertificateActivatorConstants.PARTIAL_ACTIVATION_COMPLETED);
                // Both markers absent means the satellite part has not yet started, so the
                // certificates are validated only then and not again after a partial run.
                if (!File.Exists(combineFile) && !File.Exists(customSecurityDir))
                {
                    try
                    {
                        // The validated instance is kept in _activator, and RunActivator reuses it
                        // instead of creating a new one, so anything Validate stored on it carries
                        // over into Activate.
                        _activator = new AuthSatelliteCertActivator();
                        _activator.Validate(ArgumentParser.CaCommonName, activationData);
                        // After a successful validation the server is told the update is pending
                        // activation.
                        UpdateSuStatus(UpdateStatus.PENDING_CERTIFICATE_ACTIVATION.ToString(), StatusMessage.PENDING_CERTIFICATE_ACTIVATION.ToString(), null, true);
                    }
                    catch (CertificateActivatorException e)
                    {
                        CertificateActivatorLogger.Info(COMPONENT_NAME, "Certificate verification failed for authentication satellite... Exception Message " + e.ToString());
                        // The exception message is used as a StatusMessage enum name; any other
                        // message is sent as ERROR_GENERIC.
                        StatusMessage message;
                        UpdateSuStatus(UpdateStatus.CERTIFICATE_VERIFICATION_FAILED.ToString(), (Enum.TryParse(e.Message, out message) ? message : StatusMessage.ERROR_GENERIC).ToString(), null, true);
                        // Returning false stops Run before any service is stopped or any file is
                        // changed.
                        success = false;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// This is the main run method that gets called from here.
        /// </summary>
        /// <returns> true for success and false for failure.</returns>
        private static bool RunActivator()
        {
            // The agentActivationCPR marker decides which parts still run: when it is absent,
            // satellites run satellite activation before the agent part; when it is present, only
            // the agent part is retried.
            bool authCertActivated = false;
            string securityDir = Path.Combine(Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid), "agentActivationCPR");
            if (!File.Exists(securityDir))
            {
                try
                {
                    if (IsAuthSatellite)
                    {
                        CertificateActivatorLogger.Info(COMPONENT_NAME, "This device is an Authentication Satellite Server");
                        CertificateActivatorLogger.Info(COMPONENT_NAME, "Performing certificate activation for authentication satellite...");
                        // Reuses the instance RunValidator validated, if there was one.
                        if (_activator == null)
                        {
                            _activator = new AuthSatelliteCertActivator();
                        }
                        authCertActivated = _activator.Activate(activationData);                        
                    }
                    else
                    {
                        // Non-satellite devices have no satellite part, so they go straight to
                        // agent activation.
                        authCertActivated = true;
                    }
                }
                catch (Exception e)
                {
                    authCertActivated = false;
                    // Exceptions from Activate count as failure; the finally block then reports
                    // it.
                    CertificateActivatorLogger.Error(COMPONENT_NAME, "Error during auth certificate activation: " + e.ToString(), !SilentInstall);
                    WaitForUserInput();
                }
                finally
                {
                    // Status reporting and bookkeeping happen only for satellites. On success the
                    // update GUID moves from the in-process list to the completed list, and the
                    // satellite activator cleans up before ActivateAgent replaces _activator.
                    if (IsAuthSatellite)
                    {
                        if (authCertActivated)
                        {
                            CertificateActivatorLogger.Debug(COMPONENT_NAME, "Updating the activation status to server -" + StatusMessage.FINISHED.ToString());                            
                            UpdateSuStatus(UpdateStatus.FINISHED.ToString(), StatusMessage.FINISHED.ToString(), null, true);
                            CertificateActivatorLogger.Debug(COMPONENT_NAME, "Adding the System Update Guid in update-completed file ");
                            AppliedSystemUpdateManager.Instance.AddCompletedUpdate(ArgumentParser.UpdateGuid);
                            CertificateActivatorLogger.Debug(COMPONENT_NAME, "Removing the System Update Guid in update-inprocess file ");
                            AppliedSystemUpdateManager.Instance.RemoveInProcessUpdate(ArgumentParser.UpdateGuid);
                            CleanUp();
                        }
                        else
                        {
                            CertificateActivatorLogger.Debug(COMPONENT_NAME, "Updating the activation status to server -" + StatusMessage.CERTIFICATE_ACTIVATION_FAILED.ToString());
                            UpdateSuStatus(UpdateStatus.CERTIFICATE_ACTIVATION_FAILED.ToString(), StatusMessage.CERTIFICATE_ACTIVATION_FAILED.ToString(), null, true);
                            CertificateActivatorLogger.Error(COMPONENT_NAME, "Auth Certificate Activation failed", !SilentInstall);
                            WaitForUserInput();
                        }
                    }
                }
            }
            else
            {
                // With the marker present, the satellite part already finished in an earlier run.
                authCertActivated = true;
            }
            if (authCertActivated)
            {
                // Agent activation runs only after a satellite part that succeeded or had already
                // finished; its result replaces authCertActivated.
                authCertActivated = ActivateAgent();
                
                // Imaging satellite activation happens only for a zone remint (RemintType equal to
                // ZONE_REMINT, ignoring case) on a device with the imaging role.
                if (authCertActivated && CertificateActivatorConstants.ZONE_REMINT.Equals(activationData.RemintType, StringComparison.OrdinalIgnoreCase) && SharedUtilities.ImagingRoleEnabled())
                {
                    authCertActivated = ActivateImagingSatellite();
                }
                if (authCertActivated)
                {
                    // Files in the remint repository are removed only when every step succeeded; a
                    // failed run leaves them in place.
                    CleanUpRemintRepo();
                }
            }
            // In interactive mode the console waits for a key before returning; the satellite
            // failure paths above may already have waited once.
            WaitForUserInput();
            return authCertActivated;
        }

        private static void CleanUpRemintRepo()
        {
            // Only files directly inside the folder are deleted; subfolders and the folder itself
            // stay.
            if (Directory.Exists(CertificateConstants.REMINT_REPO))
            {
                string[] files = Directory.GetFiles(CertificateConstants.REMINT_REPO);
                foreach(string file in files)
                {
                    try
                    {
                        // Clearing the attributes first lets read-only files be deleted; a file
                        // that still cannot be removed is silently skipped.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private static bool ActivateImagingSatellite()
        {
            try
            {
                // This replaces _activator, so the CleanUp in the finally block calls Cleanup on
                // the imaging activator.
                _activator = new ImagingSatelliteActivator();
                _activator.Activate(activationData);
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Debug(COMPONENT_NAME, "Exception while performing activity for imaging role:" + e.StackTrace);
                CertificateActivatorLogger.Debug(COMPONENT_NAME, "Try restarting the Novell TalsaRio Preboot Service (Imaging Service) manually... ");
            }
            finally
            {
                CleanUp();
            }
            // Always true: an imaging failure is logged with a hint to restart the imaging service
            // manually and does not fail the activation.
            return true;
        }

        private static string GetLocalUserName(string sid)
        {
            IntPtr pSid = IntPtr.Zero;
            int cchName = 0;
            int cchReferencedDomainName = 0;
            int peUse;
            StringBuilder referencedDomainName = new StringBuilder();
            StringBuilder name = new StringBuilder();
            bool success;
            // Resolves a string SID to its account name. ConvertStringSidToSid yields a native SID
            // pointer, which is freed on each exit path below.
            success = ConvertStringSidToSid(sid, ref pSid);
            if (success == false)
            {
                int err = Marshal.GetLastWin32Error();
                // Free the memory
                Marshal.FreeHGlobal(pSid);
                throw new Exception();
            }
            // Get required buffer size 
            success = LookupAccountSid(null, pSid, name, ref cchName, referencedDomainName, ref cchReferencedDomainName, out peUse);
            // Invoke the method again with the correctly sized buffers
            referencedDomainName = new StringBuilder((int)cchReferencedDomainName);
            // The first call's result is ignored because, with zero lengths, it only reports the
            // sizes needed; the buffers are now created with those capacities.
            name = new StringBuilder((int)cchName);
            success = LookupAccountSid(null, pSid, name, ref cchName, referencedDomainName, ref cchReferencedDomainName, out peUse);
            if (success == false)
            {
                int err = Marshal.GetLastWin32Error();
                // Free the memory
                Marshal.FreeHGlobal(pSid);
                throw new Exception();
            }
            // Free the memory
            Marshal.FreeHGlobal(pSid);
            // Only the account name is returned; the referenced domain name is discarded.
            return name.ToString();
        }

        /// <summary> 
		/// Find whether the current user is an admin. We do this by checking if the current user is SYSTEM or member of local administrator group group
		/// </summary> 
		/// <returns> true if the current user is an admin, false otherwise </returns> 
		public static bool isAdmin()
        {
            //check if we are SYSTEM 
            bool isaAdmin = false;
            // Three checks run in order and stop at the first success: the SYSTEM account, then
            // local Administrators membership, then Domain Admins membership.
            isaAdmin = isSystemAccount();
            if (isaAdmin)
            {
                CertificateActivatorLogger.Info(COMPONENT_NAME, "Running as SYSTEM, proceed...");
            }

            if (!isaAdmin)
            {
                //check for local admin...
                CertificateActivatorLogger.Info(COMPONENT_NAME, "Attempting to find groups for user " + Environment.UserDomainName + "\\" + Environment.UserName);
                
                IntPtr groupInfo;
                uint entriesRead, totalEntries;

                int rv = NetUserGetLocalGroups(null, Environment.UserDomainName + "\\" + Environment.UserName, 0, LG_INCLUDE_INDIRECT, out groupInfo, MAX_PREFERRED_LENGTH, out entriesRead, out totalEntries);
                if (rv == 0)
                {
                    LOCALGROUP_USERS_INFO_0[] items = new LOCALGROUP_USERS_INFO_0[entriesRead];
                    // The array is walked with pointer arithmetic: each entry is one pointer, so
                    // offset advances 8 bytes per group in a 64-bit process and 4 in a 32-bit one.
                    IntPtr offset = groupInfo;
                    // GetLocalUserName throws if the SID cannot be resolved, and Run's first-phase
                    // catch then reports the exception.
                    string adminGroupName = GetLocalUserName(ADMIN_GROUP_SID);
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "Group name for well known admin group: " + adminGroupName);
                    for (int cnt = 0; cnt < entriesRead; cnt++)
                    {
                        items[cnt] = (LOCALGROUP_USERS_INFO_0)Marshal.PtrToStructure(offset, typeof(LOCALGROUP_USERS_INFO_0));
                        offset = (IntPtr)(offset.ToInt64() + Marshal.SizeOf(typeof(LOCALGROUP_USERS_INFO_0)));
                        CertificateActivatorLogger.Info(COMPONENT_NAME, "Found group: " + items[cnt].lgrui0_name);

                        // The comparison is ordinal and case-sensitive, against the resolved
                        // Administrators name.
                        if (adminGroupName.Equals(items[cnt].lgrui0_name))
                        {
                            CertificateActivatorLogger.Info(COMPONENT_NAME, Environment.UserDomainName + "\\" + Environment.UserName + " member of administrators group");
                            isaAdmin = true;
                            break;
                        }
                    }
                    // The buffer allocated by NetUserGetLocalGroups is freed once the loop ends or
                    // breaks.
                    NetApiBufferFree(groupInfo);
                }
                else
                {
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "NetUserGetLocalGroups returned an unexpected value: " + rv);
                }
            }
            if (!isaAdmin)
            {
                // Only users who are neither SYSTEM nor local administrators reach the Domain
                // Admins check.
                isaAdmin = isDomainAdminUser();
            }
            return isaAdmin;
        }

        /// <summary>
        /// This method is used to find whether the process is being run under SYSTEM. If it is SYSTEM
        /// we let it go through 
        /// </summary>
        /// <returns></returns>
        public static bool isSystemAccount()
        {
            // Any exception while reading the identity is logged and treated as not SYSTEM.
            bool isaAdmin = false;
            try
            {
                CertificateActivatorLogger.Info(COMPONENT_NAME, "Checking if this account is SYSTEM");
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                if (identity != null && identity.IsSystem)
                {
                    isaAdmin = true;
                }
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Info(COMPONENT_NAME, "Exception while checking if the process is being run as SYSTEM. Exception: " + e.Message);
            }
            return isaAdmin;
        }

        /// <summary>
        /// This method is used to check if the user is part of the domain admin group 
        /// </summary>
        /// <returns></returns>
        private static bool isDomainAdminUser()
        {
            CertificateActivatorLogger.Info(COMPONENT_NAME, "Attempting to validate whether user is domain admin");        
            
            WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();

            WindowsPrincipal winPrincipal = new WindowsPrincipal(windowsIdentity);

            // DomainName is fully-qualified DNS name of the current domain
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();

            // Builds the role name from the machine's DNS domain, so a domain named D gives
            // D\Domain Admins, and asks whether the current token's principal belongs to that
            // role.
            bool isDomainAdmin = winPrincipal.IsInRole(ipProperties.DomainName + "\\Domain Admins");

            if (isDomainAdmin)
            {
                CertificateActivatorLogger.Info(COMPONENT_NAME, "User is an admin in domain : " + ipProperties.DomainName);
            }
            else
            {
                CertificateActivatorLogger.Info(COMPONENT_NAME, "User is not an admin in domain : " + ipProperties.DomainName);
            }
            return isDomainAdmin;
        }

        /// <summary>
        /// WaitForUserInput - method inserted to allow the user to see what is happenning and not just close the console window
        /// </summary>
        private static void WaitForUserInput()
        {
            // Blocks only in interactive mode; ReadKey(true) waits for a key without echoing it.
            if (!SilentInstall)
            {
                Console.WriteLine("Press any key to exit");
                Console.ReadKey(true);
            }
        }

        /// <summary>
        ///    Summary:
        ///     Changes the status reported by the certificate activator.
        /// </summary>
        private static void UpdateSuStatus(string updateStatus, string statusMessage, string[] messageParams, bool sendToServer)
        {
            try
            {
                // Exceptions from the status sender are logged and swallowed, so a reporting
                // failure never changes the activation result; every call in this class passes
                // null message parameters and sendToServer true.
                StatusSender.setStatus(updateStatus, statusMessage, messageParams, sendToServer);
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Error(COMPONENT_NAME, "Failed to update certificate update status. Error: " + e.Message);
            }
        }

        /// <summary>
        /// ActivateAgent - activates agent for both auth satllites as well as regular workstations
        /// </summary>
        /// <returns></returns>
        private static bool ActivateAgent()
        {
            bool success = false;
            try
            {
                // The marker is written before agent activation starts, so if that activation
                // fails, the next run skips the satellite part and retries only the agent.
                createAgentActivationCPR();
                CertificateActivatorLogger.Info(COMPONENT_NAME, "Performing certificate activation for agent...");
                // Replaces _activator with the agent activator, so the CleanUp below cleans up the
                // agent activation.
                _activator = new AgentCertActivator();
                success = _activator.Activate(activationData);
                if (success)
                {
                    CleanUp();
                    // The post-remint cleanup XML is built from the schedule data before
                    // CleanUpCertificateScheduleFile runs. That deletion comes last, so Main
                    // treats activation as done only after all the other success steps.
                    createPostRemintCleanUpXML();
                    CleanUpCertificateScheduleFile();
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "Certificate activation finished successfully...", !SilentInstall);
                }
                else
                {
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "Agent activation failed.. Run 'zac ref' to trigger again..", !SilentInstall);
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "Certificate activation failed...", !SilentInstall);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and give false; the marker created above stays in place.
                CertificateActivatorLogger.Info(COMPONENT_NAME, "Error during agent certificate activation: " + e.ToString());
            }
            return success;
        }

        private static void createPostRemintCleanUpXML()
        {
            try
            {
                // Reads the schedule file and takes the cert cleanup schedule and the current CA
                // certificate. It writes them to a new document whose root ELEMENT_NAME_POSTREMINT
                // holds ELEMENT_NAME_OLDCACERTIFICATE with the certificate text and
                // ELEMENT_NAME_CERT_CLEANUP_SCHEDULE with the schedule copied in as inner XML.
                XmlDocument xmlDoc = XPathUtil.getDocument(CertificateActivatorConstants.SCHEDULE_FILE);
                string certCleanupSchedule = GetRemintScheduleString (xmlDoc, CertificateActivatorConstants.ELEMENT_NAME_CERT_CLEANUP_SCHEDULE);
                string oldCACert = GetValueFromScheduleFile(xmlDoc, CertificateActivatorConstants.XPATH_EXPRESSION_FOR_CURRENTCACERT);
                // If either value is null or empty, no file is written and any existing cleanup
                // file is left as it is.
                if (!string.IsNullOrEmpty(certCleanupSchedule) && !string.IsNullOrEmpty(oldCACert))
                {
                    XmlDocument document = new XmlDocument();
                    XmlNode node1 = document.CreateElement(CertificateActivatorConstants.ELEMENT_NAME_POSTREMINT);
                    document.AppendChild(node1);

                    XmlNode node2 = document.CreateElement(CertificateActivatorConstants.ELEMENT_NAME_OLDCACERTIFICATE);
                    node2.InnerText = oldCACert;
                    node1.AppendChild(node2);

                    node2 = document.CreateElement(CertificateActivatorConstants.ELEMENT_NAME_CERT_CLEANUP_SCHEDULE);
                    node2.InnerXml = certCleanupSchedule;
                    node1.AppendChild(node2);

                    // Deletion errors are ignored; Save then writes the new file at the same path.
                    if ( File.Exists(CertificateActivatorConstants.POST_REMINT_CLEANUP_SCHEDULE_FILE))
                    {
                        try
                        {
                            File.Delete(CertificateActivatorConstants.POST_REMINT_CLEANUP_SCHEDULE_FILE);
                        }
                        catch { }
                    }

                    CertificateActivatorLogger.Info(COMPONENT_NAME, "Creating " + CertificateActivatorConstants.POST_REMINT_CLEANUP_SCHEDULE_FILE);
                    document.Save(CertificateActivatorConstants.POST_REMINT_CLEANUP_SCHEDULE_FILE);
                }
            }
            catch (Exception e)
            {
                // All failures are only logged, so agent activation still counts as successful.
                CertificateActivatorLogger.Error(COMPONENT_NAME, "Error creating " + CertificateActivatorConstants.POST_REMINT_CLEANUP_SCHEDULE_FILE + ". Exception : " + e.Message);
            }
        }

        private static string GetRemintScheduleString(XmlDocument xmlDoc, string scheduleString)
        {
            // Only the Schedule step carries the ns prefix, so Remint and the named schedule
            // element are matched without a namespace, while Schedule must be in the registered
            // namespace. Example: scheduleString X gives /Remint/X/ns:Schedule.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("ns", "http://www.novell.com/TalsaRio/v1.0");
            return XPathUtil.getNodeStringForExpression(xmlDoc, nsmgr, "/Remint/" + scheduleString + "/ns:Schedule");
        }

        /// <summary>
        /// Retrieve only a single value 
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="expression"></param>
        /// <returns></returns>
        private static string GetValueFromScheduleFile(XmlDocument xmlDoc, string expression)
        {            
            // Returns the InnerText of the node the expression selects, or null when nothing
            // matches.
            string outputValue = null;
            XmlNode node = XPathUtil.getNodeForExpression(xmlDoc, expression);
            if (node != null)
            {
                outputValue = node.InnerText;
            }
            return outputValue;
        }

        /// <summary>
        /// createAgentActivationCPR - creates the agentActivationCPR marker file in the update's security folder
        /// if it does not exist yet.
        /// </summary>
        private static void createAgentActivationCPR()
        {
            // Path: security\{UpdateGuid}\agentActivationCPR under the configuration directory.
            string securityDir = Path.Combine(Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid), "agentActivationCPR");
            // if both the files are existing then 
            if (IsAuthSatellite && File.Exists(securityDir))
            {
                // For satellites, an existing marker means this is a retry after the agent part
                // failed; only messages are logged, and the marker stays.
                CertificateActivatorLogger.Info(COMPONENT_NAME, "Auth Satellite activation has already been run successfully....", !SilentInstall);
                CertificateActivatorLogger.Info(COMPONENT_NAME, "Activating agent again as previous attempt to activate was unsuccessful....", !SilentInstall);
            }

            if(!File.Exists(securityDir))
            {
                // Creates the update folder, and the security folder above it when needed, before
                // writing the marker.
                if (!Directory.Exists(Path.GetDirectoryName(securityDir)))
                {
                    string parentFolder = Path.GetDirectoryName(securityDir);
                    if (!Directory.Exists(Path.GetDirectoryName(parentFolder)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(parentFolder));
                    }
                    Directory.CreateDirectory(parentFolder);
                }
                // Close releases the handle at once, leaving an empty file whose existence is the
                // only signal.
                File.Create(securityDir).Close();
            }
        }

        /// <summary>
        /// CleanUp - for the period of running of the certificate activator to work. 
        /// </summary>
        private static void CleanUp()
        {
           // Calls Cleanup on whichever activator _activator holds at the moment; errors are
           // logged and never thrown, and nothing happens when no activator was set.
           try
            {
                if( _activator != null)
                {
                    _activator.Cleanup();
                }
            }
            catch(Exception e)
            {
                CertificateActivatorLogger.Info(COMPONENT_NAME, "Error during clean up: " + e.Message);
            }
        }

        /// <summary>
        /// ShouldRunActivator - checks whether we should run the activator or not, based on whether some key files are present in special cases.
        /// </summary>
        /// <returns></returns>
        private static bool ShouldRunActivator()
        {
            // Returns false only for a satellite whose work is still pending but whose prepared
            // files are missing; every other case returns true.
            bool toRun = true;
            string securityDir = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid);
            string customSecurityDir = Path.Combine(securityDir, "agentActivationCPR");

            // validation will be done only if the combined folder and the auth satellite folder is existing
            //          the auth satellite folder will not be existing if the activation failed at some point or it has still
            //          not started itself. 
            // at first - should be ok
            if (IsAuthSatellite && !File.Exists(Path.Combine(securityDir, CertificateActivatorConstants.PARTIAL_ACTIVATION_COMPLETED)) && !File.Exists(customSecurityDir))
            {
                // Internal CA: every file in FilesToSwitchOver needs a prepared copy named with
                // the file name plus TEMP_FILE_EXT in the update folder. Example: for
                // casaSigning.cer the check looks for casaSigning.cer followed by TEMP_FILE_EXT;
                // the first missing copy stops the loop.
                if (ArgumentParser.CAType.Equals(CertificateConstants.CA_TYPE_INTERNAL, StringComparison.OrdinalIgnoreCase))
                {
                    // this should stop running for internal ca if all files are not there!!! 
                    foreach (string inputFile in AuthSatelliteCertActivator.FilesToSwitchOver)
                    {
                        string actualName = new FileInfo(inputFile).Name;
                        FileInfo remintFile = new FileInfo(Path.Combine(securityDir, actualName + CertificateConstants.TEMP_FILE_EXT));
                        if (!remintFile.Exists)
                        {
                            toRun = false;
                            break;
                        }
                    }
                }
                else if (ArgumentParser.CAType.Equals(CertificateConstants.CA_TYPE_EXTERNAL, StringComparison.OrdinalIgnoreCase))
                {
                    // check one file 
                    FileInfo f = new FileInfo(Path.Combine(securityDir, CertificateActivatorConstants.EXTERNAL_REMINT_IN_PROGRESS));
                    // External CA: only the EXTERNAL_REMINT_IN_PROGRESS marker in the update
                    // folder is checked; any other CA type passes.
                    if (!f.Exists)
                    {
                        toRun = false;
                    }
                }
            }
            return toRun;
        }
        
        /// <summary>
        /// Returns the remint status as string, like REMINT_CANCEL_UNKNOWN, REMINT_CANCEL_STARTED, REMINT_CANCEL_FAILED, REMINT_CANCEL_SUCCESS.
        /// If the call to the server is not successful, it would throw exception CertificateActivatorException.CERTIFICATE_ACTIVATOR_EXCEPTION
        /// with error CertificateActivatorException.ERROR_GETTING_CANCELED_GUIDS;
        /// if the call is successful and the clean up of files and folders is not successful, it would throw exception CertificateActivatorException.CERTIFICATE_ACTIVATOR_EXCEPTION
        /// with error CertificateActivatorException.ERROR_CLEANING_UP_CANCELED_REMINTS.
        /// </summary>
        /// <returns></returns>
        private static string getRemintCancelStatus()
        {
            // The callback is set on ServicePointManager, so it applies process-wide to every
            // later HTTPS request, not only to the calls in this method.
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CertManager.ValidateServerCertificate);
            bool bSuccess = false;
            bool serverCallSuccess = false;
            CanceledRemintObject[] list = null;
            string status = null;
            // Counts rounds over the server list; at most three rounds are made.
            int iterations = 0;
            // A missing or empty server list throws at once, which Run's first phase treats as an
            // initialization failure.
            if (ArgumentParser.ServerURI == null || ArgumentParser.ServerURI.Count == 0)
            {
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_GETTING_CANCELED_GUIDS, "No server URIs available to get list of canceled remints!");
            }
            
            do
            {
                iterations++;
                foreach (string serverURI in ArgumentParser.ServerURI)
                {
                    try
                    {
                        // Each server entry is turned into the CA service address before the
                        // cancelled-GUID call.
                        string caSericeURI = ServiceUtil.GetCAServiceURI(serverURI);
                        CertificateActivatorLogger.Info(COMPONENT_NAME, "Trying " + caSericeURI + " to get list of canceled remints.");
                        list = CertificateUtil.getCancelledGuids(caSericeURI, ArgumentParser.HttpProxy);
                        // A null or empty list still counts as a successful call; status then
                        // stays null, meaning not cancelled.
                        if (list != null && list.Length > 0)
                        {
                            string currentGuid = ArgumentParser.UpdateGuid;
                            foreach (CanceledRemintObject cancelled in list)
                            {
                                // GUIDs are compared ignoring case. Any matching entry ends the
                                // scan with its status, but only REMINT_CANCEL_SUCCESS sets
                                // bSuccess.
                                if (currentGuid.Equals(cancelled.GUID, StringComparison.OrdinalIgnoreCase))
                                {
                                    status = cancelled.Status;
                                    if (!"REMINT_CANCEL_SUCCESS".Equals(status, StringComparison.OrdinalIgnoreCase))
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        bSuccess = true;
                                        break;
                                    }
                                }
                            }
                        }
                        // The first server that answers ends the round; the remaining servers are
                        // not asked.
                        serverCallSuccess = true;
                        break;
                    }
                    catch (Exception e)
                    {
                        CertificateActivatorLogger.DebugAlways(COMPONENT_NAME, "Web service call getCancelledGuids failed for uri: " + serverURI + ". Exception: " + e.Message);
                        CertificateActivatorLogger.Info(COMPONENT_NAME, "sleeping for : " + (iterations * 10) + " secs before trying again...");
                        // The wait grows with the round: 10 seconds after each failed server in
                        // round one, 20 in round two, 30 in round three. Example: with two servers
                        // both failing in all three rounds, the method waits 2×(10+20+30) = 120
                        // seconds before it throws.
                        Thread.Sleep(iterations * 10 * 1000);
                    }
                }
                if (serverCallSuccess)
                {
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "Successfully got remint cancelled status...");
                    break;
                }
                else
                {
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "Unable to get remint cancelled status, number of times tried already: " + iterations);
                }
            }
            while (iterations < 3);
            
           if (serverCallSuccess)
           {
                try
                {
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "Obtained list of canceled remints if any.");
                    if (bSuccess)
                    {
                        // The schedule file is removed only when the current GUID was cancelled
                        // successfully, and then only if the file belongs to this GUID.
                        removeCancelledScheduleFile();
                    }
                    // Every successfully cancelled GUID in the list has its security folder
                    // removed, not only the current one.
                    clearFutureFilesforCancelledOperations(list);
                }
                catch (Exception e)
                {
                    CertificateActivatorLogger.DebugAlways(COMPONENT_NAME, "Error in deleting files/folders of canceled remints. Exception: " + e.Message);
                    // Cleanup errors become ERROR_CLEANING_UP_CANCELED_REMINTS, so Run stops even
                    // though a server answered.
                    throw new CertificateActivatorException(CertificateActivatorException.ERROR_CLEANING_UP_CANCELED_REMINTS, "Error in deleting files/folders of canceled remints");
                }
           }
           else
           {
               throw new CertificateActivatorException(CertificateActivatorException.ERROR_GETTING_CANCELED_GUIDS, "Error in getting canceled guids");
           }
           return status;
        }
        
        private static void clearFutureFilesforCancelledOperations(CanceledRemintObject[] cancelledSus)
        {
            if (cancelledSus != null && cancelledSus.Length > 0)
            {
                foreach(CanceledRemintObject cancelled in cancelledSus)
                {
                    if ("REMINT_CANCEL_SUCCESS".Equals(cancelled.Status,StringComparison.OrdinalIgnoreCase))
                    {
                        string guid = cancelled.GUID;
                        string securityRootPath = Path.Combine(BuildConfig.CONF_DIR, "security");
                        string securityFolderPath = Path.Combine(securityRootPath, guid);
                        // The GUID comes from the server and is used as a folder name, so the
                        // resolved path must stay under the security folder. Example: a GUID of
                        // ..\x resolves to a sibling of the security folder and is skipped.
                        if (!IsInsideFolder(securityRootPath, securityFolderPath))
                        {
                            CertificateActivatorLogger.Info(COMPONENT_NAME, "Skipping clean up of folder outside the security folder: " + securityFolderPath);
                            continue;
                        }
                        FileUtil.deleteDirectory(securityFolderPath);
                        CertificateActivatorLogger.Info(COMPONENT_NAME,"Successfully cleaned up files from  remint operation  " + securityFolderPath);
                    }
                }
            }
            else
            {
                CertificateActivatorLogger.Info(COMPONENT_NAME, "There are no canceled remints.");
            }
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // A separator is appended to the base so that a sibling such as security2 does not
            // pass as being inside security; the comparison ignores case, as Windows paths do.
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        
     // There is only 1 certificate_activator.xml file at any given time, so
     // "removing cancelled schedule ...", in fact, removes the file in general, for a cancelled remint guid.
        private static void removeCancelledScheduleFile()
        {
            // The comparison uses ordinal ==, which is case-sensitive, unlike the GUID match in
            // getRemintCancelStatus.
            string suGuid = getSuGuidFromScheduleFile();
            if (suGuid == ArgumentParser.UpdateGuid)
            {
                 CleanUpCertificateScheduleFile();
            }
        }

        private static string getSuGuidFromScheduleFile()
        {
            string suGuid = null;
            // Loads the schedule file and returns the text of the node that the update-GUID XPath
            // selects, or null if there is none.
            XmlDocument xmlDoc = XPathUtil.getDocument(CertificateActivatorConstants.SCHEDULE_FILE);
           
            XmlNode node = XPathUtil.getNodeForExpression(xmlDoc, CertificateActivatorConstants.XPATH_EXPRESSION_FOR_UPDATEGUID);
           
            if (node != null)
            {
                suGuid = node.InnerText;
            }
            return suGuid;
        }

        private static void CleanUpCertificateScheduleFile()
        {            
            try
            {
                // Deleting this file makes Main exit early on later launches; a failed delete is
                // only logged, so a later launch runs through again.
                if (File.Exists(CertificateConstants.CERTIFICATE_ACTIVATOR_SCHEDULE_FILE))
                {
                    File.Delete(CertificateConstants.CERTIFICATE_ACTIVATOR_SCHEDULE_FILE);
                    CertificateActivatorLogger.Info(COMPONENT_NAME, "Deleted certificate xml from  " + CertificateConstants.CERTIFICATE_ACTIVATOR_SCHEDULE_FILE);
                }
            }
            catch (Exception e1)
            {
                CertificateActivatorLogger.DebugAlways(COMPONENT_NAME, "Failed to delete file " + CertificateConstants.CERTIFICATE_ACTIVATOR_SCHEDULE_FILE + 
                    " Exception: " + e1.Message);
            }
        }

        /// <summary>
        /// should be used only for the REGULAR agent functionalities
        /// </summary>
        /// <param name="activator"></param>
        public static void SetCertificateActivatorType(ICertActivator activator)
        {
            // Replaces the shared activator used by CleanUp. RunActivator creates its own
            // activator only when this is null, while ActivateAgent and ActivateImagingSatellite
            // always replace it.
            _activator = activator;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ServiceName"></param>
        /// <returns></returns>
        public static void StartService(string serviceName)
        {
            // Refresh rereads the service state. A service that is already running is left alone;
            // otherwise it is started and given 30 seconds.
            ServiceController svc = GetService(serviceName);
            svc.Refresh();
            ServiceControllerStatus status = svc.Status;
            if (status != ServiceControllerStatus.Running)
            {
                try
                {
                    CertificateActivatorLogger.Debug(COMPONENT_NAME,"Starting service..." + svc.DisplayName);
                    svc.Start();
                    svc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    // A timeout is only logged here; the status check below then throws if the
                    // service is still not running.
                    CertificateActivatorLogger.Error(COMPONENT_NAME, "Caught TimeoutException while waiting to start the service");
                }
            }
            if (svc.Status != ServiceControllerStatus.Running)
            {
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_STOPPING_STARTING_SERVICE, "Failed to start service"
                 + serviceName + "in a timely fashion");
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static void StopService(string serviceName)
        {
            ServiceController svc = GetService(serviceName);
            svc.Refresh();
            ServiceControllerStatus status = svc.Status;
            // A service that is not yet stopped is told to stop and given 90 seconds.
            if (status != ServiceControllerStatus.Stopped)
            {
                CertificateActivatorLogger.Debug(COMPONENT_NAME,"Stopping service..." + svc.DisplayName);
                try
                {
                    svc.Stop();
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 1, 30));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    CertificateActivatorLogger.Debug(COMPONENT_NAME,"Caught TimeoutException while waiting to stop the service, killing the service...");
                    // On timeout, every process whose name equals the service name is killed,
                    // followed by a 3-second pause; this finds processes only when the executable
                    // name equals the service name.
                    Process[] pList = Process.GetProcessesByName(serviceName);
                    foreach (Process p in pList)
                    {
                        p.Kill();
                    }
                    Thread.Sleep(3000);
                }
            }
            // Any state other than Stopped throws here, and the caller's catch in Run reports it
            // as an activation failure.
            if (svc.Status != ServiceControllerStatus.Stopped)
            {
                throw new CertificateActivatorException( CertificateActivatorException.ERROR_STOPPING_STARTING_SERVICE, "Failed to stop service" + svc.DisplayName + "in a timely fashion");
            }
        }

        private static ServiceController GetService(string serviceName)
        {
            // Using the System.ServiceProcess instead of the ZENServices constants.
            try
            {
                // The ServiceController constructor does not check that the service exists, but
                // reading Status does, so a missing service fails here and is rethrown as
                // ERROR_CREATING_SERVICE.
                ServiceController svc = new ServiceController(serviceName);
                ServiceControllerStatus status = svc.Status;
                return svc;
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Error(COMPONENT_NAME, "Unable to create service: " + serviceName);
                throw new CertificateActivatorException(
                   CertificateActivatorException.ERROR_CREATING_SERVICE, e.Message);
            }
        }

        /// <summary>
        /// Shared activator: RunValidator, RunActivator, ActivateAgent, ActivateImagingSatellite or
        /// SetCertificateActivatorType set it, and CleanUp cleans it up.
        /// </summary>
        private static ICertActivator _activator = null;
        private static bool _isAuthSatellite = false;
        /// <summary>
        /// Defaults to true so no console prompt appears before the arguments are parsed.
        /// </summary>
        private static bool _silentInstall = true;
        public static string COMPONENT_NAME = "Certificate Activator";
        /// <summary>
        /// Filled by Run and passed to each Validate and Activate call; JettyConfigInfo and
        /// CreateNewKeyStore are set only for satellites with pending satellite work.
        /// </summary>
        private static ActivationData activationData = new ActivationData();

        /// <summary>
        /// Matches the level-0 entry that NetUserGetLocalGroups returns: one pointer to a Unicode
        /// group name, marshalled into a string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOCALGROUP_USERS_INFO_0
      {
         public string lgrui0_name;
      }
        /// <summary>
        /// Returns 0 on success; the buffer it hands back must be freed with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll")]
        static extern int NetUserGetLocalGroups(
            [MarshalAs(UnmanagedType.LPWStr)] string servername,
            [MarshalAs(UnmanagedType.LPWStr)] string username,
            int level,
            int flags,
            out IntPtr bufptr,
            int prefmaxlen,
            out uint entriesread,
            out uint totalentries);

        [DllImport("Netapi32.dll", SetLastError = true)]
        static extern public int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// GetLocalUserName calls this twice: first to learn the buffer lengths, then to fill the
        /// buffers.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountSid(
            [In, MarshalAs(UnmanagedType.LPTStr)]   string systemName,
            IntPtr sid,
            [Out, MarshalAs(UnmanagedType.LPTStr)]
                        StringBuilder name,
            ref int cbName,
            StringBuilder referencedDomainName,
            ref int cbReferencedDomainName,
            out int use
            );
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupAccountName(
            [In, MarshalAs(UnmanagedType.LPTStr)]   string systemName,
            [In, MarshalAs(UnmanagedType.LPTStr)]   string accountName,
               IntPtr sid,
            ref int cbSid,
           StringBuilder referencedDomainName,
             ref int cbReferencedDomainName,
            out int use
            );
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern internal bool ConvertSidToStringSid(
         IntPtr sid,
            [In, Out, MarshalAs(UnmanagedType.LPTStr)]
                        ref string pStringSid);

        /// <summary>
        /// Turns a string SID, such as the Administrators one, into a native SID pointer that the
        /// caller must free.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern internal bool ConvertStringSidToSid(
            [In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid,
            ref IntPtr sid);
    }
}
