/*
 * Runs a hidden tray-icon form that follows an update agent's status file and drives the user
 * prompts that go with it. The constructor starts a background worker that waits for the file, and
 * a FileSystemWatcher then calls showStatus whenever the file's size changes. showStatus parses
 * the last non-debug line and, by its state field, either shows a balloon or toast or starts a
 * one-time thread that asks permission to update, prompts for a reboot, or waits and exits. Each
 * permission and reboot prompt runs on its own thread through getPromptWithTimeout, which joins
 * that thread with a timeout and reads the answer from the shared shouldContinue field under
 * lock(this). Postpone counts are kept in the current user's registry, so a new process picks up
 * the counts an earlier one left.
 */
namespace Novell.Talsario.SystemUpdate.ZenUpdateWatcher
{
   using System;
   using System.Collections;
   using System.ComponentModel;
   using System.Drawing;
   using System.Text.RegularExpressions;
   using System.Windows.Forms;
   using System.IO;
   using System.Diagnostics;
   using System.Threading;
   using Microsoft.Win32;
   using Novell.Talsario.SystemUpdate.ZenUpdater;
   using System.Runtime.InteropServices;
   using System.Text;

   /// <summary>
   /// The main ZENUpdate form
   /// </summary>
   public class Form1 : Form
   {
      /// <summary>
      /// Registry paths and value names shared by the permission and reboot postpone counters. The
      /// system update key is opened under the current user for the permission count and under the
      /// local machine for WaitForDesktopToUnlock.
      /// </summary>
      private const string REG_KEY_SYSTEM_UPDATE = @"SOFTWARE\Novell\ZCM\SystemUpdate";
      private const string REG_KEY_SYSTEM_UPDATE_REBOOT = @"SOFTWARE\Novell\ZCM\SystemUpdate\Reboot";
      private const string REG_KEY_USED_PERMISSION_PROMPTS = @"UsedPostponePermissionPrompts";
      private const string REG_KEY_USED_REBOOT_PROMPTS = @"UsedPostponeRebootPrompts";
      private const string REG_KEY_WAIT_FOR_DESKTOP_UNLOCK = @"WaitForDesktopToUnlock";

      /// <summary>
      /// Passed to AllowSetForegroundWindow before each prompt; -1 is the Win32 value that lets any
      /// process bring a window to the foreground.
      /// </summary>
      int ASFW_ANY = -1;

      /// <summary>
      /// Root key handle handed to RegCreateKeyEx in SetUsedRebootPostponesForCurrUser.
      /// </summary>
      private static IntPtr HKEY_CURRENT_USER = new IntPtr(-2147483647);

      /// <summary>
      /// Process-wide state. lastStatus keeps the last non-debug line seen, so it survives a failed
      /// read. The three Started flags make showStatus start the permission thread, the reboot
      /// prompt thread and the exit worker at most once each, however often the file changes.
      /// </summary>
      private static string lastStatus = null;
      private static bool rebootStarted = false;
      private static bool permissionStarted = false;
      private static bool finishStarted = false;
      /// <summary>
      /// Set just before RebootController.reboot and cleared on failure or on an aborted shutdown;
      /// cancelThreadMethod only tries to abort a shutdown while it is true.
      /// </summary>
      private static bool rebootInitiated = false;
      /// <summary>
      /// Thread of the prompt currently shown by getPromptWithTimeout, null between prompts; the
      /// ABORTED case interrupts it.
      /// </summary>
      private Thread mBoxThread;
      /// <summary>
      /// Last custom permission prompt, kept so getPromptWithTimeout can close it on its own thread
      /// after a timeout.
      /// </summary>
      private PromptForm prompt;
      private FileSystemWatcher watcher;
      private string configFile;
      /// <summary>
      /// Setting caches. The public properties below re-read each of them from SharedUtilities on
      /// every get and use the cached value as the default.
      /// </summary>
      private int _nagSleepTime = 15;
      private int _maxPrompts = -1;
      private int _maxPermissionPrompts = 5;
      private int _permissionPromptTimeout = 5;
      private int _permissionSleepTime = 15;
      private bool _showUpdateProgress = true;
      private bool _shouldWaitForDesktopToUnlock = true;
      private Icon trayIcon;
      private WindowsDesktop windowsDesktop;
      /// <summary>
      /// Guards rebootNagThreadStarted so that two callers cannot start two nag threads.
      /// </summary>
      private object rebootNagThreadLock = new object();
      /// <summary>
      /// Answer handed from a prompt thread to getPromptWithTimeout, which reads it under
      /// lock(this) after the join. -1 means no answer yet. permissionThreadMethod stores 1 for
      /// accept and 0 for postpone, while cancelThreadMethod stores 1 for cancel and 0 otherwise.
      /// </summary>
      private int shouldContinue = -1;
      /// <summary>
      /// Last INSTALLING message, used so that a repeated INSTALLING line is not logged again.
      /// </summary>
      private string previousInstallingStatus = "";
      /// <summary>
      /// Set once by startRebootNagThread. Nothing in this class clears it, so the nag thread runs
      /// at most once per process.
      /// </summary>
      private bool rebootNagThreadStarted = false;

      private System.ComponentModel.IContainer components;
      private System.Windows.Forms.NotifyIcon updateWatcherIcon;
      private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
      private System.Windows.Forms.ToolStripMenuItem resumeUpdateToolStripMenuItem;
      private System.Windows.Forms.ToolStripMenuItem showStatusToolStripMenuItem;
      private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
      private System.ComponentModel.BackgroundWorker backgroundWorker1;
      private System.ComponentModel.BackgroundWorker waitAndExitWorker;

      /// <summary>
      /// Returns the nag interval in milliseconds, not minutes. The RebootPromptNagTime setting is
      /// in minutes, and zero or less falls back to 15; for example, 10 gives 10 * 1000 * 60 =
      /// 600000 ms. The setter stores minutes.
      /// </summary>
      public int nagSleepTime
      {
         get
         {
            _nagSleepTime = SharedUtilities.getSetting("RebootPromptNagTime", _nagSleepTime);

            // minutes
            if (_nagSleepTime <= 0)
            {
               _nagSleepTime = 15;
            }

            // 1 second = 1000 ms, 1 minute = 60000 ms
            int sleepTime = _nagSleepTime * 1000 * 60;
            return sleepTime;
         }
         set
         {
            _nagSleepTime = value;
         }
      }

      private bool _suppressReboot = false;
      /// <summary>
      /// Set by showStatus when a reboot_needed_but_suppressed file sits beside the status file.
      /// While it is true, rebootPrompt and rebootNag never call initiateReboot, the reboot prompt
      /// shows only the awaiting-reboot notice, and a timed-out prompt is closed.
      /// </summary>
      public bool suppressReboot
      {
         get
         {
            return _suppressReboot;
         }

         set
         {
            _suppressReboot = value;
         }
      }

      private bool _forceReboot = false;
      /// <summary>
      /// When true, rebootPrompt skips the cancel prompt and reboots with grace allowed.
      /// </summary>
      public bool forceReboot
      {
         get
         {
            return _forceReboot;
         }

         set
         {
            _forceReboot = value;
         }
      }

      private bool _allowGrace = false;
      /// <summary>
      /// Passed by rebootPromptThread to rebootPrompt, and from there to RebootController.reboot
      /// when the user does not cancel.
      /// </summary>
      public bool allowGrace
      {
         get
         {
            return _allowGrace;
         }

         set
         {
            _allowGrace = value;
         }
      }

      private int _promptTimeout = 0;
      /// <summary>
      /// Reboot prompt timeout in minutes, from RebootPromptTimeout. getPromptWithTimeout treats -1
      /// as no timeout. With 0 it computes 0 ms and Join returns at once, so an unanswered prompt
      /// counts as timed out immediately.
      /// </summary>
      public int promptTimeout
      {
         get
         {
            _promptTimeout = SharedUtilities.getSetting("RebootPromptTimeout", _promptTimeout);
            return _promptTimeout;
         }

         set
         {
            _promptTimeout = value;
         }
      }

