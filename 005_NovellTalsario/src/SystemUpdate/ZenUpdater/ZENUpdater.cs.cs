/*
 * Runs one system-update job as a console process. It parses command-line switches, loads an XML
 * command file, optionally asks the user for permission through a separate watcher process, runs
 * the update and handles any reboot it needs. Status lines are appended to a status file (the -f
 * path) that the watcher reads. Unless repair mode is on, they are also sent to a SOAP status
 * service chosen from a semicolon-separated URL list. The methods share static state (lazily built
 * args and variables, currentUpdate, statusDir, the service proxy), so Main must set currentUpdate
 * and call setupLogDir before any logging or cleanup that depends on them. The process exit code
 * encodes the outcome: 0 finished, -1 failed, -2 awaiting reboot, -3 reboot started, -4 permission
 * denied or timed out, -5 variables not loaded, -6 prerequisite check failed.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Novell.Talsario.SystemUpdateService.Wsdl;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
using Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners;
using System.IO;
using Microsoft.Win32;
using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate.Utils;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security.Cryptography;

namespace Novell.Talsario.SystemUpdate.ZenUpdater {
	public static class ZENUpdater {
		/// <summary>
		/// Held in minutes. The setter only changes the fallback that the getter passes to the
		/// setting lookup, so a configured PermissionPromptMaxWaitTime overrides any value set in
		/// code.
		/// </summary>
		private static int _maxWaitTime = 120; //minutes
		
		/// <summary>The max time we should wait for the user to respond to a permission prompt.  Defaults to 120 minutes.</summary>
		public static int maxWaitTime
		{
			get {
				// The setting is re-read on every get. If parsing fails, the previous _maxWaitTime
				// is kept rather than reset.
				string maxWaitTimeSetting = SharedUtilities.getStringSetting("PermissionPromptMaxWaitTime", _maxWaitTime.ToString());
				try {
					_maxWaitTime = int.Parse(maxWaitTimeSetting);
                                } catch (System.Exception) {}
                                // Zero or negative settings fall back to 120 minutes, so the
                                // permission wait loop always has a positive bound.
                                if (_maxWaitTime <= 0) {
                                        _maxWaitTime = 120;
                                }
				// Returns milliseconds, not minutes: the default 120 gives 120 * 1000 * 60 =
				// 7,200,000, which waitForPermission compares against its 5-second step counter.
				return (_maxWaitTime * 1000 * 60);
			}
			set{_maxWaitTime = value;}
		}

                private static Arguments _args = null;

                /// <summary>
                /// Directory holding the status file. It is set by setupLogDir and stays null until
                /// then, so CleanupLastrunData and the reboot marker files rely on that call having
                /// run first.
                /// </summary>
                public static DirectoryInfo _statusDir;
                public static DirectoryInfo statusDir
                {
                        get { return _statusDir; }
                        set { _statusDir = value; }
                }

				public static string currentVersion
                {
                        get { return "1.0"; }
                }
                
				/// <summary>
				/// Variable table built on first access. The same instance is handed to
				/// CommandRunner.knownVariables, so entries added later (such as UPDATE_GUID) are
				/// visible to the command runners.
				/// </summary>
				private static Hashtable _variables;
                public static Hashtable variables
                {
                    get
                    {
                        if (_variables == null)
                        {
                            _variables = new Hashtable();
                            // Any exception from loading known variables escapes the getter and
                            // leaves _variables non-null but partly filled. Main catches this on
                            // first access and exits with -5.
                            SharedUtilities.loadKnownVariables(_variables);
                        }
                        return _variables;
                    }
                }
				/// <summary>
				/// Update uid from the command file. Log paths, the repair work folder and every
				/// status report are keyed by it, so it must be set before LogMessage or
				/// setupLogDir run.
				/// </summary>
				private static string _currentUpdate;
                public static string currentUpdate
				{
					get { return _currentUpdate; }
					set { _currentUpdate  = value; }
				}
				/// <summary>
				/// Set by the -j flag. In this mode MoveMSIForRepair copies only the command file
				/// and does not move content.
				/// </summary>
				private static bool _zeusMode;
				public static bool ZeusMode
				{
					get { return _zeusMode; }
					set { _zeusMode = value; }
				}
				
				/// <summary>
				/// Set by the -e flag. It stops status from being sent to the server, skips the
				/// content move, and makes RemoveRepairInProgressFile write the repair-completed
				/// marker.
				/// </summary>
				private static bool _repairMode;
				public static bool RepairMode
				{
					get { return _repairMode; }
					set { _repairMode = value; }
				}
				
				/// <summary>
				/// True only when the -I value is exactly "true". Any other value, including the
				/// flag's registered default, counts as false.
				/// </summary>
				public static bool RunningFromInstaller
                {
					get { return args["I"] != null && args["I"].Equals("true"); }
                }

                public static bool RunningOnAppliance
                {
                    get { return args["A"] != null && args["A"].Equals("true"); }
                }

                /// <summary>
                /// Lazily created proxy. It is reset to null whenever a status call to the server
                /// fails, and args["u"] is cleared at the same time so no new proxy is attempted
                /// afterwards.
                /// </summary>
                private static SystemUpdateServiceService _service;
                public static SystemUpdateServiceService updateService
                {
                        get
                        {
                                #region
                                // Creation is attempted only while a URL list is present. Once
                                // args["u"] is cleared this getter returns null cheaply, and
                                // setStatus then skips server reporting.
                                if (_service == null)
                                {
                                        if (args["u"] != null)
                                        {
                                                //try to sent initial status
                                                DeviceUpdateStatusRequest update = new DeviceUpdateStatusRequest();
                                                // The first status doubles as a connectivity probe
                                                // for each URL. Certificate updates report
                                                // REMINTING_CA, and all other updates report
                                                // INSTALLING at 0 percent.
                                                update.DeviceUID = args["g"];
                                                update.UpdateUID = currentUpdate;
												if (SharedUtilities.IsCertificateUpdate(currentUpdate))
												{
													update.Status = UpdateStatus.REMINTING_CA.ToString();
													update.StatusMessageKey = StatusMessage.REMINTING_CA_PROGRESS.ToString();
												}
												else 
												{
													update.Status = UpdateStatus.INSTALLING.ToString();
                    								update.StatusMessageKey = StatusMessage.INSTALLING_PERCENTAGE.ToString();
                    								update.StatusMessageParams = "0";
												}

                                                // debugMessage calls setStatus with sendToServer
                                                // false, so it never re-enters this getter. The
                                                // mutex held by setStatus is re-entrant on the same
                                                // thread.
                                                debugMessage("The UpdateService URLs are: " + args["u"]);
                                                // For example, "a;b" is tried as a and then b. The
                                                // first URL that both builds a proxy and accepts the
                                                // probe status is kept.
                                                string[] urlList = args["u"].Split(';');
                                                bool success = false;
                                                foreach (String url in urlList)
                                                {
                                                        try
                                                        {
                                                                _service = (SystemUpdateServiceService)Novell.Talsario.SystemUpdate.Utils.SoapUtil.CreateProxy(url,typeof(SystemUpdateServiceService),CommandRunner.HttpProxy);
                                                                _service.setDeviceUpdateStatus(update);
                                                                success = true;
                                                        }
                                                        catch (System.Exception e)
                                                        {
                                                                debugMessage("Unable to contact server at url :" + url + "  " + e.Message);
                                                                // A failed URL leaves _service holding the proxy
                                                                // just built. The !success block below clears it if
                                                                // no URL succeeds.
                                                                continue;
                                                        }
                                                        // Reached only after a successful probe, so later
                                                        // URLs are not contacted.
                                                        break;
                                                }
                                                if (!success)
                                                {
                                                        debugMessage("Unable to contact server at any known url");
                                                        // Clearing the URL list makes the failure permanent
                                                        // for this run, so each later status is written only
                                                        // to the local status file.
                                                        args["u"] = null;
                                                        _service = null;
                                                }
                                        }
                                }
                                #endregion
                                return _service;
                        }
                }

                /// <summary>
                /// Serializes setStatus so concurrent callers, such as the CommandRunner event
                /// handlers wired in Main, cannot interleave status-file lines or server reports.
                /// </summary>
                private static object mutex = new Object();

                /// <summary>
                /// Built on first access by InitArguments, so properties such as updateService and
                /// debugMessage can read defaults even before ParseArgs runs.
                /// </summary>
                public static Arguments args
                {
                        get
                        {
                                if (_args == null)
                                {
                                        _args = InitArguments();
                                }
                                return _args;
                        }
                }

                [STAThread]
                private static void Main(string[] Args)
                {
			// Parsing must come first, because every later step reads switches through args.
			args.ParseArgs(Args);
                        debugMessage("ZENUpdater starting");

                        debugMessage("Attempting to deserialize command file");
                        // The command file is loaded before the -x and -t checks, so args["c"] is
                        // read even in those modes.
                        Update update = ObjectXMLSerializer<Update>.Load(args["c"]);
			currentUpdate = update.uid;
			// For certificate updates the watcher is killed up front. The watcher launch and
			// prerequisite steps below are also skipped for them.
			if (SharedUtilities.IsCertificateUpdate (currentUpdate)) {
				StopZENUpdateWatcher ();
			}
			// An explicit -p proxy wins unless it equals the not-configured marker (compared
			// case-insensitively). In that case the parser's configured proxy is used, which may
			// be null.
			if (args["p"] != null && !CertificateConstants.PROXY_NOT_CONFIGURED.Equals(args["p"], StringComparison.OrdinalIgnoreCase))
			{
				CommandRunner.HttpProxy = args["p"];
				debugMessage("Using Proxy passed as arguments :"+CommandRunner.HttpProxy+"...");
			}
			else 
			{
				HttpProxyParser p = new HttpProxyParser();
				CommandRunner.HttpProxy = p.GetProxy();
				if (CommandRunner.HttpProxy != null) 
					debugMessage("Using configured Proxy :"+CommandRunner.HttpProxy+"...");
			}
                        // Sample-XML mode writes the example command file to the -x path and exits
                        // with 0 without running any update.
                        if (args["x"] != null)
                        {
                                createSampleXml();
                                Environment.Exit(0);
                        }

                        // Test-reboot mode starts a reboot and then sleeps a minute so the
                        // shutdown can end the process. If it is still alive after that, it exits
                        // with -3.
                        if (args["t"] != null)
                        {
                                initiateReboot();
                                System.Threading.Thread.Sleep(60000);
                                Environment.Exit(-3);

                        }
                        if (args["c"] != null)
                        {

				if (args["j"] != null)
				{
					ZeusMode = true;
				}
				if (args["e"] != null)
				{
					RepairMode = true;
					
				}
				// Server certificates are not required to be valid for the SOAP status calls made
				// from here on.
				CertificatePolicy.requireValidCerts = false;
				System.Net.ServicePointManager.ServerCertificateValidationCallback = CertificatePolicy.GetCertValidationCallback();
                                // Optional start-up delay given in seconds, for example -d 30
                                // sleeps 30,000 ms.
                                if (args["d"] != null)
                                {
                                        System.Threading.Thread.Sleep(Int32.Parse(args["d"]) * 1000);
                                }
                                // Routes CommandRunner's debug output and status changes into this
                                // class, so those events go through the same locked status file
                                // and server path.
                                CommandRunner.debugMessage += debugMessage;
                                CommandRunner.setStatus += setStatus;
                                CommandRunner.setStatusLocal += setStatus;
                                CommandRunner.Guid = update.uid;
                                NativePackageUtilsWin32.DebugMessage += debugMessage;

                                try
                                {
                                        // First access to variables happens here, so a failed
                                        // variable load is caught and turned into an ERROR status
                                        // and exit code -5.
                                        CommandRunner.knownVariables = variables;
                                }
                                catch (Exception e)
                                {
                                        debugMessage("Error loading known variables");
                                        setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_TALSARIO_HOME_NOT_DEFINED, new string[] { e.Message });
                                        Environment.Exit(-5);
                                }
                                //give the updater easy access to its UID
                                variables["UPDATE_GUID"] = update.uid;
                                // Must follow the variable load, because the default status-file
                                // path is built from the logs-root variable and currentUpdate.
                                setupLogDir();

				// Delete the exit component status reboot file alone before proceeding with the next update.
				CleanupLastrunData ();
				
				// Prerequisite failures are reported as ERROR and end the run with -6, before any
				// watcher is launched or permission is asked.
				if (!SharedUtilities.IsCertificateUpdate(update.uid))
				{
					try
					{
						UpdatePrerequisiteChecker.DoPreReq();
					}
					catch (Exception e)
					{
						debugMessage("Prerequisite check failed: " + e.Message); 
						setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_CHECKING_PREREQUISITE, new string[] { e.Message });
						Environment.Exit(-6);
					}
				}
				
                                if (args["y"] != null && !SharedUtilities.IsCertificateUpdate(currentUpdate))
                                {
                                        //A ZENUpdateWatcher(ZeUSWatcher) process is already running in logged in user session
                                        launchWatcherInAllSessions(args["f"]);
                                }
                                // The watcher is launched unless -w holds a value. Certificate
                                // updates never launch it.
                                if ((args["w"] == null || args["w"].Equals(false)))
                                {
									if (!SharedUtilities.IsCertificateUpdate(currentUpdate))
									{
										//we need to remember where we are putting the status file so we know where to launch the ZENUpdateWatcher
										launchWatcher(args["f"]);
									}
                                }

                                //allow user to allow/deny update
                                getPermission();

                                // The outcome of runUpdate picks the exit path. Success moves
                                // content for repair and reports FINISHED.
                                // DoNotMarkStatusFinishException reports a status and message
                                // whose names both come from the exception message, then falls
                                // through to exit 0. ZenUpdateException reports
                                // FINISHED_WITH_ERROR and exits -1. RebootRequiredException enters
                                // reboot handling.
                                UpdateRunner updateRunner = new UpdateRunner(update);
                                try
                                {
									string zenCertDirPath = args["z"];
									updateRunner.runUpdate(zenCertDirPath);
                                        // Content is moved only after a successful install, so a
                                        // later repair run can find it in the working folder.
                                        MoveMSIForRepair(update);
                                        RemoveRepairInProgressFile();
					setStatus(UpdateStatus.FINISHED, StatusMessage.FINISHED, null);
                                }
                                catch (DoNotMarkStatusFinishException e)
                                {
										//This method will not log a finished status.
										//The caller has to send appropriate status.
										setStatus((UpdateStatus)Enum.Parse(typeof(UpdateStatus), e.Message), (StatusMessage)Enum.Parse(typeof(StatusMessage), e.Message), null, true);
                                }
                                catch (ZenUpdateException e)
                                {
                                        // The exception supplies the message key. The updater
                                        // service is restarted if needed before the process exits
                                        // with -1.
                                        setStatus(UpdateStatus.FINISHED_WITH_ERROR, e.GetStatusMessage(), null);
                                        checkZeUSServiceRunning();
                                        Environment.Exit(-1);
                                }
                                catch (RebootRequiredException)
                                {
					// The updater takes over the reboot only when no watcher process is running.
					// Otherwise the watcher is expected to handle it. The -s and -r values default
					// to "false" in InitArguments.
					bool iAmControllingReboot = shouldControlReboot();
					bool suppressReboot = args["s"].Equals(System.Boolean.TrueString, StringComparison.OrdinalIgnoreCase);
					bool forceReboot = args["r"].Equals(System.Boolean.TrueString, StringComparison.OrdinalIgnoreCase);

					// The marker is written only when a watcher is present and reboot is
					// suppressed. CleanupLastrunData deletes it at the start of the next run.
					if (!iAmControllingReboot && suppressReboot)
					{
						try
						{
							//files marked to delete on reboot is not guaranteed.  watcher may crash -
							//so write a file to indicate that reboot is suppressed.
							string rebootSuppressedFile = Path.Combine(statusDir.ToString(),"reboot_needed_but_suppressed");
							File.Create(rebootSuppressedFile);
							NativeTools.MarkFileToDeleteOnReboot(rebootSuppressedFile);
						}
						catch (Exception e)
						{
							debugMessage(string.Format("Exception creating file reboot_needed_but_suppressed : {0}. This may initiate a reboot if 'Do not reboot without starting services' is selected while deploying SU.", e.Message));
						}
					}
					// Repair staging and the repair-completed marker are done here as well,
					// because a reboot-pending install still counts as installed.
					MoveMSIForRepair(update);
					RemoveRepairInProgressFile();
					setStatus(UpdateStatus.AWAITING_REBOOT, StatusMessage.AWAITING_REBOOT, null);
                                        // This marker is deleted by the OS at reboot, so its
                                        // presence shows that a reboot is still outstanding.
                                        File.Create(Path.Combine(statusDir.ToString(), "update_needs_reboot"));
                                        bool rebootMarked = NativeTools.MarkFileToDeleteOnReboot(Path.Combine(statusDir.ToString(), "update_needs_reboot"));
                                        if (!rebootMarked)
                                        {
                                                debugMessage("Unable to mark file for deletion");
                                                try
                                                {
													debugMessage(NativeTools.GetLastErrorForMoveFileEx().ToString());
                                                }
                                                catch (Exception)
                                                {
                                                        debugMessage("unable to get last error");
                                                }
                                        }

					// With no watcher to prompt the user, suppressed or non-forced reboots wait
					// for a watcher to be launched, and only a forced reboot is started directly.
					if (iAmControllingReboot)
					{
						try
						{
							debugMessage("No Update watchers are running...will control reboot from the updater");
							// Both flags true is treated as suppressed, because the suppress test
							// is checked first.
							if (suppressReboot || !forceReboot)
							{
								WaitForWatcherToBeReady();
								if (suppressReboot)
									debugMessage("Reboot is suppressed.");
							}
							else if (forceReboot)
							{
								//We should just reboot
								debugMessage("Reboot is forced, so will initiate");
                                                                initiateReboot();
                                                                Environment.Exit(-3);
							}
						}
						catch (RebootControllerException)
						{
							//nvm...they are killing our service so that the reboot will close it --expect to be killed soon;
						}
					}
                                        // The status file may already show AWAITING_REBOOT, so the
                                        // updater service is restarted if needed before this
                                        // process lingers or exits.
                                        checkZeUSServiceRunning();
					// Without suppression the process keeps relaunching the watcher every five
					// minutes until the reboot ends it, so exit -2 below is reached only when
					// reboot is suppressed.
					if (!suppressReboot)
					{
						//wait in the service forever (or until the reboot takes us away or unless the watcher is launched.)
						KeepWaitingForWatcher();
					}
					Environment.Exit(-2);
                                }
                                checkZeUSServiceRunning();
                                Environment.Exit(0);
                        }

                }

				private static void KeepWaitingForWatcher()
		        {
					// Never returns. Each pass waits five minutes and then makes sure a watcher
					// exists for logged-in users.
					while (true) 
					{
                        Thread.Sleep(5 * 1000 * 60);
						WaitForWatcherToBeReady();

					}
				}
				/// <summary>
				/// The registry flag chooses the behavior. When it is false, a missing watcher is
				/// launched only if someone is already logged in. When it is true, the method
				/// blocks until a user logs in and then launches the watcher.
				/// </summary>
				private static void WaitForWatcherToBeReady()
				{
					string statusLogFileName = args["f"];
                    if (!RequiredToWaitForWatcher)
                    {
                    	if (!isWatcherRunning ()) 
                    	{
                    		if (WTSApiUtil.AtLeastOneUserLoggedIn())
                    		{
                       			launchWatcherInAllSessions (statusLogFileName);
                    		}
                    		else 
                    		{
                    			debugMessage("Cannot launch watcher since no user logged in.");
                    		}
                    	 }
                    }
                    else
                    {
                    	if (!isWatcherRunning()) 
                    	{
                    		debugMessage("No watcher instance running...");
	                        // Counts one-minute polls, so "still waiting" is logged once every 15
	                        // minutes while nobody is logged in.
	                        int waitLoop = 0;

							//wait for user to login.
	                        while (!WTSApiUtil.AtLeastOneUserLoggedIn())
	                        {
			                        Thread.Sleep(1000 * 60);
	        	                    waitLoop++;
	                	            if (waitLoop >= 15)
                    		        {
                        	            debugMessage("Still waiting for user to log on.");
                        	            waitLoop = 0;
                    		        }
	                        }
	                        debugMessage("Detected user log on.");
	                        //if a user has logged in, launch the watcher.
	                        launchWatcherInAllSessions (statusLogFileName);

							//give watcher sometime before we change status
                        		Thread.Sleep(5 * 1000);

	                        debugMessage("Ensuring that watcher displays the correct status.");
						}
					}
				}
				
				#region reg constants
                private const   string REG_KEY_SYSTEM_UPDATE = @"SOFTWARE\Novell\ZCM\SystemUpdate";
				private const   string REG_KEY_WAIT_FOR_WATCHER = "WaitForWatcher";
				/// <summary>
				/// Acts as a computed-once marker, so the registry is read on the first access only
				/// and the cached flag is reused afterwards.
				/// </summary>
				private static  object _waitForWatcherInited = null;
				private static  bool _waitForWatcher = true;
				private static           bool RequiredToWaitForWatcher 	
				{
					get{
						if (_waitForWatcherInited == null)
						{
							_waitForWatcher = GetBoolRegKey(REG_KEY_WAIT_FOR_WATCHER, true);
	                        _waitForWatcherInited = new Object();
						}
						return _waitForWatcher; 
					}
				}

				/// <summary>
				/// Returns defaultVal when the key or value is missing or empty, or when anything
				/// fails. A non-string registry value fails the cast and a non-boolean text fails
				/// Parse, and both are caught. For example, the text " False " is trimmed and
				/// parsed as false.
				/// </summary>
				private static bool GetBoolRegKey(string regKey, bool defaultVal)
				{
					RegistryKey rkey = null;
					bool returnVal = defaultVal;
					try
					{
						rkey = Registry.LocalMachine.OpenSubKey(REG_KEY_SYSTEM_UPDATE);
						
						if (rkey != null)
						{
							string regKeyVal = (string) rkey.GetValue(regKey, defaultVal.ToString());
							if (!string.IsNullOrEmpty(regKeyVal))
							{
								returnVal = bool.Parse(regKeyVal.Trim());
							}
						}
					}
					catch (Exception){}
					finally
			        {
						if (rkey!=null)
						{
							// Closing in finally releases the key even when the read or the parse
							// throws.
							rkey.Close();
							rkey = null;
						}
					}
					return returnVal;
				}
				
				#endregion
                /// <summary>
                /// Starts the updater service when it is not running and waits up to 5 seconds for
                /// it. A service that does not exist shows up as an exception when its Status is
                /// read, and that exception is only logged.
                /// </summary>
                private static void checkZeUSServiceRunning()
                {
			try
			{
                        	ServiceController zeusService = new ServiceController("TalsaRioUpdaterService");
                        	if (zeusService != null)
                        	{
                                	if (zeusService.Status != ServiceControllerStatus.Running)
                                	{
                                        	zeusService.Start();
                                        	zeusService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, 5, 0));
                                	}
                        	}
                        	else
                        	{	
                                	debugMessage("ZeUS Service appears to be uninstalled.");
                        	}
                	}
                	catch (Exception)
			{
				debugMessage("ZeUS Service appears to be unavailable");
			}
                }

				/// <summary>
                ///  If the SU is used to repair, the repair in process file which is created from
                ///  managed device is to be deleted from work-dir.
                /// </summary>
                private static void RemoveRepairInProgressFile()
                {
                        // Outside repair mode nothing is touched. Both files live under the
                        // working path's system-update folder.
                        if (RepairMode)
                        {

                                try
                                {
                                        string RepairInProgressFile = Path.Combine(Path.Combine(BuildConfig.WORKING_PATH, "system-update"), "repair-inprocess");
                                        if (File.Exists(RepairInProgressFile))
                                        {
                                                File.Delete(RepairInProgressFile);
                                        }
					// The completed marker holds the current update uid. The whole block shares
					// one catch, so a failed write is logged with the delete-failure message.
					string RepairCompletedFile = Path.Combine(Path.Combine(BuildConfig.WORKING_PATH, "system-update"), "repair-completed");
                                        File.WriteAllText(RepairCompletedFile, currentUpdate);
                                }
                                catch(Exception)
                                {
                                        debugMessage("Unable to delete repair in progress file");
                                }
                        }
                }

		/// <summary>
		/// Content is staged for repair only for ordinary updates, outside repair mode, and when
		/// not running on the server.
		/// </summary>
		public static bool isMsiMoveRequired()
		{
			return !SharedUtilities.IsCertificateUpdate(currentUpdate)  && !(RepairMode) && !SharedUtilities.IsRunningOnZenServer;
		}
        /// <summary>
        /// After the updatebundle is installed, msi files are to be moved to work-dir folder with checksum so that
        /// repair can be performed on top of it
        /// </summary>
        /// <param name="update"></param>
        private static void MoveMSIForRepair(Update update)
        {

			if(!isMsiMoveRequired())
				return;
			StringBuilder sb = new StringBuilder();
            try
            {
				// The layout is <working path>/ZeUS/<update uid>, with update_commands.xml and
				// checksums.properties at the top and each content file under its own content-uid
				// subfolder.
				string SUWorkPath = Path.Combine(Path.Combine(BuildConfig.WORKING_PATH, "ZeUS"), currentUpdate);
                
				// Emptying and recreating the folder lets the File.Copy below succeed without
				// overwrite when the same update is staged again.
				if(Directory.Exists(SUWorkPath))
						ClearDirectory(SUWorkPath);
				Directory.CreateDirectory(SUWorkPath);
				File.Copy(args["c"], Path.Combine(SUWorkPath, "update_commands.xml"));
                //If the zeus mode is true, then no need store the contents again as these are already stored by
				//env configure via a copy of the command options under work/ where this update is already downloaded from ZENServer
				if(ZeusMode)
					return;
				// Any exception in this block is caught below and stops the remaining content from
				// being staged, and checksums.properties is then not written.
				if (update != null) 
				{
					UpdateCommand[] commands = update.commands;
					if (commands != null && commands.Length > 0)
					{
						foreach (UpdateCommand command in commands)
						{
							Content[] contents = command.content;
							if (contents != null && contents.Length > 0) 
							{
								foreach (Content content in contents ) 
								{
									string updUid = content.uid;
									string name = content.name;
									string location = content.location;
									// Content files are moved, not copied, so they are no longer
									// at their download location afterwards. Missing sources are
									// skipped with a log line.
									string source = Path.Combine(location, name);
									if(!File.Exists(source))
									{
										debugMessage("File does not exists in the source directory " + source + "ignoring and continuing with next one");
										continue;
									}
									string uidDir = Path.Combine(SUWorkPath, updUid);
                                    if (!Directory.Exists(uidDir))
                                    {
												Directory.CreateDirectory(uidDir);		
                                    }
									string dest = Path.Combine(uidDir, name);
									File.Move(source, dest); 
									// Each line has the form <content uid>=<64 hex digits>,
									// because SHA-256 gives 32 bytes and each byte becomes two
									// digits once the dashes are removed. A file whose hash cannot
									// be computed gets no line.
									string checkSum = ComputeCheckSum(dest);
									if(checkSum != null)
									 	sb.AppendLine(updUid + "=" + checkSum);
								}
							}
						}
						//Computed checkSums of all the files/content for given Su bundle is storing here for future uses
						string checksumsFile = Path.Combine(SUWorkPath, "checksums.properties");
						// Overwrites any previous file. A bundle with no content still gets an
						// empty checksums file.
						File.WriteAllText(checksumsFile, sb.ToString());
					}
				}
            } 
			catch (Exception e) 
			{
				debugMessage("Exception while moving the content to the work folder for repair" + e.StackTrace);
			}
        }

		/// <summary>
		/// Empties the folder but keeps the folder itself. Files go first, then each subfolder is
		/// deleted recursively.
		/// </summary>
		private static void ClearDirectory(string SUWorkPath)
		{
			DirectoryInfo dinfo = new DirectoryInfo(SUWorkPath);
			foreach(FileInfo file in dinfo.GetFiles())
			{
    			file.Delete(); 
			}
			foreach(DirectoryInfo subdinfo in dinfo.GetDirectories())
			{
				subdinfo.Delete(true); 
			}
		}
		/// <summary>
		/// Returns the uppercase hex SHA-256 of the file, or null when the file is missing or
		/// cannot be read.
		/// </summary>
		private static string ComputeCheckSum(string dest)
		{
			string hashString = null;
			if (!File.Exists(dest))
				return hashString;
			try
			{
				using (System.IO.FileStream fs = System.IO.File.OpenRead(dest))
				{
					using(HashAlgorithm sha = new SHA256Managed())
					{
						byte[] hashValue = sha.ComputeHash(fs);
						// BitConverter produces text such as "3A-7F-…", and removing the dashes
						// leaves 64 contiguous hex digits.
						hashString = System.BitConverter.ToString(hashValue).Replace("-", string.Empty);
					}
				}
			}
			catch (Exception)
			{
				debugMessage("Exception while computing the checksum for content "  + dest);
			}
			return hashString;
		}
		private static void StopZENUpdateWatcher()
		{
			/* In certificate update, zenupdatewatcher is not getting killed when updatebundle is applied 
			 * Hence it is killed explicitly. 
			 */
			try
			{
				// Every watcher process found is killed. A failure on one process is logged and
				// the loop moves on to the rest.
				Process[] ZENUpdateWatcherProcesses = GetWatcherProcesses();
				if( (ZENUpdateWatcherProcesses != null) && (ZENUpdateWatcherProcesses.Length > 0) )
				{
					foreach( Process p in ZENUpdateWatcherProcesses)
					{
						try
						{
							p.Kill();
						}
						catch (Exception)
						{
							debugMessage("Exception occurred while stopping for ZENUpdateWatcher");
						}
					}
				}
			}
			catch(Exception)
			{
				debugMessage("Exception occurred while stopping for ZENUpdateWatcher");
			}
		}

		/// <summary>
		/// Removes the suppressed-reboot marker left by the previous run. If statusDir has not been
		/// set yet it does nothing, which is why Main calls setupLogDir first.
		/// </summary>
		private static void CleanupLastrunData()
		{
			// Called to perfrom cleanup tasks from the previous run of zenupdater process.
			if(statusDir != null)
			{
				string rebootSuppressedFile = Path.Combine(statusDir.ToString(),"reboot_needed_but_suppressed");
				if (File.Exists(rebootSuppressedFile))
				{
					debugMessage( "Deleting file " + rebootSuppressedFile );
					File.Delete(rebootSuppressedFile);
				}
			}
		}
		
		/// <summary>
		/// Asks for permission only when a watcher is running and the ShowPermissionPrompt setting
		/// is true. Otherwise the update proceeds immediately.
		/// </summary>
		private static void getPermission()
		{
			if (shouldAskPermission())
			{
				//if there is a watcher running...tell it to ask the user permission
				setStatus(UpdateStatus.AWAITING_PERMISSION, StatusMessage.AWAITING_PERMISSION, null);
				waitForPermission();
			}
		}
		private static bool shouldAskPermission()
		{
			return isWatcherRunning() && Boolean.Parse(SharedUtilities.getStringSetting("ShowPermissionPrompt", "false"));
		}

		/// <summary>
		/// Set by statusFileChanged when the status file's latest status is PERMISSION_GRANTED. It
		/// is read by the wait loop below.
		/// </summary>
		private static bool permissionGranted = false;

		private static void waitForPermission()
		{
			int waitTime = 0;
			// Converted to milliseconds by the property, for example 7,200,000 for 120 minutes,
			// which allows at most 1,440 five-second passes.
			int maxWait = ZENUpdater.maxWaitTime;
			FileInfo fi = new FileInfo(args["f"]);
			// Watches only size changes of the status file, so each appended line wakes the wait
			// early.
			FileSystemWatcher fsw = new FileSystemWatcher(fi.DirectoryName, fi.Name);
			fsw.NotifyFilter = NotifyFilters.Size;
			// If the watcher process disappears while waiting, the run is treated as denied and
			// exits with -4.
			while (!permissionGranted && waitTime < maxWait)
			{
				if (!isWatcherRunning())
				{
					setStatus(UpdateStatus.ABORTED, StatusMessage.USER_PERMISSION_DENIED, null);
					Environment.Exit(-4);
				}
				// Returns on a size change or after 5 seconds. Either way the file is reparsed.
				fsw.WaitForChanged(WatcherChangeTypes.Changed, 5 * 1000);
				LogMessage("waitForPermission thread checking status file");
					try
					{
						statusFileChanged();
					}
					catch (Exception e)
					{
						LogMessage("Exception caught while parsing file " + e.StackTrace.ToString());
					}
					LogMessage("Post calling statusFileChanged, Permission Granted flag :" + permissionGranted);
				// The counter advances by 5 seconds per pass whether or not the wait timed out, so
				// the limit counts passes rather than elapsed time.
				waitTime += 5 * 1000;

			}
			// A timeout is reported as ABORTED with the permission-denied message and ends the
			// process with -4.
			if (waitTime >= maxWait)
			{
				//we have timed out...we will exit...hopefully we logged that the user didn't respond in time.
				debugMessage("We have timed out waiting for user permission.  We will stop this update attempt and wait for the next device refresh");
				setStatus(UpdateStatus.ABORTED, StatusMessage.USER_PERMISSION_DENIED, null);
				Environment.Exit(-4);
			}
		}
		/// <summary>
		/// Reads the whole status file and keeps its last two non-blank lines that do not contain
		/// "[DEBUG]". If the final line's status is PERMISSION_GRANTED, or it is DEBUG and the line
		/// before it is PERMISSION_GRANTED, permissionGranted is set.
		/// </summary>
		private static void statusFileChanged()
		{
                                LogMessage("Inside statusFileChanged");
                                StreamReader sr = null;
                                try
                                {
                                        string line;
                                        // FileShare.ReadWrite lets the file be read while
                                        // setStatus and the watcher keep it open for writing.
                                        sr = new StreamReader(new FileStream(args["f"], FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

                                        string lastline = null;
                                        string lastButOne = null;
                                        while ((line = sr.ReadLine()) != null)
                                        {
                                                if ((line.Trim().IndexOf("[DEBUG]") == -1) && (line.Trim().Length > 0))
                                                {
                                                        lastButOne = lastline;
                                                        lastline = line.Trim();
                                                }
                                        }

                                        LogMessage("Parsed last line " + lastline);
                                        LogMessage("Parsed lastButOne line " + lastButOne);

                                        if (lastline != null)
                                        {
                                                // Lazy matching splits a line into its bracketed
                                                // fields. The ninth field (index 8) holds the status
                                                // name, and Substring strips its brackets, so
                                                // "[PERMISSION_GRANTED]" parses to
                                                // PERMISSION_GRANTED.
                                                Regex regexInfo = new Regex(@"\[.*?\]");
                                                MatchCollection mcInfo = regexInfo.Matches(lastline);
                                                try
                                                {
                                                        // Lines with fewer than nine bracketed fields, or
                                                        // with names that are not UpdateStatus values, throw
                                                        // here and are only logged.
                                                        String statusStr = (mcInfo[8].Value);
                                                        LogMessage("Parsing String " + statusStr);
                                                        UpdateStatus status = (UpdateStatus)Enum.Parse(typeof(UpdateStatus), statusStr.Substring(1, statusStr.Length - 2));
                                                        switch (status)
                                                        {
                                                        case UpdateStatus.DEBUG:
                                                                Regex lastButOneRegexInfo = new Regex(@"\[.*?\]");
                                                                MatchCollection lastButOneRegexMC = lastButOneRegexInfo.Matches(lastButOne);
                                                                String statusStr2 = (lastButOneRegexMC[8].Value);

                                                                UpdateStatus status2 = (UpdateStatus)Enum.Parse(typeof(UpdateStatus), statusStr2.Substring(1, statusStr2.Length - 2));

                                                                if (status2.Equals(UpdateStatus.PERMISSION_GRANTED))
                                                                {
                                                                        LogMessage("Parsed as PERMISSION_GRANTED, Will exit loop");
                                                                        permissionGranted = true;
                                                                }

                                                                break;
                                                        case UpdateStatus.PERMISSION_GRANTED:
                                                                LogMessage("Parsed as PERMISSION_GRANTED, Will exit loop");
                                                                permissionGranted = true;
                                                                break;
                                                        default:

                                                                break;
                                                        }
                                                }
                                                catch (Exception e)
                                                {
                                                        LogMessage("Unable to parse status line: " + e.Message);
                                                }

                                        }

                                }
                                finally
                                {
                                        if (sr != null)
                                        {
                                                try
                                                {
                                                        sr.Close();
                                                        sr = null;
                                                }
                                                catch (Exception) {}
                                        }
                                }

							
							
		}//end statusFileChanged
		
		//This is used by the update watcher to update its log, not the status
		public static void LogMessage(string message)
		{
			// The log goes to <logs root>/system-update/<update uid>/zenupdater.log, so both
			// variables and currentUpdate must already be available.
			string fileName = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(variables["TALSARIO_LOGS"].ToString(), "system-update"), currentUpdate), "zenupdater.log");
			
			StringBuilder sb = new StringBuilder();
			sb.Append("[ ZENUpdater ]");
			sb.Append("[" + DateTime.Now.ToString() + "]");
			sb.Append("[ " + Thread.CurrentThread.ManagedThreadId + " ]");
			sb.Append("[ " + message + " ]");

			// Creates the folder on demand, and each message opens the file in append mode and
			// closes it again.
			Directory.CreateDirectory(Path.GetDirectoryName(fileName));
			using (TextWriter tw = new StreamWriter(fileName, true))
			{
				tw.WriteLine(sb.ToString());
			}
		}

		
		/// <summary>
		/// Shorthand that always sends the status to the server as well as writing it locally.
		/// </summary>
		public static void setStatus(UpdateStatus status, StatusMessage message, string[] messageParams)
		{
			setStatus(status, message, messageParams, true);
		}
		/// <summary>This method will log status messages.</summary>
		/// <param name="status">The status code.</param>
		/// <param name="message">The message key.</param>
		/// <param name="messageParams">The parameters for the message; can be null.</param>
		/// <param name="sendToServer">Whether the message should be logged to the server.</param>
		public static void setStatus(UpdateStatus status, StatusMessage message, string[] messageParams, bool sendToServer)
		{
			 // Converts the enum names to strings for the overload that does the actual work.
			 setStatus(status.ToString(), message.ToString(), messageParams, sendToServer);
		}

		/// <summary>
		/// Swaps square brackets for parentheses, so "a[1]" becomes "a(1)". Brackets inside
		/// parameters would otherwise add extra fields and shift the status field that
		/// statusFileChanged reads at index 8.
		/// </summary>
		private static string replaceBrackets(string str)
		{
			if (str != null)
			{
				str = str.Replace("[", "(");
				str = str.Replace("]", ")");
			}
			return str;
		}
		
		public static void setStatus(string status, string messageKey, string[] messageParams, bool sendToServer)
		{
			// Everything inside the lock runs as one step, so local lines and server reports keep
			// the same order across threads.
			lock (mutex)
			{
				#region
				string msgParamsStr = "";
				if (messageParams != null && messageParams.Length > 0)
				{
					StringBuilder sbMessageParams = new StringBuilder();
					foreach (string param in messageParams)
					{
						sbMessageParams.Append("," + param);
					}
					// Parameters are joined with commas. A leading comma is added for each one and
					// the first is dropped, so { "a", "b" } becomes "a,b".
					msgParamsStr = sbMessageParams.ToString().Substring(1);
					msgParamsStr = replaceBrackets(msgParamsStr);
				}

				try
				{
					String logMessage = Logger.GetLogMessage(status, messageKey, msgParamsStr);
					if (args["f"] != null)
					{
						// Creates the status-file folder if needed. Without -f, lines go to the
						// console instead, which is the case before setupLogDir supplies a default
						// path.
						Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args["f"])));
						// Append mode with shared access lets the watcher read the file while this
						// process writes.
						using (StreamWriter sw = new StreamWriter(new FileStream(args["f"], FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
						{
							sw.WriteLine(logMessage);
						}
					}
					else
					{
						Console.WriteLine(logMessage);
					}
				}
				catch (System.Exception e)
				{
					// Write failures go to zenupdater.log, naming the status file that could not
					// be written.
					String fileName = "system-update.log";
					if (args["f"] != null)
					{
						fileName = args["f"];
					}
					LogMessage("Exception while logging into " + fileName + ". Exception thrown is: " + e.Message);
				}

				// Server reporting is skipped in repair mode and whenever no proxy can be
				// obtained. Reading updateService here may be the first attempt to create it.
				if (sendToServer && !RepairMode && updateService != null)
				{
					DeviceUpdateStatusRequest update = new DeviceUpdateStatusRequest();
					update.DeviceUID = args["g"];

					update.UpdateUID = currentUpdate;
					update.Status = status;
					update.StatusMessageKey = messageKey;
					update.StatusMessageParams = msgParamsStr;
					try
					{
						DeviceUpdateStatusResponse response = updateService.setDeviceUpdateStatus(update);
                        // A result other than "0" is logged as an unknown server error, except for
                        // the two permission statuses.
                        if (!("0".Equals(response.Result)) &&
                             !(status.Equals(UpdateStatus.AWAITING_PERMISSION.ToString())
							 ) &&
                             !(status.Equals(UpdateStatus.PERMISSION_GRANTED.ToString())
                             ))
                        {
                                debugMessage("There was an unknown error updating the status on the server. (" + response.Result + ")");
                        }
					}
					catch (System.Exception)
					{
						debugMessage("Unable to update status with server.  This status will be saved and reported later");
						// After one failed call, all further statuses this run are only written
						// locally.
						args["u"] = null;
						_service = null;
					}
				}
				#endregion
			}
		}

		private static void launchWatcherInAllSessions(string statusLog)
		{
				//Launch ZENUpdateWatcher instance in all user sessions
				string arg = "-f \"" + statusLog + "\"";
				// Options are appended with "@" separators, for example -f "C:\s.log"@
				// -s@ALL_SESSIONS when only -s is "true".
				if ("true".Equals(args["s"]))
						arg += "@ -s";
				if ("true".Equals(args["r"]))
						arg += "@ -r";
                                arg += "@ALL_SESSIONS";

                                UpdateCommand command = new UpdateCommand(Path.Combine(BuildConfig.BINDIR, "ZENUpdateWatcher" + ".exe"), arg, null, null);
                                ProcessControlCommandRunner cmdRunner = new ProcessControlCommandRunner(command, null);
                                cmdRunner.startProcess();
		}

		/// <summary>This method will communicate debug messages.	</summary>
		/// <param name="message">The debug message.</param>
		public static void debugMessage(string message)
		{
			// Debug output appears only when -v is exactly "true". It is written as a DEBUG status
			// line that is never sent to the server.
			if (args["v"] != null && args["v"].Equals("true"))
			{
				setStatus("DEBUG", "", new string[] { message }, false);
			}
		}


                private static void createSampleXml()
		{
			//created an example/sample xml file

			Content content1 = new Content();
			content1.location = "${TALSARIO_HOME}/cache/zmd/zencache/";
			content1.name = "sample.msi";
			content1.uid = "F984D8E7F8B449ae924F77A1E3966657";

			string options = "<options>"+
                                        "<cmdoptions>"+
                                        "<option>opt1</option>"+
                                        "<option>opt2</option>"+
                                        "<option>opt3</option>"+
                                        "<option>opt4</option>"+
                                        "</cmdoptions>"+
                                        "<zenoptions>"+
                                        "<REINSTALL/>"+
                                        "<GROUP_MSI reportfailure=\"true\" />"+
                                        "</zenoptions>"+
					"  </options>";
			
			// The command refers to its content through the ${<content uid>.path} placeholder,
			// using the same uid as content1, with MSI as the command type.
			UpdateCommand update1 = new UpdateCommand("-i \"${F984D8E7F8B449ae924F77A1E3966657.path}\"", options, "MSI", new Content[] { content1 });
			// The sample takes its version from currentVersion.
			Update update = new Update(currentVersion, "C100D143446F4084983F7A1B722B7024", new UpdateCommand[] { update1 });
			
			try
			{
				// Written to the path given with -x. A failure is shown in a message box, not
				// through a status line.
				ObjectXMLSerializer<Update>.Save(update, args["x"]);
			}
			catch (Exception e) 
			{
				//General exception catch
                MessageBox.Show("Unable to create sample xml " + Environment.NewLine + Environment.NewLine + e.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private static Arguments InitArguments()
		{
			Hashtable arguments = new Hashtable();

			// Arguments with no parameters are used as flags to enable
			// some state. Flag must be set to 1 in the hashtable.
			arguments.Add("s", 0);

			// The flags registered with 0 take no value. Switches not listed here, such as c, u,
			// f, g, d, z and p, take a value.
			arguments.Add("v", 0);
			arguments.Add("w", 0);
			arguments.Add("y", 0);
			arguments.Add("r", 0);
			arguments.Add("t", 0);
			arguments.Add("I", 0);
            arguments.Add("A", 0);
            arguments.Add("j", 0);
			arguments.Add("e", 0);

			// Maps long switch names to their single-letter keys, so --status-file and -f set the
			// same entry.
			Hashtable longAbbreviationArguments = new Hashtable();

			longAbbreviationArguments.Add("commands", "c");
			longAbbreviationArguments.Add("suppress-reboot", "s");
			longAbbreviationArguments.Add("update-server", "u");
			longAbbreviationArguments.Add("sample-xml", "x");
			longAbbreviationArguments.Add("status-file", "f");
			longAbbreviationArguments.Add("device-guid", "g");
			longAbbreviationArguments.Add("verbose", "v");
			longAbbreviationArguments.Add("no-watcher", "w");
			longAbbreviationArguments.Add("launch-watcher-in-all-sessions", "y");
			longAbbreviationArguments.Add("debug-wait", "d");
			longAbbreviationArguments.Add("force-reboot", "r");
			longAbbreviationArguments.Add("upgrade-installer", "I");
			longAbbreviationArguments.Add("test-reboot", "t");
            longAbbreviationArguments.Add("new-zone-certificates-directory", "z");
            longAbbreviationArguments.Add("appliance-migration", "A");
            longAbbreviationArguments.Add("zeus-mode", "j");
			longAbbreviationArguments.Add("su-repair", "e");

			Arguments args = new Arguments(arguments, longAbbreviationArguments);
			// Gives -s, -r, -g and -z starting values before parsing, so the reboot handling in
			// Main can call Equals on -s and -r. The device id defaults to an empty string in
			// status requests.
			args["s"] = "false";
			args["r"] = "false";
			args["g"] = "";
			args["z"] = string.Empty;
			return args;
		}

		public static void setupLogDir()
		{
			Console.WriteLine("attempting to setup log directory");

                        // Without -f, the status file defaults to <logs
                        // root>/system-update/<update uid>/system-update.log, and storing it in
                        // args switches setStatus from console to file.
                        if (args["f"] == null)
                        {
                                System.Console.WriteLine("No log file specified...using default");
                                args["f"] = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(variables["TALSARIO_LOGS"].ToString(), "system-update"), currentUpdate), "system-update.log");
                                System.Console.WriteLine("Using default log file: " + args["f"]);
                        }

                        FileInfo outputFile = new FileInfo(args["f"]);
                        DirectoryInfo outputDir = outputFile.Directory;
                        if (!outputDir.Exists)
                        {
                                outputDir.Create();
                        }
                        // statusDir becomes the folder used for the reboot markers and for
                        // CleanupLastrunData.
                        statusDir = outputDir;
                }


		/// <summary>
		/// The updater controls the reboot only when no watcher process can be found.
		/// </summary>
		private static bool shouldControlReboot()
		{
			return !isWatcherRunning();
		}

		private static Process[] GetWatcherProcesses()
		{
			// Watchers are first looked up by process name. Only if none are found are mono-sgen
			// processes searched, matching those whose /proc cmdline, which holds the
			// NUL-separated arguments, contains the watcher's executable name.
			Process[] watchers = Process.GetProcessesByName("ZENUpdateWatcher");
			// Under Mono the watcher runs as mono-sgen; its command line names the program.
			if (watchers.Length == 0) watchers = Array.FindAll(Process.GetProcessesByName("mono-sgen"), w => File.Exists("/proc/" + w.Id + "/cmdline") && File.ReadAllText("/proc/" + w.Id + "/cmdline").Contains("ZENUpdateWatcher.exe"));
			return watchers;
		}

		private static bool isWatcherRunning()
		{
			try
			{
                                Process[] ZENUpdateWatcherProcesses = GetWatcherProcesses();
                                // Any failure while listing processes counts as "not running".
                                // Main then takes over reboot control and the permission prompt is
                                // skipped.
                                return ((ZENUpdateWatcherProcesses != null) && (ZENUpdateWatcherProcesses.Length > 0));
                        }
                        catch (Exception)
			{
				debugMessage("Exception occurred while checking for ZENUpdateWatcher");
				return false;
			}
		}

		private static void initiateReboot()
		{
			RebootController rc = new RebootController();
			string message = Novell.Talsario.SystemUpdate.ZenUpdateWatcher.Res.getString("SHUTDOWN_MSG");
            // A lookup that returns the key itself means the resource string is missing, so a
            // fixed English message is used.
            if (message.Equals("SHUTDOWN_MSG"))
            {
                    message = "A reboot has been initiated to complete the TalsaRio Update";
            }
            rc.reboot(true, message);
		}
#region
		/// <summary>
		/// Starts one watcher with space-separated options, for example -f "C:\s.log" -s -r when
		/// both flags are "true", unlike the "@"-separated string built for all sessions.
		/// </summary>
		private static void launchWatcher(string statusLog) 
		{
			ProcessControlCommandRunner cmdRunner = new ProcessControlCommandRunner(null, null);
			string arg = "-f \"" + statusLog + "\"";
			if ("true".Equals(args["s"]))
				arg += " -s";
			if ("true".Equals(args["r"]))
				arg += " -r";
			cmdRunner.launchProcess("ZENUpdateWatcher.exe", arg, null, 0);
		}
#endregion
	}



}
