using System;
using System.Collections.Generic;
using System.Text;
using Novell.Talsario.SystemUpdateService.Wsdl;
using System.Diagnostics;
using System.IO;

namespace Novell.Talsario.SystemUpdate
{
    /// <summary>
    /// Applies server-assigned updates on this device. Host-specific actions such as fetching
    /// commands, launching the watcher and notifying users are supplied through static delegates,
    /// which must be set before ApplyUpdates runs.
    /// </summary>
    public class SystemUpdateRunner
    {
        #region delegates
        public delegate string GetServiceURLDelegate();
        public delegate void UpdateStartingDelegate(string statusDir);
        public delegate void SendMessageToNotifierDelegate(string message);

        public delegate string GetDeviceIDDelegate();
        public delegate void LaunchWatcherDelegate(string cmd, string cmdLine, string description);
        public delegate AssignedSystemUpdateCommandsResponseSystemUpdateCommand[] GetUpdateContentDelegate(AssignedSystemUpdatesResponseAssignedSystemUpdate update, string commandLocation);
        public delegate bool HandleUpdateExceptionDelegate(string updateUID, Exception ue);

        #endregion delegates

        #region properties

        private string _updateUID;
        public string updateUID { get { return _updateUID; } set { _updateUID = value; } }
        private List<String> _currentDownloads;
        public List<String> CurrentDownloads
        {
            get { return _currentDownloads; }
            set { _currentDownloads = value; }
        }
        private static GetUpdateContentDelegate _getUpdateContent;
        public static GetUpdateContentDelegate GetUpdateContent
        {
            get { return _getUpdateContent; }
            set { _getUpdateContent = value; }
        }
        private static LaunchWatcherDelegate _launchWatcher;
        public static LaunchWatcherDelegate LaunchWatcher
        {
            get { return _launchWatcher; }
            set { _launchWatcher = value; }
        }
        private bool _standaloneUpdate = false;
        public bool StandaloneUpdate
        {
            get { return _standaloneUpdate; }
            set { _standaloneUpdate = value; }
        }

        #endregion properties

        /// <summary>
        /// currentDownloads is shared with the caller and changed in place; the same list is
        /// persisted as the running-updates record.
        /// </summary>
        public SystemUpdateRunner(string updateUID, List<string> currentDownloads)
        {
            this.updateUID = updateUID;
            this.CurrentDownloads = currentDownloads;
        }