      /// <summary>
      /// Maximum reboot postpones, where -1 means unlimited in rebootNag. On a UI culture other
      /// than en-us, if the lookup of REBOOT_MSG_POSTPONES_REMAINING returns the key text itself,
      /// the limit is forced to -1, so the postpones-remaining text is never shown.
      /// </summary>
      public int maxPrompts
      {
         get
         {
            _maxPrompts = SharedUtilities.getSetting("RebootPromptMaxPostpone", _maxPrompts);
            if (!Thread.CurrentThread.CurrentUICulture.Equals(System.Globalization.CultureInfo.GetCultureInfo("en-us"))
                && "REBOOT_MSG_POSTPONES_REMAINING".Equals(Res.getString("REBOOT_MSG_POSTPONES_REMAINING", false)))
            {
               _maxPrompts = -1;
            }
            return _maxPrompts;
         }

         set
         {
             _maxPrompts = value;
         }
      }

      /// <summary>
      /// Maximum permission postpones, default 5, with the same -1 rule as maxPrompts but keyed on
      /// PERMISSION_MSG_POSTPONES_REMAINING.
      /// </summary>
      public int maxPermissionPrompts
      {
         get
         {
            _maxPermissionPrompts = SharedUtilities.getSetting("PermissionPromptMaxPostpone", _maxPermissionPrompts);

            if (!Thread.CurrentThread.CurrentUICulture.Equals(System.Globalization.CultureInfo.GetCultureInfo("en-us"))
                && "PERMISSION_MSG_POSTPONES_REMAINING".Equals(Res.getString("PERMISSION_MSG_POSTPONES_REMAINING", false)))
            {
               _maxPermissionPrompts = -1;
            }
            return _maxPermissionPrompts;
         }

         set
         {
            _maxPermissionPrompts = value;
         }
      }

      /// <summary>
      /// Permission prompt timeout in minutes; the default 5 makes getPromptWithTimeout join for
      /// 300000 ms.
      /// </summary>
      public int permissionPromptTimeout
      {
         get
         {
            _permissionPromptTimeout = SharedUtilities.getSetting("PermissionPromptTimeout", _permissionPromptTimeout);
            return _permissionPromptTimeout;
         }

         set
         {
            _permissionPromptTimeout = value;
         }
      }

      private bool _permissionGranted = false;
      /// <summary>
      /// The setter also records a PERMISSION_GRANTED status through setStatus on every assignment,
      /// whatever the value.
      /// </summary>
      public bool permissionGranted
      {
         get
         {
            return _permissionGranted;
         }

         set
         {
            _permissionGranted = value;
            setStatus(UpdateStatus.PERMISSION_GRANTED.ToString(), Res.getString(StatusMessage.USER_PERMISSION_GRANTED.ToString()), null);
         }
      }

      /// <summary>
      /// Same conversion as nagSleepTime: minutes from PermissionPromptNagTime, zero or less
      /// becomes 15, and the default gives 900000 ms.
      /// </summary>
      public int permissionSleepTime
      {
         get
         {
            _permissionSleepTime = SharedUtilities.getSetting("PermissionPromptNagTime", _permissionSleepTime);

            // minutes
            if (_permissionSleepTime <= 0)
            {
               _permissionSleepTime = 15;
            }

            // 1 second = 1000 ms, 1 minute = 60000 ms
            int sleepTime = _permissionSleepTime * 1000 * 60;
            return sleepTime;
         }
         set
         {
            _permissionSleepTime = value;
         }
      }

      private bool _suppressNagDialog = false;
      /// <summary>
      /// Any nonzero RebootPromptSuppressNag makes this true. The getter overwrites the field on
      /// each read, so a value set through the setter lasts only until the next get.
      /// </summary>
      public bool suppressNagDialog
      {
         get
         {
            _suppressNagDialog = SharedUtilities.getSetting("RebootPromptSuppressNag", 0) != 0 ? true : false;
            return _suppressNagDialog;
         }

         set
         {
            _suppressNagDialog = value;
         }
      }

      private Thread _askPermissionThread = null;
      /// <summary>
      /// The thread running askPermission, created by showStatus on AWAITING_PERMISSION; the Resume
      /// Update menu item interrupts it.
      /// </summary>
      public Thread askPermissionThread
      {
         get
         {
            return _askPermissionThread;
         }

         set
         {
            _askPermissionThread = value;
         }
      }

      /// <summary>
      /// Joins messageParams with ", " and drops the first character: for { "a", "b" } the builder
      /// holds ", a, b" and the logged string is " a, b". Null params give an empty string. Status,
      /// message and parameters then go to Logger.logMessage along with the watched path
      /// configFile.
      /// </summary>
      public void setStatus(string status, string statusMessage, string[] messageParams)
      {
         string messageParamsStr = "";
         if (messageParams != null)
         {
            StringBuilder builder = new StringBuilder();
            foreach (String param in messageParams)
            {
               builder.Append(", " + param);
            }
            messageParamsStr = builder.ToString().Substring(1);
         }

         Logger.debug(statusMessage, messageParamsStr);

         Logger.logMessage(status, statusMessage, messageParamsStr, Logger.COMPONENT_SYSTEM_UPDATE, configFile);
      }

      public void showStatus(bool showBalloon)
      {
         showStatus(true, showBalloon);
      }

