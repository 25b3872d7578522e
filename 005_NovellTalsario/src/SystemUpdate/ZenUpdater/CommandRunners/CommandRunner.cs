using System;
using System.Diagnostics;
using System.Text;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Collections;
using Novell.Talsario.SystemUpdate.ZenUpdater;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
using System.IO;
using System.Management;
using System.Threading;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
    /// <summary>
    /// This abstract class is what all Command Runners extend to execute XML based commands
    /// it should also contain resolving variables and other action across all command runners
    /// </summary>
    public abstract class CommandRunner
    {
        /// <summary>
        /// The start delimiter is two characters and the end delimiter one. The substring
        /// arithmetic in resolveString relies on exactly these lengths.
        /// </summary>
        public const string VAR_START_DELIM = "${";
        public const string VAR_END_DELIM = "}";

        #region System Event Delegates
        public delegate void debugMessageDelegate(string message);
        /// <summary>
        /// Status argument is no longer used as of 7.5.1
        /// </summary>
        /// <param name="status"></param>
        /// <param name="message"></param>
        /// <param name="messageParams"></param>
        public delegate void setStatusDelegate(UpdateStatus status, StatusMessage message, string[] messageParams);
        /// <summary>
        /// status argument is no longer used as of 7.5.1
        /// </summary>
        /// <param name="status"></param>
        /// <param name="message"></param>
        /// <param name="messageParams"></param>
        /// <param name="sendToServer">True to send to NZU server instead of just the local cache</param>
        public delegate void setStatusLocalDelegate(UpdateStatus status, StatusMessage message, string[] messageParams, bool sendToServer);
        #endregion

        #region delegates and private members
        private Thread outThread;
        private Thread errThread;
        private StreamReader outStream;
        private StreamReader errStream;
        private static string _guid;
        private static debugMessageDelegate _debugMessage;
        private static setStatusDelegate _setStatus;
        private static setStatusLocalDelegate _setStatusLocal;
        private static Hashtable _knownVariables;
        private string _logDir;

        #region static delegates
        #region debugMessage

        /// <summary>
        /// The three delegate properties fall back to no-op handlers, so they can always be invoked
        /// without a null check. Assigning null restores the no-op on the next read.
        /// </summary>
        public static debugMessageDelegate debugMessage
        {
            get
            {
                if (_debugMessage == null)
                {
                    _debugMessage = new debugMessageDelegate(debugMessageImpl);
                }
                return _debugMessage;
            }
            set { _debugMessage = value; }
        }

        #endregion

        #region setStatus

        public static setStatusDelegate setStatus
        {
            get
            {
                if (_setStatus == null)
                {
                    _setStatus = new setStatusDelegate(setStatusImpl);
                }
                return _setStatus;
            }
            set { _setStatus = value; }
        }

        #endregion

        #region setStatusLocal

        public static setStatusLocalDelegate setStatusLocal
        {
            get
            {
                if (_setStatusLocal == null)
                {
                    _setStatusLocal = new setStatusLocalDelegate(setStatusImpl);
                }
                return _setStatusLocal;
            }
            set { _setStatusLocal = value; }
        }

        #endregion
        #endregion
        #endregion

        #region supported Options
        /// <summary>
        /// When teh reboot flag is set, this command will not run, this will 
        /// restart the command as if it didn't run to a prior case
        /// </summary>
        public const string OPTION_START_IF_NO_REBOOT = "START_IF_NO_REBOOT";
        /// <summary>
        /// value is 'true' or 'false'. If to run or not run depending on whether or not the Installer instance has been launched. 
        /// If this parameter is not provided, then the command should be skipped. If the same bundle is located on different 
        /// content locations, then the first command with the correct value is going to run, the second one is going to be skipped.
        /// </summary>
        public const string OPTION_SKIP_IF_INSTALLER_LAUNCH = "SKIP_IF_INSTALLER_LAUNCH";
        /// <summary>
        /// value is 'true' or 'false'. If to run or not run after ZENUpdater has determined if a reboot is needed that will not be 
        /// performed by ZENUpdater (if it were rebooting after ZENUpdater finished, then the device would be an appliance). If this 
        /// parameter is not provided, then the command should be skipped.
        /// </summary>
        public const string OPTION_SKIP_IF_APPLIANCE = "SKIP_IF_APPLIANCE";
        #endregion

        #region static Members
        public static string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        public static string HttpProxy
        {
            get { return CommandRunner._proxy; }
            set { CommandRunner._proxy = value; }
        }
        private static string _proxy = null;
        /// <summary>
        /// Setting null yields a fresh empty table on the next read. Static, so the table is shared
        /// by every runner.
        /// </summary>
        public static Hashtable knownVariables
        {
            get
            {
                if (_knownVariables == null)
                {
                    _knownVariables = new Hashtable();
                }
                return _knownVariables;
            }
            set { _knownVariables = value; }
        }

        #endregion

        public string logDir
        {
            get { return _logDir; }
            set { _logDir = value; }
        }

        private static Hashtable _knownContent;
        /// <summary>
        /// Static and keyed by content uid with the Hashtable's default key comparison. The first
        /// entry for a uid stays for the life of the process, across commands.
        /// </summary>
        public static Hashtable knownContent
        {
            get
            {
                if (_knownContent == null)
                {
                    _knownContent = new Hashtable();
                }
                return _knownContent;
            }
            set { _knownContent = value; }
        }

        /// <summary>
        /// factory method to create appropriate runner. 
        /// package files should not be copied for file_move (this is handle by BitsClient) or file_delete.  However, for MSI commands
        /// we can't just dump everything in the installer cache, there are a few situations where the files are stored outside 
        /// the device source path.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="logDir"></param>
        /// <returns></returns>
        public static CommandRunner factoryRunner(UpdateCommand command, string logDir)
        {
            CommandType type = CommandType.UNKNOWN;
            CommandRunner runner = null;
            try
            {
                // Enum.Parse is case-sensitive and also accepts numeric strings. Anything that
                // fails to parse stays UNKNOWN.
                type = (CommandType)Enum.Parse(typeof(CommandType), command.type);
            }
            catch (Exception ex)
            {
                debugMessage("Unknown command type: " + command.type);
            }
            // Types with no case here, UNKNOWN included, return null, so callers must check the
            // result.
            switch (type)
            {
                case CommandType.MSI:
                    // Only the first content item decides. A name ending in .exe, in any case,
                    // selects SetupExeRunner; everything else, including no content, goes to
                    // MsiCommandRunner.
                    if (command.content != null && command.content.Length > 0 && command.content[0].name.ToLower().EndsWith(".exe"))
                    {
                        runner = new SetupExeRunner(command, logDir);
                    }
                    else
                    {
                        runner = new MsiCommandRunner(command, logDir);
                    }
                    break;
                case CommandType.FILE_MOVE:
                case CommandType.FILE_DELETE:
                    runner = new FileCommandRunner(command, logDir);
                    break;
                case CommandType.SERVICE_START:
                case CommandType.SERVICE_STOP:
                    runner = new ServiceControlCommandRunner(command, logDir);
                    break;
                case CommandType.PROCESS_START:
                case CommandType.PROCESS_STOP:
                    runner = new ProcessControlCommandRunner(command, logDir);
                    break;
                case CommandType.REBOOT:
                    runner = new RebootCommandRunner(command, logDir);
                    break;
                case CommandType.REGISTRY:
                    runner = new RegistryCommandRunner(command, logDir);
                    break;
                case CommandType.IMPORTCA:
                    runner = new ImportCACommandRunner(command, logDir);
                    break;
                case CommandType.CREATECSR:
                    runner = new CreateCSRCommandRunner(command, logDir);
                    break;
                case CommandType.CREATESCHEDULE:
                    runner = new CreateScheduleCommandRunner(command, logDir);
                    break;
                case CommandType.UNKNOWN:
                    break;
            }
            return runner;
        }

        /// <summary>
        /// the processes executed by the commands will sometimes return a status code
        /// returning that statuscode with the command
        /// </summary>
        /// <returns></returns>
        public abstract bool runCommand();

        protected UpdateCommand command;

        public CommandRunner(UpdateCommand command, string logDir)
        {
            this.command = command;
            this.logDir = logDir;
        }
        //STANDARD OUTPUT
        private string outputText = "";
        //ERROR OUTPUT
        private string errorText = "";

        public int launchProcess(string process, string arguments, StringDictionary env, int timeout)
        {
            return launchProcess(process, arguments, env, timeout, null);
        }
        /// <summary>
        /// Returns the exit code. Returns 0 without waiting when timeout is 0, and -1 both when the
        /// launch fails and when the timeout expires.
        /// </summary>
        public int launchProcess(string process, string arguments, StringDictionary env, int timeout, string logfile)
        {
            ProcessStartInfo appInfo = new ProcessStartInfo();
            appInfo.Arguments = arguments;
            appInfo.FileName = process;
            appInfo.UseShellExecute = false;
            if (env != null)
            {
                // A non-null env replaces the inherited environment entirely, so the child sees
                // only these keys.
                appInfo.EnvironmentVariables.Clear();
                foreach (string sKey in env.Keys)
                {
                    appInfo.EnvironmentVariables.Add(sKey, env[sKey]);
                }
            }

            // -1 means wait with no practical limit: Int32.MaxValue ms is about 24.8 days.
            int localTimeout = (timeout == -1) ? Int32.MaxValue : timeout;

            // setup log file for standard input/output if needed
            if ((logfile != null) && (localTimeout != 0))
            {
                // Output is captured only when something will wait for it. A launch with timeout 0
                // leaves the streams unredirected even with a log file.
                appInfo.RedirectStandardOutput = true;
                appInfo.RedirectStandardError = true;
                // Standard input is redirected too, but nothing is ever written to it.
                appInfo.RedirectStandardInput = true;
            }

            #region try to launch the application
            try
            {
                Process app = Process.Start(appInfo);
                if (localTimeout != 0)
                {
                    // start redirecting standard input/ouput, if needed
                    if (logfile != null)
                    {
                        // Each stream is drained on its own thread, so the child cannot stall on a
                        // full stdout or stderr pipe while the other is being read.
                        outStream = app.StandardOutput;
                        errStream = app.StandardError;
                        outThread = new Thread(new ThreadStart(ReadOutput));
                        errThread = new Thread(new ThreadStart(ReadError));
                        outThread.Start();
                        errThread.Start();
                    }

                    app.WaitForExit(localTimeout);

                    // write out standard input/output to log file, if needed
                    if (logfile != null)
                    {
                        try
                        {
                            // make sure reads are completed
                            if (app.HasExited)
                            {
                                // Joined only after exit. On a timeout the readers may still be
                                // running, so the log can hold partial or empty output.
                                outThread.Join();
                                errThread.Join();
                            }

                            // The log is written before the timeout check, so a timed-out run is
                            // still logged.
                            File.AppendAllText(logfile, String.Format("Running '{0}' with arguments '{1}'\nStandard Output:\n", process, arguments), Encoding.UTF8);
                            File.AppendAllText(logfile, outputText, Encoding.UTF8);
                            File.AppendAllText(logfile, "\n\nStandard Error:\n", Encoding.UTF8);
                            File.AppendAllText(logfile, errorText, Encoding.UTF8);
                        }
                        catch (Exception ex)
                        {
                            CommandRunner.debugMessage.Invoke("Error occurred while writing standard output to log: " + ex.Message);
                        }
                    }

                    // Caught below and turned into -1, the same result as a failed launch.
                    if (!app.HasExited)
                        throw new ProcessTimedOutException(appInfo.FileName);

                    return app.ExitCode;
                }
                else
                {
                    //We are not going to specify a timeout so just return success
                    return 0;
                }
            }
            catch (Exception ex)
            {
                debugMessage.Invoke("Unable to launch process " + process + ". " + ex.Message);
                return -1;
            }
            #endregion
        }

        #region Standard Output / Error Methods
        /// <summary>
        /// errorText, outputText and the reader threads are instance fields, so one runner must not
        /// launch two processes at once.
        /// </summary>
        protected void ReadError()
        {
            if (errStream != null)
            {
                errorText = errStream.ReadToEnd();
            }
        }

        protected void ReadOutput()
        {
            if (outStream != null)
            {
                outputText = outStream.ReadToEnd();
            }
        } 
        #endregion

        /// <summary>
        /// Gets the system32 directory by pulling SYSTEMROOT environment variable. Will return string for EMPTY, not NULL, when allowMissing is set, to allow for joining of partial paths
        /// </summary>
        /// <returns></returns>
        protected string getSys32Dir(bool allowMissing)
        {
            string windir = Environment.GetEnvironmentVariable("SYSTEMROOT");
            if (windir == null)
            {
                if (allowMissing)
                {
                    return "";
                }
                return null;
            }
            // The trailing backslash lets callers append a file name directly, e.g. "C:\Windows"
            // becomes "C:\Windows\system32\" + "cmd.exe". The empty string for a missing variable
            // leaves just the relative name.
            return windir + "\\system32\\";
        }

        /// <summary>
        /// this method will replace ${} variables with their resolved values
        /// ${name} a known variable or an environment variable
        /// ${content.##.path} Fully qualified path and name to the content item
        /// ${content.##.name} the name of the content file itself
        /// ${content.##.folder} the folder the content item is in
        /// ${uid.path} the fully qualified path to the content item by unique id
        /// ${uid.name} the name of the content item 
        /// ${uid.destinationLocation} the folder the content item is in
        /// any variable that can't be resolved is left as simple text.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public string resolveString(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            // The end delimiter is searched from startPos, so "${a${b}}" yields the name "a${b".
            int startPos = str.IndexOf(VAR_START_DELIM);
            int endPos = startPos != -1 ? str.IndexOf(VAR_END_DELIM, startPos) : -1;
            while (startPos != -1 && endPos != -1)
            {
                // The length works out to endPos - startPos - 2. For "a${x}b": startPos 1, endPos
                // 4, start index 3, length 1, giving "x".
                string variable = str.Substring(startPos + VAR_START_DELIM.Length,
                    endPos - startPos - VAR_END_DELIM.Length - 1);
                string resolved = resolveVariable(variable);
                if (resolved != null)
                {
                    string begin = str.Substring(0, startPos) + resolved;
                    str = begin + str.Substring(endPos == str.Length ? endPos : endPos + 1);
                    // Scanning resumes after the inserted value, so a replacement is not rescanned
                    // here; resolveVariable has already expanded it. An unresolved name keeps
                    // endPos at its "}" and stays in the text as written.
                    endPos = begin.Length;
                }
                startPos = str.IndexOf(VAR_START_DELIM, endPos);
                endPos = startPos != -1 ? str.IndexOf(VAR_END_DELIM, startPos) : -1;
            }
            return str;
        }

        /// <summary>
        /// using knownContent, knownVariables and the list of contents in the command content.
        /// resolve variables and put them in hash tables so they don't need to be regenerated
        /// if called again
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        protected string resolveVariable(string str)
        {
            debugMessage.Invoke("Attempting to resolve variable: " + str);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }
            string returnValue = null;
            if (knownVariables != null)
            {
                // Lookup order is knownVariables, then the environment, then content.N forms, then
                // uid.sub forms. An earlier source shadows a later one with the same name.
                returnValue = (string)knownVariables[str];
            }
            
            if (returnValue == null)
            {
                // last chance for value.  We won't cache this value.
                returnValue = Environment.GetEnvironmentVariable(str);
            }
            
            if (returnValue == null)
            {
                debugMessage.Invoke("variable not found in knownVariables or in environment : " + str);
                // "content" must match exactly, including case.
                string[] vars = str.Split('.');
                if (vars[0].Equals("content"))
                {
                    debugMessage.Invoke("looking for item in content list");
                    if (vars.Length > 1)
                    {
                        try
                        {

                            // "i" selects the command's ContentIndex; any other value must parse
                            // as an int. A parse error, a negative index or a null content array
                            // throws and is caught below, leaving the variable unresolved.
                            int ndx = (vars[1] == "i") ? command.ContentIndex : int.Parse(vars[1]);
                            if (ndx < command.content.Length)
                            {
                                // Registers the item in knownContent so later uid lookups find it.
                                this.addToKnownVariables(command.content[ndx]);
                                if (vars.Length > 2)
                                {
                                    if (vars[2].Equals("path", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Path.Combine adds a separator only when needed, while
                                        // ContentVariable paths always join with a backslash.
                                        // Location "C:\x\" gives "C:\x\a.msi" here but
                                        // "C:\x\\a.msi" through uid.path.
                                        returnValue = Path.Combine(command.content[ndx].location, command.content[ndx].name);
                                    }
                                    else if (vars[2].Equals("name", StringComparison.OrdinalIgnoreCase))
                                    {
                                        returnValue = command.content[ndx].name;
                                    }
                                    else if (vars[2].Equals("folder", StringComparison.OrdinalIgnoreCase))
                                    {
                                        returnValue = command.content[ndx].location;
                                    }
                                }
                                else
                                {
                                    // "content.N" alone gives the name. An unrecognised third part
                                    // leaves the result null.
                                    returnValue = command.content[ndx].name;
                                }
                            }
                            else
                            {
                                debugMessage.Invoke("content variable index is out of range: " + str);
                            }
                        }
                        catch (Exception ex)
                        {
                            debugMessage.Invoke("Illegal content variable found: " + str + " " + ex.Message + ex.StackTrace);
                        }
                    }
                }
                else if (vars != null)
                {
                    // Anything else is read as uid.sub. A single-part name passes null for sub and
                    // cannot resolve.
                    string var = resolveContentVariable(vars.Length > 0 ? vars[0] : null, vars.Length > 1 ? vars[1] : null, command);
                    if (var != null)
                    {
                        returnValue = var;
                    }
                }
            }
            // Resolved values are expanded again, so variables may refer to other variables. A
            // value must not lead back to itself, directly or through others, or resolution
            // recurses without end.
            return resolveString(returnValue);
        }

        /// <summary>
        /// creates a content variable and adds it to our list of known variables
        /// </summary>
        /// <param name="content">Content item to convert</param>
        /// <returns>the content variable</returns>
        private ContentVariable addToKnownVariables(Content content)
        {
            debugMessage.Invoke("content id : " + content.uid);
            debugMessage.Invoke("creating path: " + content.location + "\\" + content.name);
            string fullname = content.location + "\\" + content.name;
            ContentVariable value = new ContentVariable(content.uid, fullname, content.name, content.location);
            // The first entry for a uid wins. The returned value is always newly built, so it can
            // differ from the stored one.
            if (!knownContent.ContainsKey(content.uid))
            {
                knownContent.Add(content.uid, value);
            }
            return value;
        }

        /// <summary>
        /// using knownContent, this function is much more explicit and scans content
        /// for a variable, rather than by index, like resolveVariable
        /// returns null if couldn't find uid or subVariable is null or isn't recognized
        /// valid subvariables: name, destinationLocation, path
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="subVariable">Either null or 'name', 'destinationLocation', or 'path'</param>
        /// <param name="command"></param>
        /// <returns>value of the content variable or null</returns>
        private string resolveContentVariable(string uid, string subVariable, UpdateCommand command)
        {
            string returnValue = null;
            debugMessage.Invoke("looking for content id of " + uid);
            if (uid != null)
            {
                //first check to see if we have seen this uid before
                ContentVariable uidValue = null;
                // This cache lookup uses the Hashtable's key comparison, but the scan below
                // matches uids ignoring case.
                if (knownContent.ContainsKey(uid))
                {
                    uidValue = (ContentVariable)knownContent[uid];
                }
                else if (command.content != null)
                {
                    //we haven't seen this uid before, loop thru known content and put them in
                    //the knownvariables list
                    foreach (Content content in command.content)
                    {
                        // The scan registers every content item of the command, not just the
                        // match. If several items match, the last one wins.
                        ContentVariable temp = addToKnownVariables(content);
                        if (content.uid.Equals(uid, StringComparison.OrdinalIgnoreCase))
                        {
                            uidValue = temp;
                            debugMessage.Invoke("contentVariable: " + uidValue.Path);
                        }
                    }
                }

                // An unknown or missing sub-part returns null even when the uid is found.
                if (subVariable != null && uidValue != null)
                {
                    if (subVariable.Equals("name", StringComparison.OrdinalIgnoreCase))
                    {
                        debugMessage.Invoke("grabbing name");
                        returnValue = uidValue.Name;
                    }
                    else if (subVariable.Equals("destinationLocation", StringComparison.OrdinalIgnoreCase))
                    {
                        debugMessage.Invoke("grabbing destinationLocation");
                        returnValue = uidValue.DestinationLocation;
                    }
                    else if (subVariable.Equals("path", StringComparison.OrdinalIgnoreCase))
                    {
                        debugMessage.Invoke("grabbing path");
                        returnValue = uidValue.Path;
                    }
                    else {
                        debugMessage.Invoke("unknown subvariable : " + subVariable);
                    }
                }
                else if (uidValue != null)
                {
                    debugMessage.Invoke("missing subvariable (can be name, destinationLocation, or path)");
                }
                else {
                    debugMessage.Invoke("Unable to find variable: " + uid + "." + subVariable);
                }
            }
            debugMessage.Invoke("value is : " + returnValue);
            return returnValue;
        }

        #region static delegate methods
        private static void debugMessageImpl(string message) 
        {
            //do nothing
        }


        /// <summary>
        /// Status argument of `status` is no longer used as of 7.5.1
        /// </summary>
        /// <param name="status">Obsolete</param>
        /// <param name="message"></param>
        /// <param name="parms"></param>
        /// <param name="toServer">True to send to NZU server instead of just the local cache</param>
        private static void setStatusImpl(UpdateStatus status, StatusMessage message, string[] parms, bool toServer)
        {
            //for plugin to do nothing
        }

        /// <summary>
        /// Status argument of `status` is no longer used as of 7.5.1
        /// </summary>
        /// <param name="status">Obsolete</param>
        /// <param name="message"></param>
        /// <param name="parms"></param>
        private static void setStatusImpl(UpdateStatus status, StatusMessage message, string[] parms)
        {
            //for plugin to do nothing
        }

        #endregion

    }
}
