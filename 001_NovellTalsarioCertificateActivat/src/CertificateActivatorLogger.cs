/*
 * Appends formatted lines to a single log file, filtering by a numeric threshold that init sets
 * together with the target directory and file name. Until init runs, output goes to the init log
 * file in BuildConfig.LOG_DIR at the ERROR_LEVEL threshold, so only Error calls are written. Each
 * public method compares the threshold with its own level and hands a severity label to Log, which
 * serializes appends through one lock.
 */
using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Novell.Talsario.CertificateActivator
{
    public class CertificateActivatorLogger
    {
        /// <summary>
        /// Log Level constants
        /// </summary>
        public const int DEBUG_LEVEL = 0;
        /// <summary>
        /// A call is written when the threshold is less than or equal to its level. With the
        /// threshold at INFO_LEVEL (2), Debug (0) and DebugAlways (1) are dropped, while Info, Warn
        /// and Error are written.
        /// </summary>
        public const int DEBUG_ALWAYS_LEVEL = 1;
        public const int INFO_LEVEL = 2;
        public const int WARN_LEVEL = 3;
        public const int ERROR_LEVEL = 4;

        /// <summary>
        /// Log file name
        /// </summary>
        public static string LOG_FILE = "certificate-activator.log";

        /// <summary>
        /// initially logging start on the file when init log is not yet read from the conf.
        /// </summary>
        public static string INIT_LOG_FILE = "certificate-activator-init.log";

        /// <summary>
        /// state variable
        /// </summary>
        private static readonly object Locker = new object();

        /// <summary>
        /// certificate activator log file path they have set
        /// </summary>
        public static string logfileName = Path.Combine(BuildConfig.LOG_DIR, INIT_LOG_FILE);

        private static string logfilePath = null;

        private static int logLevelSet = ERROR_LEVEL;

        private static int managedThreadId = Thread.CurrentThread.ManagedThreadId;

        private static int processId = Process.GetCurrentProcess().Id;

        /// <summary>
        /// The level comes from the system-update settings (CertificateActivatorLogLevel); without
        /// one the current level stays.
        /// </summary>
        public static void init(string filename, string logpath)
        {
            init(filename, logpath, SharedUtilities.getSetting("CertificateActivatorLogLevel", logLevelSet));
        }

        /// <summary>
        /// Creates the directory if it is missing and points every later Log call at the new file.
        /// The file itself is created by the first append.
        /// </summary>
        public static void init(string filename, string logpath, int logLevel)
        {
            logLevelSet = logLevel;//log level is set , previous default is set
            logfilePath = logpath;//location set for logging certificate activator features.
            if (!Directory.Exists(logfilePath))
            {
                Directory.CreateDirectory(logfilePath);
            }
            logfileName = Path.Combine(logfilePath, filename);
            File.Exists(logfileName);
        }

        public static void Debug(string module, string message)
        {
            if (logLevelSet <= DEBUG_LEVEL)
            {
                Log("DEBUG", message, module);
            }
        }

        /// <summary>
        /// Logs under the DEBUG label but at level 1, so it still writes when the threshold is
        /// DEBUG_ALWAYS_LEVEL and ordinary Debug calls are filtered out.
        /// </summary>
        public static void DebugAlways(string module, string message)
        {
            if (logLevelSet <= DEBUG_ALWAYS_LEVEL)
            {
                Log("DEBUG", message, module);
            }
        }

        public static void Info(string module, string message)
        {
            if (logLevelSet <= INFO_LEVEL)
            {
                Log("INFO", message, module);
            }
        }

        /// <summary>
        /// The console copy is printed whatever the threshold.
        /// </summary>
        public static void Info(string module, string message, bool writeToConsole)
        {
            if (logLevelSet <= INFO_LEVEL)
            {
                Log("INFO", message, module);
            }
            if (writeToConsole)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Warn and Error write the labels MAJOR and CRITICAL rather than their method names.
        /// </summary>
        public static void Warn(string module, string message)
        {
            if (logLevelSet <= WARN_LEVEL)
            {
                Log("MAJOR", message, module);
            }
        }

        public static void Error(string module, string message)
        {
            if (logLevelSet <= ERROR_LEVEL)
            {
                Log("CRITICAL", message, module);
            }
        }

        internal static void Error(string module, string message, bool writeToConsole)
        {
            if (logLevelSet <= ERROR_LEVEL)
            {
                Log("CRITICAL", message, module);
            }
            if (writeToConsole)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Bypasses the threshold: the message is written as INFO and the stack trace as DEBUG even
        /// when the level is ERROR_LEVEL.
        /// </summary>
        public static void LogException(Exception exp, String module)
        {
            Log("INFO", exp.Message, module);
            Log("DEBUG", exp.StackTrace, module);
        }

        protected static void Log(string severity, string message, string module)
        {
            // The lock orders appends only among threads of this process. Each line also records
            // the process id and the current thread id, which tells apart entries from concurrent
            // runs writing the same file.
            lock (Locker)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("[");
                sb.Append(severity).Append("] ");
                sb.Append("[").Append(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff ")).Append("] ");
                sb.Append("[").Append(processId).Append("] ");
                sb.Append("[").Append("Certificate Activator").Append("] ");
                sb.Append("[").Append(Thread.CurrentThread.ManagedThreadId).Append("] ");
                sb.Append("[").Append(module).Append("] ");
                sb.Append("[").Append("] ");
                sb.Append("[").Append(message).Append("] ");
                sb.Append("[").Append("] ");
                sb.Append("[").Append("] ");
                sb.Append("[").Append("] ");
                sb.Append("[").Append("TalsaRio").Append("] ");
                sb.Append(Environment.NewLine);
                // AppendAllText creates the file when it is absent, and it opens and closes the
                // file for every line.
                File.AppendAllText(logfileName, sb.ToString());
            }
        }
    }
}