      /// <summary>
      /// Called from the watcher's event thread, from the menu and icon handlers and once after the
      /// watcher starts, so the body runs under lock(this). reportNoStatus chooses whether a
      /// missing file or an absent status yields the NO_STATUS_REPORTED warning. showBalloon is
      /// passed on to the display overload.
      /// </summary>
      public void showStatus(bool reportNoStatus, bool showBalloon)
      {
         ToolTipIcon icon = ToolTipIcon.Info;
         String statusString = null;
         bool dontShowToast = false;
         bool logStatus = true;

         lock (this)
         {
            if (!System.IO.File.Exists(configFile))
            {
               if (reportNoStatus)
               {
                  statusString = Res.getString("NO_STATUS_REPORTED");
                  icon = ToolTipIcon.Warning;
               }
            }
            else
            {
               StreamReader sr = null;
               try
               {
                  // FileShare.ReadWrite lets the file be read while another process still holds it
                  // open for writing.
                  sr = new StreamReader(new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                  string tmpStatus;

                  while ((tmpStatus = sr.ReadLine()) != null)
                  {
                     // store every new status we see, except debug statuses. So in effect, we are storing the last non-debug status
                     if (tmpStatus.Trim().Length > 0 && tmpStatus.IndexOf("[DEBUG]") == -1)
                     {
                        lastStatus = tmpStatus.Trim();
                     }
                  }
               }
               catch (Exception e)
               {
                  Logger.error("Exception reading status file: ", e.Message);
                  Logger.error("Stack Trace of the error : ", e.StackTrace);
               }
               finally
               {
                  if (sr != null)
                  {
                     sr.Close();
                  }
               }

               // lastStatus is static and only ever overwritten, so a file with no qualifying
               // lines still shows the status from an earlier read.
               if (lastStatus == null)
               {
                  if (reportNoStatus)
                  {
                     statusString = Res.getString("NO_STATUS_REPORTED");
                     icon = ToolTipIcon.Warning;
                  }
               }
               else
               {
                  // The lazy match takes each bracketed field separately. For "[x][y z]" it yields
                  // "[x]" and "[y z]", and the Substring strips the brackets, giving args { "x",
                  // "y z" }.
                  Regex regEx = new Regex("\\[.*?\\]");
                  MatchCollection coll = regEx.Matches(lastStatus);
                  String[] args = new String[coll.Count];
                  for (int i = 0; i < coll.Count; i++)
                  {
                     String rawString = coll[i].Value;
                     args[i] = rawString.Substring(1, rawString.Length - 2);
                  }

                  try
                  {
                     // Each bracketed field of the status line becomes one entry of args. This
                     // code reads args[7] as the message id and resource key, args[8]
                     // as the state name and args[9] as comma-separated parameters. A line with
                     // fewer than nine fields, or an unknown state name, throws here and lands in
                     // the catch below, so nothing is shown.
                     UpdateStatus state = (UpdateStatus)Enum.Parse(typeof(UpdateStatus), args[8]);
                     switch (state)
                     {
                        // askPermission is started once. A later AWAITING_PERMISSION line leaves
                        // statusString null, so it shows nothing.
                        case UpdateStatus.AWAITING_PERMISSION:
                           if (!permissionStarted)
                           {
                              statusString = null;
                              askPermissionThread = new Thread(askPermission);
                              askPermissionThread.Start();
                              permissionStarted = true;
                           }
                           break;

                        case UpdateStatus.AWAITING_REBOOT:
                           // The marker file is looked for in the status file's own directory on
                           // each AWAITING_REBOOT line, before the reboot thread is first started,
                           // so rebootPrompt sees the flag.
                           if (File.Exists(Path.Combine(Path.GetDirectoryName(configFile), "reboot_needed_but_suppressed")))
                           {
                              Logger.debug("Detected the presence of the file reboot_needed_but_suppressed.");
                              suppressReboot = true;
                           }
                           
                           icon = ToolTipIcon.Warning;
                           // args[9] is split on commas into format parameters, so a parameter
                           // that itself contains a comma arrives as two.
                           statusString = Res.getFormattedString(args[7], args[9].Split(','));

                           if (!rebootStarted)
                           {
                              // The reboot prompt thread gets the watcher's culture, so its
                              // resource lookups use the same language as the rest of the UI.
                              Thread rebootThread = new Thread(rebootPromptThread);
                              rebootThread.CurrentUICulture = ZENUpdateWatcher.cultureInfo;
                              rebootThread.Start();
                              rebootStarted = true;
                           }
                           break;

                        // FINISHED shows its message once and starts waitAndExitWorker, which
                        // hides the icon and exits after 5 s.
                        case UpdateStatus.FINISHED:
                           if (!finishStarted)
                           {
                              statusString = Res.getFormattedString(args[7], args[9].Split(','));
                              waitAndExitWorker.RunWorkerAsync();
                              finishStarted = true;
                           }
                           break;

                        case UpdateStatus.ABORTED:
                           // Any prompt thread still running is interrupted; after a one-second
                           // pause the process exits with code 0.
                           if (mBoxThread != null)
                           {
                              mBoxThread.Interrupt();
                           }

                           Thread.Sleep(1000);

                           // The icon is taken down first, as on the other exits, on the UI
                           // thread that owns it.
                           Invoke(new MethodInvoker(delegate { updateWatcherIcon.Visible = false; }));
                           Application.Exit();
                           Environment.Exit(0);
                           break;

                        // ERROR_DURING_INSTALL leaves statusString null, so that error raises no
                        // balloon; other errors are shown with the Error icon.
                        case UpdateStatus.ERROR:
                           icon = ToolTipIcon.Error;
                           if (args[7].Equals(StatusMessage.ERROR_DURING_INSTALL.ToString()))
                           {
                              break;
                           }
                           statusString = Res.getFormattedString(args[7], args[9].Split(','));
                           break;

                        // Installing progress reaches the balloon but never a toast. It is logged
                        // only when its text differs from the previous INSTALLING message, so
                        // repeated size-change events with the same text add no log lines.
                        case UpdateStatus.INSTALLING:
                           statusString = Res.getFormattedString(args[7], args[9].Split(','));
                           dontShowToast = true;
                           if (!previousInstallingStatus.Equals(statusString))
                           {
                              logStatus = true;
                              previousInstallingStatus = statusString;
                           }
                           else
                           {
                              logStatus = false;
                           }
                           break;

                        case UpdateStatus.REBOOT_CANCELLED:
                           // The abort error is held until after the nag thread restart, so the
                           // restart always happens. Rethrowing it then lands in the catch below,
                           // which clears statusString, so nothing is shown.
                           Exception re = null;
                           try
                           {
                              RebootController rc = new RebootController();
                              // Attempt to cancel any in-progress shutdown.
                              rc.abortShutdown();
                           }
                           catch (Exception e)
                           {
                              Logger.debug("Exception while aborting shutdown : {0}", e.Message);
                              re = e;
                           }

                           statusString = Res.getFormattedString(args[7], args[9].Split(','));

                           // We are restarting the postponing nag thread so that the System Update Agent
                           // does not go on thinking that the user is done with the postpones and hence hold it off from
                           // misbehaving by trying to initiate a reboot through the CSM.
                           startRebootNagThread(false);

                           if (re != null)
                           {
                              throw re;
                           }
                           break;

                        // DEBUG and the default case use args[8] as the resource key and pass
                        // args[9] as one unsplit parameter.
                        case UpdateStatus.DEBUG:
                           statusString = Res.getFormattedString(args[8], args[9]);
                           break;

                        // REBOOT_STARTED displays nothing.
                        case UpdateStatus.REBOOT_STARTED:
                           break;

                        default:
                           statusString = Res.getFormattedString(args[8], args[9]);
                           break;
                     }
                  }
                  catch (Exception)
                  {
                     statusString = null;
                  }
               }
            }

            // statusString stays null for states handled silently, for states already started and
            // after any parse error; in those cases nothing is displayed.
            if (statusString != null)
            {
               this.showStatus(statusString, icon, showBalloon, dontShowToast, logStatus);
            }
         }
      }

      /// <summary>
      /// Re-reads ShowUpdateProgress as a string on each get. Boolean.Parse accepts "true" or
      /// "false" in any case, and any other text throws FormatException to the caller.
      /// </summary>
      public bool showUpdateProgress
      {
         get
         {
            _showUpdateProgress = Boolean.Parse(SharedUtilities.getStringSetting("ShowUpdateProgress", "true"));
            return _showUpdateProgress;
         }

         set
         {
            _showUpdateProgress = value;
         }
      }

      /// <summary>
      /// Convenience overload that always logs the status.
      /// </summary>
      public void showStatus(String statusString, ToolTipIcon icon, bool showBalloon, bool dontShowToast)
      {
         showStatus(statusString, icon, showBalloon, dontShowToast, true);
      }

      /// <summary>
      /// With showBalloon false, neither toast nor balloon appears and the status is only logged.
      /// dontShowToast suppresses only the toast; the tray balloon still appears for 5000 ms.
      /// </summary>
      public void showStatus(String statusString, ToolTipIcon icon, bool showBalloon, bool dontShowToast, bool logStatus)
      {
         if (showBalloon)
         {
            if (!dontShowToast)
            {
               ZenWin8UtilsUIWrapper.ShowToast(Res.getString("STATUS_TITLE"), statusString, icon.ToString(), true);
            }

            // The balloon is a window of the thread that shows it, drawn only by the UI thread's
            // message loop; status changes arrive on other threads.
            BeginInvoke(new MethodInvoker(delegate { updateWatcherIcon.ShowBalloonTip(5000, Res.getString("STATUS_TITLE"), statusString, icon); }));
         }

         if (logStatus)
         {
            Logger.debug(Res.getString("STATUS_TITLE"), "statusString : " + statusString);
         }
      }

      #region Constructor
      /// <summary>
      /// Leaves configFile null and starts no worker. initIcon must run before InitializeComponent,
      /// which reads trayIcon to choose the tray icon.
      /// </summary>
      public Form1()
      {
         initIcon();
         InitializeComponent();
         windowsDesktop = new WindowsDesktop();
      }

      /// <summary>
      /// configFile is set before backgroundWorker1 starts, because initFileWatcher reads it at
      /// once.
      /// </summary>
      public Form1(string fileToWatch)
      {
         initIcon();
         InitializeComponent();
         windowsDesktop = new WindowsDesktop();

         ZenWin8UtilsUIWrapper.CreateShortcut();

         //To display messages in the appropriate locale
         updateWatcherIcon.Text = Res.getString("WATCHER_ICON_TOOLTIP");
         showStatusToolStripMenuItem.Text = Res.getString("SHOW_STATUS");
         exitToolStripMenuItem.Text = Res.getString("EXIT");

         configFile = fileToWatch;

         backgroundWorker1.RunWorkerAsync();
      }
      #endregion

      /// <summary>
      /// Makes the form a 1x1 borderless window positioned from the virtual screen bounds. It also
      /// loads a custom tray icon from the UpdateWatcherIcon setting when that path exists; a file
      /// that fails to load leaves trayIcon null, so the embedded icon is used.
      /// </summary>
      protected void initIcon()
      {
         //Don't show a window
         this.Size = new System.Drawing.Size(1, 1);
         FormBorderStyle = FormBorderStyle.None;
         StartPosition = FormStartPosition.Manual;
         //  Place the window below and to the right of the screen.
         Rectangle rc = SystemInformation.VirtualScreen;
         this.Location = new System.Drawing.Point(rc.Bottom + 10, rc.Right + 10);
         string iconLocation = SharedUtilities.getStringSetting("UpdateWatcherIcon", "");
         if (!string.IsNullOrEmpty(iconLocation))
         {
            Logger.info("Initializing UpdateWatcherIcon", "Icon location: " + iconLocation);
            if (File.Exists(iconLocation))
            {
               try
               {
                  trayIcon = new Icon(iconLocation);
               }
               catch (Exception e)
               {
                  Logger.error("Exception while launching UpdateWatcherIcon: ", e.Message);
                  trayIcon = null;
               }
            }
         }
      }

      /// <summary>
      /// Initialize the file Watcher and set the last status
      /// </summary>
      private void initFileWatcher(object sender, System.ComponentModel.DoWorkEventArgs e)
      {
         //Initialize the file info with the file to be watched
         FileInfo info = new FileInfo(configFile);
         //Wait for 5 minutes till the file gets created
         int THREE_SECONDS = 3000;
         // Polls for the status file every 3000 ms for at most maxTime = 5 * 60 * 1000 = 300000
         // ms, which is 100 checks. info.Refresh is needed because FileInfo caches Exists. This
         // runs on backgroundWorker1's thread, so the sleeps do not block the UI.
         int timeWaited = 0;
         int maxTime = 5 * 60 * 1000;
         while (!info.Exists & timeWaited < maxTime)
         {
            Logger.info("Initializing File Watcher", "File : " + configFile + " does not exist... will wait for 3 seconds");
            Thread.Sleep(THREE_SECONDS);
            timeWaited += THREE_SECONDS;
            info.Refresh();
         }

         // When the file never appears, an UPDATE_NOT_RUNNING error balloon is shown, and
         // initFileWatcherComplete then exits with code 1.
         if (info.Exists)
         {
            createFileWatcher(info);
         }
         else
         {
            showStatus(Res.getString("UPDATE_NOT_RUNNING"), ToolTipIcon.Error, true, false);
         }
      }

      /// <summary>
      /// Watches only this one file and only size changes, so a rewrite that keeps the same length
      /// raises no event. The handler is attached before EnableRaisingEvents is set, so every
      /// raised event has a handler.
      /// </summary>
      private void createFileWatcher(FileInfo info)
      {
         lock (this)
         {
            /* Create a new FileSystemWatcher and set its properties. */
            watcher = new FileSystemWatcher(info.DirectoryName, info.Name);
            watcher.NotifyFilter = NotifyFilters.Size;

            // Add event handlers.
            watcher.Changed += new FileSystemEventHandler(watcher_ChangedHandler);

            watcher.EnableRaisingEvents = true;
            Thread refreshThread = new Thread(refreshConfig);

            refreshThread.Start();
         }
      }

      /// <summary>
      /// Loops once a second with no exit condition, building a fresh FileInfo for the status file
      /// and refreshing it. It is a foreground thread, so leaving Application.Run alone would not
      /// end the process; the exit paths in this class call Environment.Exit.
      /// </summary>
      private void refreshConfig()
      {
         Thread.Sleep(1000);
         while (true)
         {
            Thread.Sleep(1000);
            new FileInfo(configFile).Refresh();
         }
      }

      /// <summary>
      /// Prompts until the user accepts; each postpone bumps a registry count and then sleeps
      /// permissionSleepTime. With maxPermissionPrompts 5 and a stored count of 0, the prompts show
      /// 5, 4, 3, 2, 1 and then 0 postpones left, and the last offers only OK. A timeout counts as
      /// acceptance because resultOnTimeout is true. With -1 the loop ends only on acceptance.
      /// </summary>
      public void askPermission()
      {
         int persistedPermissionCount = GetPersistedPermissionCount();
         int maxPermissionPrompts = this.maxPermissionPrompts;
         // The limit is read once into a local, so a settings change during the loop is not seen
         // here, although the prompt timeout is re-read on every pass.
         while (maxPermissionPrompts == -1 || persistedPermissionCount <= maxPermissionPrompts)
         {
            Logger.debug("Asking for permission", " Timeout of : " + permissionPromptTimeout.ToString());

            //Show status anyway every time we show the prompt as a user might have clicked on postpone and we might want to give him an indication that we are still awaiting his permission
            string statusString = Res.getString(StatusMessage.AWAITING_PERMISSION.ToString());
            showStatus(statusString, ToolTipIcon.Info, showUpdateProgress, false);
            // The arguments are the timeout in minutes, the postpones left (-1 when unlimited),
            // the prompt method, close-on-timeout and accept-on-timeout.
            if (getPromptWithTimeout(permissionPromptTimeout, maxPermissionPrompts == -1 ? -1 : maxPermissionPrompts - persistedPermissionCount, permissionThreadMethod, true, true))
            {
               // User accepted. Proceed with the update.
               permissionGranted = true;
               ClearPersistedPermissionCount();
               resumeUpdateToolStripMenuItem.Visible = false;
               break;
            }
            // Shows the Resume Update item while sleeping. Clicking it interrupts the sleep below,
            // and the loop prompts again at once.
            resumeUpdateToolStripMenuItem.Visible = true;
            Logger.debug("Update postponed", null);
            persistedPermissionCount++;
            SetPersistedPermissionCount(persistedPermissionCount);
            try
            {
               Thread.Sleep(permissionSleepTime);
            }
            catch (ThreadInterruptedException)
            {
               Logger.debug("Permission thread sleep was interrupted.");
               resumeUpdateToolStripMenuItem.Visible = false;
            }
         }

         // Set permissionGranted as true if we are going beyond the prompting - since max postpones were reached. Also clear the persisted permission count.
         if (!permissionGranted && persistedPermissionCount >= maxPermissionPrompts)
         {
            Logger.debug("Max postpones reached, starting update");
            permissionGranted = true;
            resumeUpdateToolStripMenuItem.Visible = false;
            ClearPersistedPermissionCount();
         }

         Logger.debug("Leaving ask permission thread");
      }

      /// <summary>
      /// Returns 0 when the key or value is missing, or when the stored value is not a DWORD,
      /// because the cast then throws and the catch swallows it.
      /// </summary>
      private int GetPersistedPermissionCount()
      {
         int usedPermissionPrompts = 0;

         RegistryKey subKey = null;
         try
         {
            subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG_KEY_SYSTEM_UPDATE);
            if (subKey != null)
            {
               usedPermissionPrompts = (int)subKey.GetValue(REG_KEY_USED_PERMISSION_PROMPTS, 0);
               subKey.Close();
               subKey = null;
            }
         }
         catch (Exception)
         {
            // ignore
         }
         finally
         {
            if (subKey != null)
            {
               subKey.Close();
            }
         }
         return usedPermissionPrompts;
      }

