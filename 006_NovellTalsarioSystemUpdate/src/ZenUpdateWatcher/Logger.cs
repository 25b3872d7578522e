/*
 * Writes bracketed log lines for the update watcher to a file beside the watched file, or to the
 * console until that file is set up. initialize must run first: it chooses the path, creates the
 * file and sets the static flag that every write to the default log checks. Level helpers format a
 * line through GetLogMessage and pass it to logMessage. Overloads that take a path write to that
 * file instead and fall back to the default log when the file is absent.
 */
using System;
using System.IO;

namespace Novell.Talsario.SystemUpdate.ZenUpdateWatcher
{
    class Logger
    {
        /// <summary>
        /// Set on the first initialize call whatever its outcome, so later calls do nothing even if
        /// no log file was found.
        /// </summary>
        private static Logger logger = null;
        public static string DEBUG = "DEBUG";
        public static string INFO = "INFO";
        public static string WARN = "WARN";
        public static string ERROR = "ERROR";

        public static string COMPONENT_ZENWATCHER = "UpdateWatcher";
        public static string COMPONENT_SYSTEM_UPDATE = "SystemUpdate";

        private static bool LOGGER_INITIALIZED = false;
        private static string logFileName = "system-update-watcher.log";
        private static string logFile = null;

        private Logger()
        {

        }

        private static bool isPathValid(string path)
        {
            return path != null && path.Length > 0;
        }

        private static bool isFileExist(string path)
        {
            return isPathValid(path) && new FileInfo(path).Exists;
        }

        public static void initialize(string fileToWatch)
        {
            try
            {
                if (logger == null)
                {
                    logger = new Logger();
                    if (isFileExist(fileToWatch))
                    {
                        logFile = Path.Combine(Path.GetDirectoryName(fileToWatch), logFileName);
                    }
                    if (isPathValid(logFile))
                    {
                        FileInfo log = new FileInfo(logFile);
                        // Creating the empty file up front lets the existence checks in logMessage
                        // pass for the default log.
                        if (!log.Exists)
                            log.Create().Close();
                        LOGGER_INITIALIZED = true;
                    }
                    else
                    {
                        System.Console.Write("Unable to intialize update watcher logger. Reason: Invalid system update log file location.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write("Exception in ZENUpdateWatcher Logger initialization : {0}", ex.Message);
            }
        }

        public static void debug(string messageKey, string msgParams = null)
        {
            logMessage(DEBUG, messageKey, msgParams);
        }

        /// <summary>
        /// In these overloads, logger is a log file path, not a Logger instance.
        /// </summary>
        public static void debug(string messageKey, string msgParams, string component, string logger)
        {
            logMessage(DEBUG, messageKey, msgParams, component, logger);
        }

        public static void info(string messageKey, string msgParams = null)
        {
            logMessage(INFO, messageKey, msgParams);
        }

        public static void info(string messageKey, string msgParams, string component, string logger)
        {
            logMessage(INFO, messageKey, msgParams, component, logger);
        }

        public static void warn(string messageKey, string msgParams)
        {
            logMessage(WARN, messageKey, msgParams);
        }

        public static void warn(string messageKey, string msgParams, string component, string logger)
        {
            logMessage(WARN, messageKey, msgParams, component, logger);
        }

        public static void error(string messageKey, string msgParams)
        {
            logMessage(ERROR, messageKey, msgParams);
        }

        public static void error(string messageKey, string msgParams, string component, string logger)
        {
            logMessage(ERROR, messageKey, msgParams, component, logger);
        }

        /// <summary>
        /// Maps a free-form status to a level. Null or blank gives INFO, and exactly DEBUG or WARN
        /// keep that level. Any status containing ERROR, such as EXCEPTION_ERROR, gives ERROR.
        /// Everything else, including lowercase warn, gives INFO.
        /// </summary>
        private static string GetLogLevelForStatus(string status)
        {
            if (status == null || status.Trim().Length == 0)
                return INFO;
            if (DEBUG.Equals(status))
                return DEBUG;
            else if (WARN.Equals(status))
                return WARN;
            else if (status.IndexOf(ERROR) > -1)  // Ex: EXCEPTION_ERROR
                return ERROR;
            else
                return INFO;
        }

        public static string GetLogMessage(string status, string messageKey, string msgParams)
        {
            return GetLogMessage(status, messageKey, msgParams, COMPONENT_ZENWATCHER);
        }

        /**
   * To print log message in the standard log msg format.
   */
        public static string GetLogMessage(string status, string messageKey, string msgParams, string component)
        {
            // Builds 13 bracketed fields, each followed by a space: level, local timestamp,
            // process id, process name, an empty field, user, component, key, raw status,
            // parameters, two empty fields and a fixed tag. The status appears twice, once mapped
            // and once as given, for example [ERROR] ... [EXCEPTION_ERROR].
            var sb = new System.Text.StringBuilder();
            DateTime now = DateTime.Now;

            sb.Append("[" + GetLogLevelForStatus(status) + "] ");
            sb.Append("[" + now.ToString("MM/dd/yyyy HH:mm:ss.fff") + "] ");
            sb.Append("[" + System.Diagnostics.Process.GetCurrentProcess().Id + "] ");
            sb.Append("[" + System.Diagnostics.Process.GetCurrentProcess().ProcessName + "] ");
            sb.Append("[" + "" + "] ");
            sb.Append("[" + Environment.UserName + "] ");
            sb.Append("[" + component + "] ");
            sb.Append("[" + messageKey + "] ");
            sb.Append("[" + status + "] ");
            sb.Append("[" + (msgParams != null ? msgParams : "") + "] ");
            sb.Append("[" + "" + "] ");
            sb.Append("[" + "" + "] ");
            sb.Append("[" + "TalsaRio" + "] ");

            return sb.ToString();
        }

        public static void logMessage(string status, string messageKey, string msgParams)
        {
            logMessage(GetLogMessage(status, messageKey, msgParams));
        }

        public static void logMessage(string status, string messageKey, string msgParams, string component, string logger)
        {
            logMessage(GetLogMessage(status, messageKey, msgParams, component), logger);
        }

        /// <summary>
        /// Uses the default log chosen by initialize. Before initialize, or after a failed setup,
        /// the message goes to the console after a notice.
        /// </summary>
        public static void logMessage(string msg)
        {
            if (LOGGER_INITIALIZED)
            {
                logMessage(msg, logFile);
            }
            else
            {
                System.Console.WriteLine("Update Watcher Logger not initialized");
                System.Console.WriteLine(msg);
            }
        }

        /// <summary>
        /// Appends to the named file. A missing file reroutes the message to the default log, a
        /// missing default log is created again, and a write failure is rethrown after being printed.
        /// </summary>
        public static void logMessage(string msg, string logger)
        {
            if (msg == null)
            {
                // A null message is replaced by a fixed notice and written to the same target.
                logMessage("Logger has be invoked to log a null message", logger);
                return;
            }

            // Redirection goes through logMessage(string), so when there is no initialized default
            // log the message ends up on the console.
            if (!isFileExist(logger) && !(LOGGER_INITIALIZED && logger == logFile))
            {
                logMessage("Invalid log file path provided to log the message. Hence it is redirected to default log file. " + msg);
                return;
            }

            try
            {
                // FileShare.ReadWrite lets other processes keep the file open for reading or
                // writing while this line is appended.
                var fs = new System.IO.FileStream(logger, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                var writer = new System.IO.StreamWriter(fs);
                writer.WriteLine(msg);
                writer.Close();
                fs.Close();
           }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                System.Console.WriteLine(e.StackTrace);
                throw e;
            }
        }

    }
}