        /// <summary>
        /// Null or empty input does nothing. Updates already recorded as applied are skipped unless
        /// StandaloneUpdate is set.
        /// </summary>
        public void ApplyUpdates(AssignedSystemUpdatesResponseAssignedSystemUpdate[] updates)
        {
            if (updates != null && updates.Length > 0)
            {
                // The last entry is taken as the update the run set out to apply; the earlier
                // entries are treated as its prerequisites, so the caller must order the array
                // with the target last.
                string originalUpdateUid = updates[updates.Length - 1].UpdateUID;
                foreach (AssignedSystemUpdatesResponseAssignedSystemUpdate update in updates)
                {
                    //7.6 only download updates with no match in updates-completed.  7.5 ignores updates-completed
                    //unless it's the update that was originally started

                    // Bug 264817.
                    if (this.StandaloneUpdate
                        || (!AppliedSystemUpdateManager.Instance.hasUpdateBeenApplied(update.UpdateUID)
                        && !update.UpdateUID.Equals("5754C9D3833A435386C200E70E17A0B6", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (IsUpdateApplicable(update))
                        {
                            // If the update is not available.....
                            if (!update.UpdateAvailable)
                            {
                                // If it is available, this should have been tested and waiting in status. Quit.
                                SUCore.SetDeviceStatus(originalUpdateUid, UpdateStatus.ERROR, StatusMessage.ERROR_UPDATE_MISSING, update.Name);
                                return;
                            }
                            // Not applied, or can't bet applied.
                            if (!ApplyUpdate(update))
                            {
                                Logger.GeneralDebugMessage("Update failed to apply: " + update.Name + " (" + update.UpdateUID + ")");
                                // A failure of the final, originally requested update does not
                                // stop the loop here, since it is the last entry anyway.
                                if (!update.UpdateUID.Equals(originalUpdateUid, StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.GeneralDebugMessage("Update uid does not match the uid of the update originally started (" + updateUID + ") this update must be one of the needed pre-req updates");
                                    SUCore.SetDeviceStatus(updateUID, UpdateStatus.ERROR, StatusMessage.ERROR_APPLYING_PREREQUISITE_UPDATES, update.Name);
                                    //no point in testing the other updates, there's an update that failed to apply, which is a prereq of the update we set out to update in the first place
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // A non-applicable update is recorded locally as completed only after
                            // the server accepts FINISHED, so a failed report lets it be checked
                            // again later.
                            Logger.GeneralDebugMessage("Update is not applicable to this device, marking it as FINISHED");
                            UpdaterExitCode = (int)UpdateExitCodes.SUCCESS;

                            //if we are unable to tell the server that this update has been completed, don't add it to that list
                            if (SUCore.SetDeviceStatus(update.UpdateUID, UpdateStatus.FINISHED, StatusMessage.FINISHED, null))
                            {
                                AppliedSystemUpdateManager.Instance.addCompletedUpdate(update.UpdateUID);
                            }
                            else
                            {
                                Logger.GeneralDebugMessage("Unable to mark the update as complete with the server.  Will not add it to the updates-completed list");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when any process named zenupdater exists, whether or not it belongs to this update.
        /// </summary>
        public bool IsUpdaterRunning()
        {
            Process[] updaterProcesses = Process.GetProcessesByName("zenupdater");
            foreach (Process p in updaterProcesses)
            {
                Logger.GeneralDebugMessage("zenupdater process: " + p.Id + " hasExited:" + p.HasExited);
            }
            return (updaterProcesses != null && updaterProcesses.Length > 0);
        }
        /// <summary>
        /// Maps the reboot control text to " -r " to force or " -s " to suppress; any other value
        /// gives an empty string.
        /// </summary>
        protected string CreateRebootControlOption(string rebootControl)
        {
            string optionVal = ""; 


            try
            {
                // Enum.Parse is case-sensitive here and throws for null, empty or unknown text;
                // all of these yield no reboot option.
                RebootControl rcEnum = (RebootControl)Enum.Parse(typeof(RebootControl), rebootControl);
                switch(rcEnum)
                {
                    case RebootControl.ForceReboot:
                        optionVal = " -r ";
                        break;
                    case RebootControl.SuppressReboot:
                        optionVal = " -s ";
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                //Do nothing, this is just the flag indicating whether we include -r or -s.  The updater will use the same enum to
                //parse the string value from the control file.  No reason to write to the update log
            }
            return optionVal;
        }

        #region 7.5 functions

        private static UpdateStartingDelegate _updateStarting;
        public static UpdateStartingDelegate UpdateStarting
        {
            get { return _updateStarting; }
            set { _updateStarting = value; }
        }
        private static SendMessageToNotifierDelegate _sendMessageToNotifiers;
        public static SendMessageToNotifierDelegate SendMessageToNotifiers
        {
            get { return _sendMessageToNotifiers; }
            set { _sendMessageToNotifiers = value; }
        }

        private static GetDeviceIDDelegate _getDeviceID;
        public static GetDeviceIDDelegate GetDeviceID
        {
            get { return _getDeviceID; }
            set { _getDeviceID = value; }
        }

        private static GetServiceURLDelegate _getServiceURL;
        public static GetServiceURLDelegate GetServiceURL
        {
            get
            {
                if (_getServiceURL == null)
                {
                    // Lazily installs a default that returns null, so callers can invoke
                    // GetServiceURL without a null check on the delegate.
                    _getServiceURL = new GetServiceURLDelegate(GetServiceURLDefaultImpl);
                }
                return SystemUpdateRunner._getServiceURL;
            }
            set { SystemUpdateRunner._getServiceURL = value; }
        }
        private static string GetServiceURLDefaultImpl()
        {
            return null;
        }

        /// <summary>
        /// Returns " -u " followed by one or more ';'-separated server URLs, or an empty string
        /// when none is known.
        /// </summary>
        private string GetServiceURLArg()
        {
            string retval = string.Empty;
            // A delegate supplied by the host takes priority; the default returns null, which
            // sends control to the closest-servers file.
            string serviceURLString = GetServiceURL();
            if (!string.IsNullOrEmpty(serviceURLString))
            {
                retval = " -u " + serviceURLString;
            }
            else
            {
                try
                {
                    string closestURLFile = Path.Combine(ZenUpdaterDir, "closest_servers.txt");
                    if (File.Exists(closestURLFile))
                    {
                        StringBuilder sb = new StringBuilder();
                        using (StreamReader sr = new StreamReader(closestURLFile))
                        {
                            String line;
                            // Each line of the file is a server base, and the path suffix is
                            // appended directly, so each line is expected to end with a slash. A
                            // blank line ends the list. Two lines a/ and b/ give " -u
                            // a/talsario-systemupdate/;b/talsario-systemupdate/".
                            if (!string.IsNullOrEmpty(line = sr.ReadLine()))
                            {
                                sb.Append(line).Append("talsario-systemupdate/");
                            }
                            while (!string.IsNullOrEmpty(line = sr.ReadLine()))
                            {
                                sb.Append(";");
                                sb.Append(line).Append("talsario-systemupdate/");
                            }

                        }
                        if (!string.IsNullOrEmpty(sb.ToString()))
                        {
                            retval = " -u " + sb.ToString();
                        }
                    }

                }
                catch (Exception)
                {
                    //Eat it, we just default to using the server that the agent last contacted
                }
            }
            return retval;
        }

        private string _zenupdaterDir;
        public string ZenUpdaterDir
        {
            // Defaults to the build's binary directory until set explicitly.
            get { if(_zenupdaterDir == null)
                _zenupdaterDir = Novell.Talsario.Resolver.BuildConfig.BINDIR; 
            return _zenupdaterDir; }
            set { _zenupdaterDir = value; }
        }

        private string _newZoneCertsDir;
        public string NewZoneCertsDir
        {
            get { return _newZoneCertsDir; }
            set { _newZoneCertsDir = value; }
        }

        /// <summary>
        /// Returns " -z dir" only when a zone certificate directory is set.
        /// </summary>
        private string GetNewZoneCertsDirArg()
        {
            string retVal = string.Empty;
            if(!string.IsNullOrEmpty(NewZoneCertsDir)){
                retVal = " -z \"" + NewZoneCertsDir + "\"";
            }
            return retVal;
        }

        private bool _launchWatcherByUpdater;
        public bool LaunchWatcherByUpdater
        {
            get { return _launchWatcherByUpdater; }
            set { _launchWatcherByUpdater = value; }
        }

        /// <summary>
        /// " -w " asks the updater to run in watch mode unless the updater is set to launch the
        /// watcher itself.
        /// </summary>
        private string GetWatcherArg()
        {
            string watchArg = " -w ";
            if (this.LaunchWatcherByUpdater)
            {
                watchArg = string.Empty;
            }
            return watchArg;
        }

        /// <summary>
        /// Starts the watcher, then runs zenupdater synchronously with the given control file,
        /// stores the exit code in UpdaterExitCode and returns it.
        /// </summary>
        protected int LaunchSystemUpdater(FileInfo info, AssignedSystemUpdatesResponseAssignedSystemUpdate update)
        {
            string updateUID = update.UpdateUID;
            Logger.DebugMessage("Launching system updater", updateUID);
            
            string rebootOption = this.CreateRebootControlOption(update.RebootControl);


            if (!SharedUtilities.IsCertificateUpdate(updateUID))
            {
                //Restart this process into a separate process that is running on the desktop, so that we can show update notifications
                try
                {
                    // The watcher is started only for non-certificate updates; a failure to start
                    // it is logged and the update continues without it.
                    String zenUpdateWatcher = Path.Combine(Novell.Talsario.Resolver.BuildConfig.BINDIR, "ZENUpdateWatcher.exe");
                    String zenUpdateWatcherArgs = rebootOption + " -f \"" + Paths.GetUpdateLog(updateUID) + "\"";
                    Logger.DebugMessage("Attempting to launch process in all sessions: " + zenUpdateWatcher, updateUID);
                    SystemUpdateRunner.LaunchWatcher(zenUpdateWatcher, zenUpdateWatcherArgs, "ZENUpdateWatcher");
                }
                catch (Exception e)
                {
                    Logger.DumpDebugException(e, "Unable to start ZENUpdateWatcher.  The update will proceed.", new object[0], updateUID);

                }
            }
            else
            {
                Logger.DebugMessage("Skipping launch of ZENUpdateWatcher, since this is a certificate update", updateUID);
            }

            

            //notify the providers that an update is about to start
            SystemUpdateRunner.UpdateStarting(Paths.GetStatusDir(updateUID));

            //need to include the option to show notifications, default is to show status notifications
            int delaySeconds = 0;
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(ZenUpdaterDir, "zenupdater.exe");
            // The argument string is a plain concatenation; the reboot, URL and zone-cert parts
            // each carry their own leading space, and the watcher part is empty when the updater
            // launches the watcher itself.
            startInfo.Arguments = this.GetWatcherArg() + "-v -c \"" + info.ToString() + "\" -g " + GetDeviceID() + GetServiceURLArg() + " " + "-d " + delaySeconds + rebootOption + this.GetNewZoneCertsDirArg() + " -f \"" + Paths.GetUpdateLog(updateUID) + "\"";
            startInfo.UseShellExecute = false;

            Logger.DebugMessage("Launching ZENUpdater with argmuments: " + startInfo.Arguments, updateUID);
            Process updaterProcess = Process.Start(startInfo);
            

            // Blocks this thread until the updater exits; the exit code drives the reboot message
            // and the caller's success test.
            updaterProcess.WaitForExit();
            // The updater's codes are small signed numbers; on Linux they arrive as one byte (-2 as 254).
            int exitCode = (sbyte)updaterProcess.ExitCode;

            Logger.GeneralDebugMessage("ZENUpdater returned with code " + exitCode);
            if (exitCode == (int)UpdateExitCodes.REBOOT_REQUIRED)
            {
                SendMessageToNotifiers("To complete the TalsaRio system update, a reboot is required");
            }

            this.UpdaterExitCode = exitCode;
            return exitCode;
        }

        // -1 until the updater has run.
        private int _updaterExitCode = -1;
        public int UpdaterExitCode
        {
            get { return _updaterExitCode; }
            set { _updaterExitCode = value; }
        }

        private string _installCommandsFilePath = null;        
        public string InstallCommandsFilePath
        {
            get { return _installCommandsFilePath; }
            set { _installCommandsFilePath = value; }
        }

        /// <summary>
        /// Builds or reuses the control file, then runs the updater. Returns the updater exit code,
        /// or -1 when there is no control file.
        /// </summary>
        protected int RunInstallCommands(AssignedSystemUpdatesResponseAssignedSystemUpdate update)
        {
            FileInfo controlFile = null;

            // An existing file at InstallCommandsFilePath is used as is, and the server is not
            // asked for install commands.
            if (!(File.Exists(this.InstallCommandsFilePath)))
            {
                AssignedSystemUpdateCommandsResponseSystemUpdateCommand[] commands = SystemUpdateRunner.GetUpdateContent(update, "INSTALL");
                if (commands != null)
                {
                    string controlFilePath = Path.Combine(Paths.GetStatusDir(update.UpdateUID), "update_commands.xml");
                    controlFile = ControlFileGenerator.generateControlFile(controlFilePath, update.UpdateUID, commands);
                    if (controlFile != null)
                    {
                        Logger.DebugMessage("Control file generated (" + controlFile.FullName + ").  Starting update (" + update.Name + ")", update.UpdateUID);
                    }
                    else
                    {
                        Logger.DebugMessage("Unable to generate control file for update (" + update.Name + ")", update.UpdateUID);
                    }
                }
                else
                {
                    Logger.LogMessage(UpdateStatus.ERROR, "Install commands unavailable.", update.UpdateUID);
                }
            }
            else
            {
                controlFile = new FileInfo(this.InstallCommandsFilePath);
                Logger.DebugMessage("Using control file (" + controlFile.FullName + ") for  update (" + update.Name + ")", update.UpdateUID);
            }
            
            if (controlFile != null)
            {             
                return LaunchSystemUpdater(controlFile, update);            
            }
            else
            {
                Logger.DebugMessage("No control file for update (" + update.Name + ")", update.UpdateUID);
            }
            // -1 means no control file was available and the updater was never launched; it
            // matches none of the success codes checked by ApplyUpdate.
            return -1;
        }

        private bool _preInstallRequired = true;
        public bool PreInstallRequired
        {
            get { return _preInstallRequired; }
            set { _preInstallRequired = value; }
        }

        /// <summary>
        /// Returns true when pre-install is turned off or every command ran without throwing.
        /// </summary>
        protected bool RunPreInstallCommands(AssignedSystemUpdatesResponseAssignedSystemUpdate update)
        {
            if (!this.PreInstallRequired)
            {
                Logger.DebugMessage("Pre-Install skipped since not necessary", update.UpdateUID);
                return true;
            }
            bool preinstallRetVal = true;
            Logger.DebugMessage("Running Pre-Install Commands", update.UpdateUID);

            AssignedSystemUpdateCommandsResponseSystemUpdateCommand[] commands = SystemUpdateRunner.GetUpdateContent(update, "PRE_INSTALL");

            SharedUtilities.loadKnownVariables(Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners.CommandRunner.knownVariables);
            
            // The shared variable table is static; the previous update's UPDATE_GUID is replaced
            // so commands see the current UID and Add does not throw on a duplicate key.
            if (ZenUpdater.CommandRunners.CommandRunner.knownVariables.ContainsKey("UPDATE_GUID"))
            {
                ZenUpdater.CommandRunners.CommandRunner.knownVariables.Remove("UPDATE_GUID");
            }
            ZenUpdater.CommandRunners.CommandRunner.knownVariables.Add("UPDATE_GUID", update.UpdateUID);

            Logger.DebugMessage("Got " + commands.Length + " pre install commands", update.UpdateUID);

            Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses.Update preUpdate = ControlFileGenerator.generateUpdateObject(update.UpdateUID, commands);

            // Every command is attempted even after one fails; any single failure makes the whole
            // pre-install step fail and blocks the install.
            foreach (Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses.UpdateCommand commandObj in preUpdate.commands)
            {
                try
                {
                    Logger.DebugMessage("Running command: " + commandObj.command, update.UpdateUID);

                    Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners.CommandRunner runner = Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners.CommandRunner.factoryRunner(commandObj, Paths.GetStatusDir(update.UpdateUID).ToString());
                    runner.runCommand();
                }
                catch (Exception e)
                {
                    preinstallRetVal = false;
                    Logger.DebugMessage("A pre-install action failed: " + e.Message, update.UpdateUID);
                    Logger.DebugMessage(e.StackTrace, update.UpdateUID);
                }
            }
            return preinstallRetVal;
        }
        #region observers

        private static HandleUpdateExceptionDelegate _handleUpdateException = null;
        public static HandleUpdateExceptionDelegate HandleUpdateException
        {
            get { return SystemUpdateRunner._handleUpdateException; }
            set { SystemUpdateRunner._handleUpdateException = value; }
        }

        #endregion observers

        /// <summary>
        /// Returns true on success, when a reboot is pending, or when the update is already in
        /// progress; false when the pre-install or install step fails.
        /// </summary>
        public bool ApplyUpdate(AssignedSystemUpdatesResponseAssignedSystemUpdate update)
        {
            bool updateResult = false;

            Logger.GeneralDebugMessage("Checking if update is already running (" + update.Name + ")");
            bool shouldProcess = false;
            // CurrentDownloads is a shared list of UIDs in progress; adding the UID here claims
            // the update for this run.
            if (!this.CurrentDownloads.Contains(update.UpdateUID))
            {
                Logger.GeneralDebugMessage("Update is not running will start update(" + update.Name + ")");
                this.CurrentDownloads.Add(update.UpdateUID);
                shouldProcess = true;
            }
            else
            {
                Logger.GeneralDebugMessage("Update appears to be running, checking that it is indeed still active (" + update.Name + ")");
                //check the sentinel file, in case it's been creashed, and we are left with a bad downloads-in-progress file
                UpdateStatusReader usr = new UpdateStatusReader(SUCore.PersistedUpdatesFile, new DirectoryInfo(Paths.GetBaseStatusDir()));
                UpdateStatus us;
                StatusMessage sm;
                string details;
                // A status of awaiting, started or cancelled reboot means the updater finished its
                // part, so the update is not restarted until the reboot resolves it.
                if (!usr.updateIsComplete(update.UpdateUID, out us, out sm, out details))
                {
                    switch (us)
                    {
                        case UpdateStatus.AWAITING_REBOOT:
                        case UpdateStatus.REBOOT_STARTED:
                        case UpdateStatus.REBOOT_CANCELLED:
                            Logger.GeneralDebugMessage("Still waiting for a reboot, will not restart the update");
                            shouldProcess = false;
                            break;
                        default:
                            Logger.GeneralDebugMessage("Update is not complete, verifying that the update process is still running");
                            // Restarts only when the status is incomplete and no zenupdater
                            // process exists, which covers a crash that left the UID in the
                            // in-progress list.
                            if (!IsUpdaterRunning())
                            {
                                Logger.GeneralDebugMessage("Update process is not running, will restart");
                                shouldProcess = true;
                                updateResult = false; // Bugzilla 319754
                            }
                            break;
                    }
                }
                // This is reached whenever the UID was already in CurrentDownloads; unless the
                // update is restarted, the caller's queue moves on to other updates instead of
                // waiting on one that is already running or awaiting a reboot.
                updateResult = !shouldProcess; //update is currently running, return true immediately so that the queue will proceed with updating other updates
                //we are using this currentDownloads data structure as a way to avoid starting the update twice if the user kicks off an update, and during the
                //update runs, they decide run it again
            }
            
            if (shouldProcess)
            {
                //set up the status dir, so that the user can immedietly tell that the update is in progress, and
                //so we can create the log file right away
                bool finishUpdate = true;
                bool shouldCreateDir = false;
                // shouldCreateDir records that this call made the directory, so it is removed only
                // when this call created it and the update proves not applicable.
                if (!Directory.Exists(Paths.GetStatusDir(update.UpdateUID)))
                {
                    Directory.CreateDirectory(Paths.GetStatusDir(update.UpdateUID));
                    shouldCreateDir = true;
                }

                if(File.Exists(Paths.GetUpdateLog(update.UpdateUID)))
                {
                    String fileName = Paths.GetUpdateLog(update.UpdateUID) + ".bak";
                    int index = 0;
                    // Finds the first free backup name, so a previous log is never overwritten:
                    // update.log.bak, then update.log.bak0, update.log.bak1 and so on.
                    while(File.Exists(fileName))
                    {
                        fileName = Paths.GetUpdateLog(update.UpdateUID) + ".bak" + index++;
                    }
                    File.Move(Paths.GetUpdateLog(update.UpdateUID), fileName);
                }

                // Persisted before any work starts, so a crash mid-update leaves a record that
                // this UID was running; the sentinel check on the next run depends on it.
                SUCore.PersistRunningUpdates(CurrentDownloads);
                try
                {
                    if (IsUpdateApplicable(update))
                    {
                        if (this.RunPreInstallCommands(update))
                        {
                            int result = RunInstallCommands(update);
                            // Both reboot codes count as success, but the update is not finished
                            // until the reboot completes, so the UID stays in CurrentDownloads.
                            if (result == (int)UpdateExitCodes.REBOOT_REQUIRED || result == (int)UpdateExitCodes.REBOOT_CANCELLED)
                            {
                                finishUpdate = false; //leave the updater thread open until the reboot happens.  In most cases, the reboot will happen before we get here
                            }
                            if (result == (int)UpdateExitCodes.SUCCESS || result == (int)UpdateExitCodes.REBOOT_REQUIRED || result == (int)UpdateExitCodes.REBOOT_CANCELLED)
                            {
                                updateResult = true;
                            }

                            UpdateStatus lastStatus;
                            StatusMessage lastMessage;
                            string lastDetails;

                            // The final status comes from the updater's log, not the exit code; a
                            // null result means the updater wrote no status line and is reported
                            // as a missing-status error.
                            string lastStatusString = ReadLastStatus(update.UpdateUID, out lastStatus, out lastMessage, out lastDetails);
                            if (lastStatusString == null)
                            {
                                SUCore.SetDeviceStatus(update.UpdateUID, UpdateStatus.ERROR, StatusMessage.ERROR_UPDATER_STATUS_MISSING, null);
                            }
                            else
                            {
                                //this will be sent when the update ends.  Ensure that we have set the final status of the update, so
                                //that we set a sentinel on the local system indicating whether the update ran to completion
                                //the reason for this is that the updater runs in another thread, and is killed when the main thread dies
                                //for example, reboot happens, and sent the FINISH status, then we have no way to know that we should
                                //shut down the update thread
                                bool finalStatusSent = SUCore.SetDeviceStatus(update.UpdateUID, lastStatus, lastMessage, lastDetails);
                                // If the server did not receive the final status, the UID stays
                                // marked as running so the outcome can still be reconciled later.
                                if (!finalStatusSent)
                                {
                                    finishUpdate = false;
                                }
                            }

                        }
                        else
                        {
                            Logger.DebugMessage("One or more pre install actions failed.  The update will not be processed (" + update.Name + ")", update.UpdateUID);
                        }
                    }
                    else
                    {
                        Logger.GeneralDebugMessage("Update is not applicable to this device (" + update.Name + ")");
                        if (shouldCreateDir)
                        {
                            Directory.Delete(Paths.GetStatusDir(update.UpdateUID), true);
                        }
                        SUCore.SetDeviceStatus(update.UpdateUID, UpdateStatus.FINISHED, StatusMessage.FINISHED, null);
                        updateResult = true;
                    }
                }
                catch (Exception e)
                {
                    //if we remove the thread, any unhandled exceptions in this thread will be re-thrown in the main thread at the point of removal, but we want
                    //the main thread to keep running, so just log it, we want the updater message loop to continue executing

                    if (!HandleUpdateException(update.UpdateUID, e))
                    {
                        Logger.DumpGeneralDebugException(e, "Unexpected error occurred during system update", null);
                        SUCore.SetDeviceStatus(update.UpdateUID, UpdateStatus.ERROR, StatusMessage.UNKNOWN, e.Message);
                    }
                    // After an exception the UID is always released, even if a reboot code had
                    // been seen earlier.
                    finishUpdate = true;

                }
                finally
                {
                    // CurrentDownloads keeps the UID while a reboot is pending or the final status
                    // could not be sent, so a second request for the same update is not started
                    // twice.
                    if (finishUpdate)
                    {
                        //need to get rid of the thread in the threadpool
                        CurrentDownloads.Remove(update.UpdateUID);
                        SUCore.PersistRunningUpdates(CurrentDownloads);
                    }
                }
            }
            return updateResult;
        }

        /// <summary>
        /// Reads the last status entry from this update's log; the return value is null when none
        /// is found.
        /// </summary>
        protected string ReadLastStatus(string updateID, out UpdateStatus status, out StatusMessage message, out string details)
        {
            string logFile = Paths.GetUpdateLog(updateID);

            string retVal = UpdateStatusReader.readLastStatus(new FileInfo(logFile), updateID, out status, out message, out details);
            return retVal;
        }


        #endregion 7.5 functions

        /// <summary>
        /// An identifier applies only when its type matches the native package type, compared
        /// without regard to case.
        /// </summary>
        protected bool IdentifierApplies(AssignedSystemUpdatesResponseAssignedSystemUpdateIdentifier identifier)
        {
            return identifier.Type.Equals(SUCore.GetNativeUtils().GetPackageType(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applicable when some matching identifier's product is missing or older than required, or
        /// exactly equal for a standalone update.
        /// </summary>
        public bool IsUpdateApplicable(AssignedSystemUpdatesResponseAssignedSystemUpdate update)
        {
            
            // An update with no identifiers has nothing to check against and always applies.
            if (update.Identifiers == null || update.Identifiers.Length == 0)
            {
                return true;
            }
            else
            {
                bool foundApplicableIdentifier = false;
                bool foundApplicableUpdate = false;
                foreach (AssignedSystemUpdatesResponseAssignedSystemUpdateIdentifier id in update.Identifiers)
                {
                    Logger.GeneralDebugMessage("Checking identifier: " + id.Name + " type: " + id.Type + " version: " + id.Version);
                    INativePackageUtils platformUtils = SUCore.GetNativeUtils();
                    if (IdentifierApplies(id))
                    {
                        foundApplicableIdentifier = true;
                        if (platformUtils.IsProductInstalled(id.Name))
                        {
                            Logger.GeneralDebugMessage("Identifer is installed, checking version");
                            string installedVers = platformUtils.GetInstalledProductVersion(id.Name);
                            Logger.GeneralDebugMessage("Installed version : " + installedVers);
                            if (SharedUtilities.versionGreaterOrEqual(installedVers, id.Version))
                            {
                                Logger.GeneralDebugMessage("Installed version is same or newer than identifer");
                                //even though the device has a newer version installed, if the admin has requested that we apply
                                //this update, let it pass.  if we didn't, the upgrade of the platform would determine that the
                                //9285 is not applicable and skip it
                                if (this.StandaloneUpdate)
                                {
                                    if (installedVers.Equals(id.Version, StringComparison.OrdinalIgnoreCase))
                                    {
                                        Logger.GeneralDebugMessage("Installed version is same and standalone update is being applied...update is applicable");
                                        foundApplicableUpdate = true;
                                    }
                                }
                            }
                            else
                            {
                                Logger.GeneralDebugMessage("Installed version is older than identifer...update is applicable");
                                foundApplicableUpdate = true;
                            }
                        }
                        else
                        {
                            //not installed, has to be updated
                            Logger.GeneralDebugMessage("Identifier is not installed...update is applicable");
                            foundApplicableUpdate = true;
                        }
                    }
                    else
                    {
                        Logger.GeneralDebugMessage("Identifier does not apply to this device");
                    }
                    // The first identifier that makes the update applicable ends the search; the
                    // remaining identifiers are not checked.
                    if (foundApplicableUpdate)
                    {
                        break;
                    }
                }
                //If non of the update identifiers matched the current platform and arch, we should say that this
                //is an applicable update.  Agents 7.4.x would apply updates for other archs than their own (4.9285 was
                //magical in this regard)  and .post install actions and what not to make the platform independent update relevant
                //to this agent
                if (!foundApplicableIdentifier)
                {
                    return true;
                }
                return foundApplicableUpdate;
            }
        }

    }
}