      /// <summary>
      /// Creates the key under the current user if needed and stores the count as a DWORD. Failures
      /// are ignored, so the count may then not be kept.
      /// </summary>
      private void SetPersistedPermissionCount(int count)
      {
         RegistryKey subKey = null;
         try
         {
            subKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REG_KEY_SYSTEM_UPDATE);
            if (subKey != null)
            {
               subKey.SetValue(REG_KEY_USED_PERMISSION_PROMPTS, count, RegistryValueKind.DWord);
               subKey.Close();
               subKey = null;
            }
         }
         catch (Exception)
         {
            // ignore
         }
         finally
         {
            if (subKey != null)
            {
               subKey.Close();
            }
         }
      }

      /// <summary>
      /// Deletes the value so the next read returns 0. If the value is absent, DeleteValue throws
      /// and the catch ignores it.
      /// </summary>
      private void ClearPersistedPermissionCount()
      {
         RegistryKey subKey = null;
         try
         {
            subKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REG_KEY_SYSTEM_UPDATE);
            if (subKey != null)
            {
               subKey.DeleteValue(REG_KEY_USED_PERMISSION_PROMPTS);
               subKey.Close();
               subKey = null;
            }
         }
         catch (Exception)
         {
            // ignore
         }
         finally
         {
            if (subKey != null)
            {
               subKey.Close();
            }
         }
      }

      /// <summary>
      /// Runs on the prompt thread started by getPromptWithTimeout and receives a
      /// NagDialogParameters. A null timeoutMinutes selects the no-timeout texts. A postponesLeft
      /// of -1 adds no count; 0 turns the dialog into an information prompt with only OK; 1 or more
      /// appends the remaining count and the resume-later hint.
      /// </summary>
      private void permissionThreadMethod(object parameters)
      {
         String timeoutMinutes = ((NagDialogParameters)parameters).timeoutMinutes;
         int postponesLeft = ((NagDialogParameters)parameters).postponesLeft;
         string title = Res.getString("PERMISSION_TITLE");
         String formattedMessage = timeoutMinutes == null ? Res.getString("PERMISSION_MSG_NO_TIMEOUT") : Res.getFormattedString("PERMISSION_MSG", "\r\n", timeoutMinutes);
         MessageBoxButtons buttonType = MessageBoxButtons.OKCancel;
         MessageBoxIcon messageIcon = MessageBoxIcon.Question;
         String appendedMessage = "";
         //Special cases
         if (postponesLeft >= 0)
         {
            //Disable Okay/Cancel and show just Ok button
            if (postponesLeft == 0)
            {
               messageIcon = MessageBoxIcon.Asterisk;
               if (timeoutMinutes != null)
               {
                  formattedMessage = Res.getFormattedString("PERMISSION_MSG_NO_POSTPONES_REMAINING", "\r\n", timeoutMinutes);
               }
               else
               {
                  formattedMessage = Res.getString("PERMISSION_MSG_NO_POSTPONES_REMAINING_NO_TIMEOUT");
               }
               buttonType = MessageBoxButtons.OK;
            }
            else if (postponesLeft == 1)
            {
               appendedMessage = "\r\n\r\n" + Res.getFormattedString("PERMISSION_MSG_POSTPONES_ONE_REMAINING", postponesLeft + "");
               appendedMessage = appendedMessage + "\r\n\r\n" + Res.getString("RESUME_UPDATE_LATER");
            }
            else
            {
               appendedMessage = "\r\n\r\n" + Res.getFormattedString("PERMISSION_MSG_POSTPONES_REMAINING", postponesLeft + "");
               appendedMessage = appendedMessage + "\r\n\r\n" + Res.getString("RESUME_UPDATE_LATER");
            }
         }

         // Lets any process take the foreground, so the prompt can come to the front.
         AllowSetForegroundWindow(ASFW_ANY);
         Form form = null;
         int shouldRetry = 0;
         int maxRetries = 3;

         bool performRetry = false;
         // performRetry becomes true once a prompt returns an answer, which ends the loop. A
         // prompt that throws is retried, up to maxRetries = 3 attempts. If all three throw,
         // shouldContinue stays -1 and getPromptWithTimeout treats that as a timeout.
         while (!performRetry && shouldRetry < maxRetries)
         {
             try
             {
                 /* Don't show a window */
                 form = new Form();
                 /* Set a title, so that we can find the appropriate window later */
                 form.Text = title;
                 form.Size = new System.Drawing.Size(1, 1);
                 form.StartPosition = FormStartPosition.Manual;
                 //  Place the window below and to the right of the screen.
                 Rectangle rc = SystemInformation.VirtualScreen;
                 form.Location = new System.Drawing.Point(rc.Bottom + 10, rc.Right + 10);
                 form.Show();
                 form.Focus();
                 form.BringToFront();
                 form.TopMost = true;

                 DialogResult retVal = showPermissionPromptAndGetUserInput(title, formattedMessage, buttonType, messageIcon, appendedMessage, form);

                 performRetry = true;
                 lock (this)
                 {
                     // A Cancel result stores 0 (postpone); any other result stores 1 (accept).
                     shouldContinue = DialogResult.Cancel.Equals(retVal) ? 0 : 1;
                 }
             }
             catch (Exception e)
             {
                 Logger.debug("Postpone permission message box", "Error showing the postpone message box : " + e.Message);
                 shouldRetry++;
             }
             finally
             {
                 if (form != null)
                 {
                     form.Hide();
                     form.Dispose();
                     form = null;
                 }
             }
         }
      }

      /// <summary>
      /// Shows the custom PromptForm modally on the calling thread and keeps it in the prompt
      /// field, which getPromptWithTimeout uses to close it on timeout.
      /// </summary>
      private DialogResult showPermissionPromptAndGetUserInput(String title, String formattedMessage, MessageBoxButtons buttonType, MessageBoxIcon messageIcon, String appendedMessage, Form topmostForm)
      {
          prompt = new PromptForm(formattedMessage + appendedMessage, title, getButtonType(buttonType), getIconType(messageIcon));
          prompt.ShowDialog();
          return prompt.getUserSelection();
      }

      /// <summary>
      /// OK-only becomes the OK prompt; OKCancel and anything else become the now/postpone pair.
      /// </summary>
      private PromptButtonsType getButtonType(MessageBoxButtons buttonType)
      {
          switch (buttonType)
          {
              case MessageBoxButtons.OKCancel: return PromptButtonsType.NOW_POSTPONE;
              case MessageBoxButtons.OK: return PromptButtonsType.OK;
              default: return PromptButtonsType.NOW_POSTPONE;
          }
      }

      /// <summary>
      /// Question maps to QUESTION; Asterisk and anything else map to INFORMATION.
      /// </summary>
      private PromptIconType getIconType(MessageBoxIcon messageIcon)
      {
          switch (messageIcon)
          {
              case MessageBoxIcon.Question: return PromptIconType.QUESTION;
              case MessageBoxIcon.Asterisk: return PromptIconType.INFORMATION;
              default: return PromptIconType.INFORMATION;
          }
      }

      /// <summary>
      /// For min 5, minString is "5" and the join lasts 300000 ms. For min -1, minString stays
      /// null, which selects the no-timeout texts, and Join(-1) waits without limit. shouldContinue
      /// is reset before the thread starts. If it is still -1 after the join, the prompt counts as
      /// timed out, is optionally closed, and resultOnTimeout is returned; otherwise any value
      /// above 0 gives true.
      /// </summary>
      private bool getPromptWithTimeout(int min, int postponesLeft, ParameterizedThreadStart promptThread, bool abortThreadIfTimeout, bool resultOnTimeout)
      {
         String minString = null;
         int milli = -1;
         if (min != -1)
         {
            minString = "" + min;
            milli = 60000 * min;
         }

         System.Windows.Forms.MethodInvoker invoker = null;
         try
         {
            shouldContinue = -1;
            mBoxThread = new Thread(promptThread);
            // See bug 664749, if you install SSA using a currently non-US locale, say Chinese, then create an update watcher extension for the same locale it fails
            // to find the resource bundle we have for Chinese. In such a case it falls back to the en-us resource bundle. So even if this code is run on such an extension
            // it fails to get the correct culture. Hence we are setting the culture of the newly created thread to system's ui culture
            mBoxThread.CurrentUICulture = ZENUpdateWatcher.cultureInfo;

            mBoxThread.Start(new NagDialogParameters(postponesLeft, minString));
            // Join returns when the prompt thread ends or the time runs out. The thread is not
            // stopped here, so after a timeout it may still be showing a dialog.
            mBoxThread.Join(milli);

            lock (this)
            {
               if (-1 == shouldContinue)
               {
                  // Bug 648211 -Timeout or not, we need to close this but we have to close the prompt carefully as it has been created on a separate thread
                  // so directly calling .close on the prompt might throw an exception like : Cross-thread operation not valid: Control 'PromptForm' accessed from a thread other than the thread it was created on
                  if (abortThreadIfTimeout)
                  {
                     // trying to close the custom form
                     Logger.debug("Trying to close the custom permission prompt");
                     // The prompt is closed through Invoke on its owning thread. The IsDisposed
                     // check inside the delegate covers a prompt that has already closed by the
                     // time the delegate runs.
                     if (prompt != null && prompt.InvokeRequired)
                     {
                        invoker = () =>
                        {
                           if (!prompt.IsDisposed)
                           {
                              prompt.Close();
                              Logger.debug("Successfully closed the custom permission prompt");
                           }
                        };
                        prompt.Invoke(invoker);
                     }

                     // trying to close any message boxes forcefully
                     MessageBoxCloser.CloseAll();
                  }

                  return resultOnTimeout;
               }
            }

            // The finally clears mBoxThread whether the method returns normally or by an
            // exception.
            return shouldContinue > 0 ? true : false;
         }
         finally
         {
            mBoxThread = null;
         }
      }

      private bool _shouldWaitForDesktopToUnlockInited = false;
      /// <summary>
      /// Reads WaitForDesktopToUnlock from HKLM once as a string and caches it. If the key is
      /// missing, the field keeps its default of true. If the key exists without the value,
      /// Boolean.FalseString is parsed, giving false. An exception, for example a non-string value
      /// failing the cast, leaves the cache unset, so the next get reads the registry again.
      /// </summary>
      private bool ShouldWaitForDesktopToUnlock
      {
         get
         {
            if (!_shouldWaitForDesktopToUnlockInited)
            {
               RegistryKey subKey = null;
               try
               {
                  subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REG_KEY_SYSTEM_UPDATE);
                  if (subKey != null)
                  {
                     string value = (string)subKey.GetValue(REG_KEY_WAIT_FOR_DESKTOP_UNLOCK, Boolean.FalseString);
                     _shouldWaitForDesktopToUnlock = Boolean.Parse(value);
                  }
                  _shouldWaitForDesktopToUnlockInited = true;
               }
               catch (Exception e)
               {
                  Logger.debug("Exception reading registry key " + REG_KEY_WAIT_FOR_DESKTOP_UNLOCK + " : " + e.Message);
               }
               finally
               {
                  if (subKey != null)
                  {
                     subKey.Close();
                     subKey = null;
                  }
               }
            }
            return _shouldWaitForDesktopToUnlock;
         }

      }

      /// <summary>
      /// Records REBOOT_CANCELLED and starts the nag thread so it sleeps before prompting again; if
      /// the nag thread is already running, the call does nothing.
      /// </summary>
      private void userCanceledReboot()
      {
         Logger.debug("User cancelled reboot");
         setStatus(UpdateStatus.REBOOT_CANCELLED.ToString(), StatusMessage.REBOOT_CANCELLED.ToString(), null);
         startRebootNagThread(false);
      }

      /// <summary>
      /// promptBeforeSleeping true makes the nag thread's first pass prompt at once; false makes it
      /// sleep nagSleepTime first.
      /// </summary>
      private void startRebootNagThread(bool promptBeforeSleeping)
      {
         lock (rebootNagThreadLock)
         {
            if (rebootNagThreadStarted)
            {
               Logger.debug("Reboot nag already in progress.");
               return;
            }
            else
            {
               rebootNagThreadStarted = true;

               Logger.debug("Initiating reboot nag thread");
               Thread rebootNagThread = new Thread(rebootNag);
               rebootNagThread.CurrentUICulture = ZENUpdateWatcher.cultureInfo;
               rebootNagThread.Start(promptBeforeSleeping);
            }
         }
      }

      /// <summary>
      /// Returns 0 when the key or value is missing or unreadable; read failures are logged rather
      /// than thrown.
      /// </summary>
      public static int GetUsedRebootPostponesForCurrUser()
      {
         int usedRebootPrompts = 0;

         RegistryKey subKey = null;
         string subKeyName = REG_KEY_SYSTEM_UPDATE_REBOOT;
         string valueName = REG_KEY_USED_REBOOT_PROMPTS;

         try
         {
            subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKeyName);
            if (subKey != null)
            {
               usedRebootPrompts = (int)subKey.GetValue(valueName, 0);
               subKey.Close();
               subKey = null;
            }
         }
         catch (Exception e)
         {
            Logger.debug("Exception reading registry key " + subKeyName + "\\" + valueName + " : " + e.Message);
         }
         finally
         {
            if (subKey != null)
            {
               subKey.Close();
            }
         }
         return usedRebootPrompts;
      }

      /// <summary>
      /// Win32 key creation, used for its options argument; a return of 0 means success.
      /// </summary>
      [DllImport("advapi32.dll", EntryPoint = "RegCreateKeyEx", SetLastError = true)]
      public static extern int RegCreateKeyEx(IntPtr hKey, string lpSubKey, int Reserved,
               string lpClass, Form1.RegOption dwOptions, Form1.RegSAM samDesired, 
               IntPtr lpSecurityAttributes, out IntPtr phkResult, out Form1.RegResult lpdwDisposition);

      [DllImport("user32", EntryPoint = "SetForegroundWindow")]
      public static extern int SetForegroundWindow(IntPtr hwnd);

      [DllImport("user32", EntryPoint = "SetFocus")]
      public static extern int SetFocus(IntPtr hwnd);

      /// <summary>
      /// Creates the reboot key through RegCreateKeyEx with RegOption.Volatile, then writes the
      /// value through the managed API. In Win32 a volatile key is held only in memory and is gone
      /// after the system restarts, so the reboot postpone count starts again from 0. The option is
      /// ignored when the key already exists. A nonzero return code is only logged.
      /// </summary>
      public static void SetUsedRebootPostponesForCurrUser(int value)
      {
         RegistryKey subKey = null;
         string subKeyName = REG_KEY_SYSTEM_UPDATE_REBOOT;
         string valueName = REG_KEY_USED_REBOOT_PROMPTS;
         try
         {
            IntPtr subKeyHandle = IntPtr.Zero;
            RegResult dwStatus = RegResult.CreatedNewKey;
            IntPtr result = IntPtr.Zero;
            int returnVal = RegCreateKeyEx(HKEY_CURRENT_USER, subKeyName, 0, null, RegOption.Volatile, RegSAM.AllAccess, subKeyHandle, out result, out dwStatus);
            if (returnVal == 0)
            {
                // SetValue with an int stores a DWORD, which matches the (int) cast in
                // GetUsedRebootPostponesForCurrUser.
                subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKeyName, true);

                if (subKey != null)
                {
                    subKey.SetValue(valueName, value);
                }
            }
            else
            {
                Logger.debug(String.Format("RegCreateKeyEx returned {0} for sub key = {1}, name = {2}, value = {3}", returnVal, subKeyName, valueName, value));
            }
         }
         catch (Exception e)
         {
            Logger.debug("Exception setting registry key " + subKeyName + "\\" + valueName + " to value " + value + " : " + e.Message);
         }
         finally
         {
            if (subKey != null)
            {
               subKey.Close();
            }
         }

      }

      /// <summary>
      /// Example with maxPrompts 3 and a stored count of 0: the prompts show 3, 2, 1 and then 0
      /// postpones left, and each cancel increments and saves the count before the next sleep. At 0
      /// left only OK is offered. Pressing it or letting it time out makes getCancelWithTimeout
      /// return false, so the loop breaks and initiateReboot(false) runs without grace. A count
      /// that passes maxPrompts without a break reboots with grace allowed.
      /// </summary>
      private void rebootNag(object promptBeforeSleeping)
      {
         bool startByPromptingTheUser = (bool)promptBeforeSleeping;
         int usedRebootPrompts = GetUsedRebootPostponesForCurrUser();
         bool userReceivedAllPromptsAndDidNotCancel = false;

         // maxPrompts, nagSleepTime, promptTimeout and suppressNagDialog are re-read from settings
         // on every pass.
         while (maxPrompts == -1 || usedRebootPrompts <= maxPrompts)
         {
            // When waiting is enabled, this blocks until the desktop is unlocked, so the following
            // sleep and prompt start only after the user is back.
            if (ShouldWaitForDesktopToUnlock)
            {
               windowsDesktop.WaitForUserToUnlock();
            }

            if (!startByPromptingTheUser)
            {
               Logger.debug("Waiting for " + nagSleepTime / 1000 + " seconds. ");
               Thread.Sleep(nagSleepTime);
            }
            else
            {
               startByPromptingTheUser = false;
            }
            //Displaying status
            string statusString = Res.getString(StatusMessage.AWAITING_REBOOT.ToString());
            showStatus(statusString, ToolTipIcon.Warning, showUpdateProgress, false);
            // With the nag dialog suppressed, the count is neither checked nor advanced, so the
            // loop keeps sleeping and posting the status.
            if (suppressNagDialog)
            {
               Logger.debug("Reboot nag dialog is suppressed");
            }
            else
            {
               // We will only reboot if all prompts are used, or the user waited through all prompts. Either way,
               // we want to reboot, so decrement the counter. If the user said no at the last prompt, it'll be done
               // afterwards.
               int promptsRemaining = maxPrompts == -1 ? -1 : maxPrompts - usedRebootPrompts;
               // getCancelWithTimeout returns false for OK or a timeout and true for Cancel or a
               // locked desktop. With suppressReboot set, the loop never breaks here and counts
               // the prompt instead.
               if (!getCancelWithTimeout(promptTimeout, promptsRemaining) && !suppressReboot)
               {
                  userReceivedAllPromptsAndDidNotCancel = true;
                  break;
               }
                  
               usedRebootPrompts++;
               SetUsedRebootPostponesForCurrUser(usedRebootPrompts);
            }
         }

         // Bug 650642 - If reboot is suppressed, do not initiate a reboot.
         if (!suppressReboot)
         {
            // With maxPrompts -1 the loop ends only by the break, so in that case the reboot runs
            // only after OK or a timeout.
            if (userReceivedAllPromptsAndDidNotCancel || usedRebootPrompts > maxPrompts)
            {
               initiateReboot(!userReceivedAllPromptsAndDidNotCancel);
            }
         }
         else
         {
            Logger.debug("Reboot is suppressed. Hence do not initiate a reboot.");
         }
      }

      /// <summary>
      /// Thread entry started from showStatus on the first AWAITING_REBOOT line.
      /// </summary>
      protected void rebootPromptThread()
      {
         rebootPrompt(allowGrace);
      }

      /// <summary>
      /// There are three paths. When the reboot is suppressed, it starts the nag thread prompting
      /// at once and returns false. When the reboot is not forced, it shows one prompt with no
      /// postpone count, and a cancel starts the nag cycle. When forced, it turns grace on and
      /// shows no prompt. The result is whether the reboot call succeeded.
      /// </summary>
      protected bool rebootPrompt(bool allowGrace)
      {
         Logger.debug("Starting reboot process", " allowGrace : " + allowGrace);
         // Bug 650642 - If reboot is suppressed, do not initiate a reboot.
         if (suppressReboot)
         {
            Logger.debug("Reboot is suppressed");

            // Bug 428057
            startRebootNagThread(true);
            return false;
         }

         if (!forceReboot)
         {
            Logger.debug("Reboot is not forced, asking user if we should reboot");
            bool cancel = getCancelWithTimeout(promptTimeout);

            if (cancel)
            {
               userCanceledReboot();
               return false;
            }
         }
         else
         {
            allowGrace = true;
            Logger.debug("Reboot is being forced", "[]");
         }

         return initiateReboot(allowGrace);
      }

      /// <summary>
      /// rebootInitiated is set before the call, so a reboot prompt still on screen can abort the
      /// shutdown if the user cancels. A RebootControllerException clears the flag, shows its
      /// message formatted with the error code, and returns false.
      /// </summary>
      protected bool initiateReboot(bool allowGrace)
      {
         Logger.info("Initiating reboot");
         RebootController rebootController = new RebootController();
         try
         {
            rebootInitiated = true;
            rebootController.reboot(allowGrace, Res.getString("SHUTDOWN_MSG"));
         }
         catch (RebootControllerException rce)
         {
            rebootInitiated = false;
            showStatus(Res.getFormattedString(rce.Message, rce.errorCode + ""), ToolTipIcon.Error, showUpdateProgress, false);
            return false;
         }

         return true;
      }

      private bool getCancelWithTimeout(int min)
      {
         return getCancelWithTimeout(min, -1);
      }

      /// <summary>
      /// Passes suppressReboot as close-on-timeout and false as the timeout result, so an
      /// unanswered prompt means do not cancel. When waiting is enabled, a locked desktop overrides
      /// the answer with true.
      /// </summary>
      private bool getCancelWithTimeout(int min, int postpones)
      {
         bool result =  getPromptWithTimeout(min, postpones, cancelThreadMethod, suppressReboot, false);
         if (ShouldWaitForDesktopToUnlock && windowsDesktop.IsLocked())
         {
            Logger.debug("Canceling reboot since desktop is locked.");
            result = true;
         }

         return result;
      }

      /// <summary>
      /// Same text rules as permissionThreadMethod, but with "\n" line breaks and no resume-later
      /// hint appended.
      /// </summary>
      private void GetRebootMessage(object parameters, out string title, out String formattedMessage, out String appendedMessage, out MessageBoxButtons buttonType, out MessageBoxIcon messageIcon)
      {
         String timeoutMinutes = ((NagDialogParameters)parameters).timeoutMinutes;
         int postponesLeft = ((NagDialogParameters)parameters).postponesLeft;
         Logger.debug("Reboot Prompt timeout", "minutes : " + timeoutMinutes + ", postponesLeft: " + postponesLeft);
         title = Res.getString("REBOOT_TITLE");
         formattedMessage = timeoutMinutes == null ? Res.getString("REBOOT_MSG_NO_TIMEOUT") : Res.getFormattedString("REBOOT_MSG", "\n", timeoutMinutes);
         buttonType = MessageBoxButtons.OKCancel;
         messageIcon = MessageBoxIcon.Question;
         appendedMessage = "";
         //Special cases
         if (postponesLeft >= 0)
         {
            //Disable Okay/Cancel and show just Ok button
            if (postponesLeft == 0)
            {
               messageIcon = MessageBoxIcon.Asterisk;
               if (timeoutMinutes != null)
               {
                  formattedMessage = Res.getFormattedString("REBOOT_MSG_NO_POSTPONES_REMAINING", "\n", timeoutMinutes);
               }
               else
               {
                  formattedMessage = Res.getString("REBOOT_MSG_NO_POSTPONES_REMAINING_NO_TIMEOUT");
               }
               buttonType = MessageBoxButtons.OK;
            }
            else if (postponesLeft == 1)
            {
               appendedMessage = "\n\n" + Res.getFormattedString("REBOOT_MSG_POSTPONES_ONE_REMAINING", postponesLeft + "");
            }
            else
            {
               appendedMessage = "\n\n" + Res.getFormattedString("REBOOT_MSG_POSTPONES_REMAINING", postponesLeft + "");
            }
         }
      }

      /// <summary>
      /// Starts from the awaiting-reboot notice with only an OK button. Without suppressReboot, the
      /// texts, buttons and icon come from GetRebootMessage. The same text is sent as a toast
      /// before the modal MessageBox appears.
      /// </summary>
      private void cancelThreadMethod(object parameters)
      {
         string title = Res.getString("REBOOT_TITLE");
         String formattedMessage = Res.getString("AWAITING_REBOOT");
         String appendedMessage = string.Empty;
         MessageBoxButtons buttonType = MessageBoxButtons.OK;
         MessageBoxIcon messageIcon = MessageBoxIcon.Asterisk;

         if (!suppressReboot)
         {
            GetRebootMessage(parameters, out title, out formattedMessage, out appendedMessage, out buttonType, out messageIcon);
         }

         AllowSetForegroundWindow(ASFW_ANY);
         Form form = null;
         try
         {
            /* Don't show a window */
            form = new Form();
            /* Set a title, so that we can find the appropriate window later */
            form.Text = title;
            form.Size = new System.Drawing.Size(1, 1);
            form.StartPosition = FormStartPosition.Manual;
            //  Place the window below and to the right of the screen.
            Rectangle rc = SystemInformation.VirtualScreen;
            form.Location = new System.Drawing.Point(rc.Bottom + 10, rc.Right + 10);
            form.Show();
            form.Focus();
            form.BringToFront();
            form.TopMost = true;

            ZenWin8UtilsUIWrapper.ShowToast(title, formattedMessage + appendedMessage, messageIcon.ToString(), true);
            // For the OK/Cancel dialog, Button2 is Cancel, so that is the default button.
            DialogResult retVal = MessageBox.Show(form, formattedMessage + appendedMessage, title, buttonType, messageIcon, MessageBoxDefaultButton.Button2, 0);
            lock (this)
            {
               // Here 1 means cancel, the opposite sense from permissionThreadMethod, which
               // matches getCancelWithTimeout returning true for a cancel.
               shouldContinue = DialogResult.Cancel.Equals(retVal) ? 1 : 0;

               // If the reboot suppress flag in the LaunchReboot message body is true, don't abort the shutdown intiated by CSM.
               // This is important because the shutdown for the reboot needs to proceed all the way so that CSM can disallow CAD and ensure that
               // the user doesn't log in before reboot happens.
               if (!suppressReboot)
               {
                  // A cancel that arrives after initiateReboot has already started the shutdown
                  // tries to abort it. On success it records the cancel and restarts the nag
                  // cycle.
                  if (rebootInitiated && shouldContinue > 0)
                  {
                     RebootController rbc = new RebootController();
                     // Attempt to cancel any in-progress shutdown.
                     if (rbc.abortShutdown())
                     {
                        rebootInitiated = false;
                        userCanceledReboot();
                     }
                  }
               }
            }
         }
         catch (Exception e)
         {
            // Any exception here, including a thread abort, is only logged; finally still disposes
            // the helper form.
            if (e is ThreadAbortException)
            {
               Logger.debug("Reboot Prompt timeout", "Aborting. No action taken by user on reboot prompt.");
            }
            else
            {
               Logger.debug("Reboot Prompt timeout", "Error showing the message box : " + e.Message);
            }
         }
         finally
         {
            if (form != null)
            {
               form.Hide();
               form.Dispose();
               form = null;
            }
         }
      }

      [DllImport("user32.dll")]
      private static extern bool AllowSetForegroundWindow(int dwProcessId);

      /// <summary>
      /// Raised on a FileSystemWatcher thread-pool thread for each size change; the lock in
      /// showStatus serialises overlapping events.
      /// </summary>
      private void watcher_ChangedHandler(object source, FileSystemEventArgs e)
      {
         showStatus(showUpdateProgress);
      }

      /// <summary>
      /// The icon is hidden before Environment.Exit, which ends the process without disposing the
      /// form's components, so the tray icon does not linger.
      /// </summary>
      private void exitToolStripMenuItem_Click(object sender, EventArgs e)
      {
         Logger.info("User has requested to close", "Event : Exit tool strip menu item clicked");
         updateWatcherIcon.Visible = false;
         this.Close();
         Environment.Exit(0);
      }

      private void updateWatcherIcon_doubleClicked(object sender, EventArgs e)
      {
         Logger.info("User has requested for update progress", "Event : Update Watcher Icon double clicked");
         showStatus(true);
      }

      private void showStatusToolStripMenuItem_Click(object sender, EventArgs e)
      {
         Logger.info("User has requested for update progress", "Event : Show status tool strip menu item clicked");
         showStatus(true);
      }

      /// <summary>
      /// Interrupt wakes askPermission from its sleep. If the thread is not blocked at that moment,
      /// the interrupt takes effect at its next blocking call.
      /// </summary>
      private void resumeUpdateToolStripMenuItem_Click(object sender, EventArgs e)
      {
         askPermissionThread.Interrupt();
      }

      /// <summary>
      /// Runs after initFileWatcher. If there is still no status file, it waits 5 s so the error
      /// balloon can be seen, then exits with code 1. Otherwise it reads the current status once,
      /// with no balloon and no no-status warning, which also starts any prompt thread the current
      /// state calls for.
      /// </summary>
      private void initFileWatcherComplete(object sender, RunWorkerCompletedEventArgs e)
      {
         if (string.IsNullOrEmpty(configFile) || !File.Exists(configFile))
         {
            Thread.Sleep(5000);
            updateWatcherIcon.Visible = false;
            this.Close();
            Environment.Exit(1);
         }
         else
         {
            showStatus(false, false);
         }
      }

      /// <summary>
      /// The 5000 ms pause equals the balloon timeout used for the FINISHED message. The icon is
      /// then hidden and the process exits with code 0.
      /// </summary>
      private void waitAndExitWorker_DoWork(object sender, DoWorkEventArgs e)
      {
         Thread.Sleep(5000);
         // The icon belongs to the UI thread; this runs on a worker.
         Invoke(new MethodInvoker(delegate { updateWatcherIcon.Visible = false; }));
         this.Close();
         Environment.Exit(0);
      }

      /// <summary>
      /// The components container owns the tray icon and the context menu, so disposing it releases
      /// both.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// The tray icon is trayIcon when initIcon loaded one, and the embedded resource otherwise.
      /// Resume Update starts hidden, and askPermission toggles it. backgroundWorker1 runs
      /// initFileWatcher and then initFileWatcherComplete. The form stays minimised and out of the
      /// taskbar, leaving the tray icon as its only visible part.
      /// </summary>
      private void InitializeComponent()
      {
         this.components = new System.ComponentModel.Container();
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
         this.updateWatcherIcon = new System.Windows.Forms.NotifyIcon(this.components);
         this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
         this.showStatusToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
         this.resumeUpdateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
         this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
         this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
         this.waitAndExitWorker = new System.ComponentModel.BackgroundWorker();
         this.contextMenuStrip1.SuspendLayout();
         this.SuspendLayout();
         // 
         // updateWatcherIcon
         // 
         this.updateWatcherIcon.ContextMenuStrip = this.contextMenuStrip1;
         this.updateWatcherIcon.Icon = trayIcon == null ? ((System.Drawing.Icon)(resources.GetObject("updateWatcherIcon.Icon"))) : trayIcon;
         this.updateWatcherIcon.Text = "ZENUpdate";
         this.updateWatcherIcon.Visible = true;
         this.updateWatcherIcon.DoubleClick += new System.EventHandler(this.updateWatcherIcon_doubleClicked);
         // 
         // contextMenuStrip1
         // 
         this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.resumeUpdateToolStripMenuItem,
            this.showStatusToolStripMenuItem,
            this.exitToolStripMenuItem});
         this.contextMenuStrip1.Name = "contextMenuStrip1";
         this.contextMenuStrip1.Size = new System.Drawing.Size(156, 48);
         // 
         // showStatusToolStripMenuItem
         // 
         this.showStatusToolStripMenuItem.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.showStatusToolStripMenuItem.Name = "showStatusToolStripMenuItem";
         this.showStatusToolStripMenuItem.Size = new System.Drawing.Size(155, 22);
         this.showStatusToolStripMenuItem.Text = "Show Status";
         this.showStatusToolStripMenuItem.Click += new System.EventHandler(this.showStatusToolStripMenuItem_Click);
         // 
         // resumeUpdateToolStripMenuItem
         // 
         this.resumeUpdateToolStripMenuItem.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.resumeUpdateToolStripMenuItem.Name = "resumeUpdateToolStripMenuItem";
         this.resumeUpdateToolStripMenuItem.Size = new System.Drawing.Size(155, 22);
         this.resumeUpdateToolStripMenuItem.Text = "Resume Update";
         this.resumeUpdateToolStripMenuItem.Click += new System.EventHandler(this.resumeUpdateToolStripMenuItem_Click);
         this.resumeUpdateToolStripMenuItem.Visible = false;
         // 
         // exitToolStripMenuItem
         // 
         this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
         this.exitToolStripMenuItem.Size = new System.Drawing.Size(155, 22);
         this.exitToolStripMenuItem.Text = "Exit";
         this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
         // 
         // backgroundWorker1
         // 
         this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.initFileWatcher);
         this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.initFileWatcherComplete);
         // 
         // waitAndExitWorker
         // 
         this.waitAndExitWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.waitAndExitWorker_DoWork);
         // 
         // Form1
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(292, 266);
         this.Name = "TalsaRio Update";
         this.ShowInTaskbar = false;
         this.Text = "TalsaRio Update";
         this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
         this.contextMenuStrip1.ResumeLayout(false);
         this.ResumeLayout(false);
      }

      /// <summary>
      /// Win32 registry access masks for RegCreateKeyEx; the calls here pass only AllAccess.
      /// </summary>
      [Flags]
      public enum RegSAM
      {
         QueryValue = 0x00000001,
         SetValue = 0x00000002,
         CreateSubKey = 0x00000004,
         EnumerateSubKeys = 0x00000008,
         Notify = 0x00000010,
         CreateLink = 0x00000020,
         WOW64_32Key = 0x00000200,
         WOW64_64Key = 0x00000100,
         WOW64_Res = 0x00000300,
         Read = 0x00020019,
         Write = 0x00020006,
         Execute = 0x00020019,
         AllAccess = 0x000f003f
      }

      /// <summary>
      /// Disposition reported by RegCreateKeyEx: whether it created a new key or opened an existing
      /// one.
      /// </summary>
      public enum RegResult
      {
         CreatedNewKey = 0x00000001,
         OpenedExistingKey = 0x00000002
      }

      /// <summary>
      /// Key creation options for RegCreateKeyEx; SetUsedRebootPostponesForCurrUser passes
      /// Volatile.
      /// </summary>
      [Flags]
      public enum RegOption
      {
         NonVolatile = 0x0000,
         Volatile = 0x0001,
         CreateLink = 0x0002,
         BackupRestore = 0x0004,
         OpenLink = 0x0008,
      }

   }
}
