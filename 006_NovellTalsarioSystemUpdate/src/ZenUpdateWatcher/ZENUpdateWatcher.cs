/*
 * Runs as a single-instance Windows Forms process that watches a system update log and drives the
 * reboot prompts for that update. Main refuses to start if another instance already holds the
 * named mutex. Otherwise it parses the command line into the static option fields and starts the
 * logger on the log path. It then either aborts a pending shutdown, or hands the options to a
 * Form1 and runs its message loop. The log path comes from -f or, failing that, from
 * system-update.log in the newest update directory under TALSARIO_HOME, and both are computed once
 * and cached in static fields.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Globalization;
using System.Reflection;
using Novell.Talsario.SystemUpdate.ZenUpdater;

namespace Novell.Talsario.SystemUpdate.ZenUpdateWatcher
{
    static class ZENUpdateWatcher
    {
        /// <summary>
        /// Set by Main once the form exists, and exposed through WatcherForm.
        /// </summary>
        public static Form1 _form = null;
        internal static CultureInfo cultureInfo = CultureInfo.CurrentUICulture;
        /// <summary>
        /// -1 means no usable -n value was given, and Main then leaves the form's own nagSleepTime
        /// unchanged.
        /// </summary>
        internal static int rebootNagTime = -1;
        /// <summary>
        /// Default used when -t is absent or not a number; Main passes it to the form in every
        /// case.
        /// </summary>
        internal static int promptTimeout = 5;
        internal static bool suppressReboot = false;
        internal static bool forceReboot = false;
        internal static bool cancelReboot = false;
        internal static bool allowGrace = false;
        private static string _updateDir = null;
        /// <summary>
        /// Kept in a static field so the named mutex stays open, and visible to later instances,
        /// for as long as this process runs.
        /// </summary>
        private static Mutex _mutex = null;
        public static string UpdateDir
        {
            get
            {
                // Computed on first read only, so later reads return the cached path even if a
                // newer update directory appears.
                if (_updateDir == null)
                {
                    DirectoryInfo latestDir = null;

                    // Get TALSARIO_HOME
                    string zenHome = System.Environment.GetEnvironmentVariable("TALSARIO_HOME");
                    if (string.IsNullOrEmpty(zenHome))
                    {
                        // Fallback used when TALSARIO_HOME is unset or empty.
                        zenHome = @"c:\program files\novell\talsario";
                    }
                    
                    // With the fallback home this is c:\program
                    // files\novell\talsario\logs\system-update.
                    string systemUpdateDir = Path.Combine(Path.Combine(zenHome, "logs"), "system-update");
                    if (Directory.Exists(systemUpdateDir))
                    {
                        // There are update directories present under system-update. 
                        // Find the one that is latest.
                        string[] update_dirs = Directory.GetDirectories(systemUpdateDir);                                
                        // Keeps the subdirectory with the latest creation time; because the test
                        // is strictly greater-than, a tie keeps the one listed first.
                        foreach (string update_dir in update_dirs) {
                            // GetDirectories returns rooted paths, so Path.Combine yields
                            // update_dir unchanged.
                            DirectoryInfo _updateDirInfo = new DirectoryInfo(Path.Combine(systemUpdateDir, update_dir));
                            DateTime creationTime = _updateDirInfo.CreationTime;
                            if ( (latestDir == null) || (creationTime.CompareTo(latestDir.CreationTime) > 0) )
                            {
                                latestDir = _updateDirInfo;
                            }
                        }
                        if (latestDir != null)
                        {
                            _updateDir = latestDir.FullName;
                        }
                        else
                        {
                            // With no subdirectories the system-update directory itself is used,
                            // so the log is looked for directly inside it.
                            _updateDir = systemUpdateDir;
                        }
                    }
                    else {
                        // A lone backslash is the root of the current drive, which makes the
                        // watched file \system-update.log.
                        _updateDir = @"\";
                    }
                }
                return _updateDir;
            }
        }

        private static string _fileToWatch = null;

        private static string fileToWatch
        {
            get {
                if (_fileToWatch == null)
                {
                    // Built lazily from UpdateDir, unless -f has already set the path through the
                    // setter.
                    _fileToWatch = Path.Combine(UpdateDir, "system-update.log");
                }
                // Prints on every read, so each use in Main writes the path to the console again.
                System.Console.WriteLine("fileToWatch: " + _fileToWatch);
                return _fileToWatch;
            } 
            set {_fileToWatch = value;}
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {            
            try
            {
                // Check if an instance of ZENUpdateWatcher is already running
                if (IsInstanceRunning())
                {
                    Console.WriteLine("Already one instance of ZENUpdateWatcher is running. Exiting this instance.");
                    Application.Exit();
                    return;
                }

                // Read the command line args
                parseArgs(args);

                // Initialze the logger
                Logger.initialize(fileToWatch);

                StringBuilder argsInLog = new StringBuilder();

                argsInLog.AppendLine("LogFile : " + fileToWatch);
                
                // This path runs after the logger is initialized but before any form is created,
                // so it only aborts the pending shutdown and returns.
                if (cancelReboot)
                {
                    RebootController rbc = new RebootController();
                    rbc.abortShutdown();
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The form watches the same path the logger was initialized with.
                Form1 fm = new Form1(fileToWatch);
                WatcherForm = fm;
                fm.TopMost = true;
                fm.suppressReboot = suppressReboot;
                fm.allowGrace = allowGrace;
                fm.forceReboot = forceReboot;
                // For example, "-n 30" sets nagSleepTime to 30, while a missing or unparsable -n
                // leaves the form's default in place.
                if (rebootNagTime != -1)
                {
                    fm.nagSleepTime = rebootNagTime;
                }
                fm.promptTimeout = promptTimeout;
                // Logged after all options are copied, so the entry shows the values the form will
                // actually run with.
                LogSURebootSettings(fm);
                // Blocks on the message loop until the form closes.
                Application.Run(fm);                
            }
            catch (Exception ex1)
            {
                // Only the exception's message text is logged, and Main then returns, which ends
                // the process.
                Logger.error("Exception in ZENUpdateWatcher process : ", ex1.Message);
            }
        }

        /// <summary>
        /// Writes a single info entry with one setting per line; the leading blank line puts the
        /// list on its own lines. Main does not set maxPrompts or any of the permission values, so
        /// those show Form1's own values.
        /// </summary>
        private static void LogSURebootSettings(Form1 form)
        {
            StringBuilder rebootSettingsBuilder = new StringBuilder();
            rebootSettingsBuilder.AppendLine();
            rebootSettingsBuilder.AppendLine("suppressReboot = " + form.suppressReboot);
            rebootSettingsBuilder.AppendLine("allowGrace = " + form.allowGrace);
            rebootSettingsBuilder.AppendLine("suppressNagDialog = " + form.suppressNagDialog);
            rebootSettingsBuilder.AppendLine("nagSleepTime = " + form.nagSleepTime);
            rebootSettingsBuilder.AppendLine("forceReboot = " + form.forceReboot);
            rebootSettingsBuilder.AppendLine("promptTimeout = " + form.promptTimeout);
            rebootSettingsBuilder.AppendLine("maxPrompts = " + form.maxPrompts);
            rebootSettingsBuilder.AppendLine("maxPermissionPrompts = " + form.maxPermissionPrompts);
            rebootSettingsBuilder.AppendLine("permissionPromptTimeout = " + form.permissionPromptTimeout);
            rebootSettingsBuilder.AppendLine("permissionSleepTime = " + form.permissionSleepTime);
            rebootSettingsBuilder.AppendLine("permissionGranted = " + form.permissionGranted);
            Logger.info("System Update reboot settings : {0}", rebootSettingsBuilder.ToString());
        }

        /// <summary>
        /// Returns true when a mutex with this name already exists. The Local\ prefix scopes the
        /// name to the current session, and the name also includes the type's GUID and the entry
        /// assembly's full name, so an assembly with a different name or version gets a different
        /// mutex.
        /// </summary>
        private static bool IsInstanceRunning()
        {
            bool isNew;
            // Generate MUTEX ID
            string mutexID = String.Format("Local\\{0}{1}", 
                        typeof(ZENUpdateWatcher).GUID.ToString("D", CultureInfo.InvariantCulture),
                        Assembly.GetEntryAssembly().GetName().FullName);

            // Create Mutex object
            _mutex = new Mutex(true, mutexID, out isNew);

            // Check whether already the mutex with same name is active or not.
            if(isNew) _mutex.ReleaseMutex();

            // isNew is false only when another process created the mutex first.
            return !isNew;            
        }


        /// <summary>
        /// This function is used for parsing the command line arguments.
        /// </summary>
        internal static bool parseArgs(String[] args)
        {
            bool isExit = false;

            if ((args == null) || (args.Length == 0 ))
                return isExit;

            for (int i = 0; i < args.Length; i++)
            {
                char[] argValue = args[i].ToCharArray();
                if (argValue.Length == 0)
                    continue;

                // Only the first character decides whether an argument is a switch; any argument
                // not starting with - or / is skipped.
                char switch_On = argValue[0];

                switch (switch_On)
                {
                    case '-':
                    case '/':
                        // Only the second character selects the option and the rest is ignored. So
                        // "-suppress" acts as -s, and "/force" acts as -f, taking the next
                        // argument as the log path.
                        switch (argValue[1])
                        {
                            case 'f':
                                // ++i consumes the next argument as the value, so the loop does
                                // not examine it as a switch.
                                fileToWatch = args[++i];
                                break;
                            case '@':
                                // Sets both the stored cultureInfo and the UI culture of the
                                // current thread.
                                cultureInfo = new CultureInfo(args[++i]);
                                Thread.CurrentThread.CurrentUICulture = cultureInfo;
                                break;
                            case 'n':
                                try
                                {
                                    // i is advanced before parsing, so "-n abc" still consumes
                                    // "abc"; the caught exception then leaves rebootNagTime at -1.
                                    rebootNagTime = int.Parse(args[++i]);
                                }
                                catch (Exception) { }
                                break;
                            case 's':
                                suppressReboot = true;
                                break;
                            case 'c':
                                // Makes Main abort a pending shutdown and exit without showing a
                                // form.
                                cancelReboot = true;
                                break;
                            case 'g':
                                allowGrace = true;
                                break;
                            case 'r':
                                forceReboot = true;
                                break;
                            case 't':
                                try
                                {
                                    // As with -n, a non-numeric value is consumed and ignored, so
                                    // promptTimeout keeps 5.
                                    promptTimeout = int.Parse(args[++i]);
                                }
                                catch (Exception) { }
                                break;
                            default:
                                break;
                        }
                        break;
                    default:
                        break;
                }
            }
            return isExit;
        }

        public static Form1 WatcherForm
        {
            get { return _form; }
            set { _form = value; }
        }
    }
}
