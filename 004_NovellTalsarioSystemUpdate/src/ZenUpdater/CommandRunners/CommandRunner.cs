/*
 * Base class for the update command runners. The static factory maps an UpdateCommand's type
 * string to a concrete runner, and each runner implements runCommand. Every runner shares static
 * state: the debug and status delegates, which do nothing until a host assigns them, plus the
 * knownVariables table and the knownContent cache, so values recorded by one runner are visible to
 * all. resolveString expands ${name} references through resolveVariable, which checks
 * knownVariables, then the process environment, then the command's content list, and expands each
 * found value again. launchProcess starts an executable, can wait with a timeout, and appends
 * captured output and error text to a log file.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;

using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
    public abstract class CommandRunner
    {
        #region global constants

        /// <summary>
        /// resolveString uses these delimiters to find references such as ${ROOT}. The text between
        /// them is the variable name passed to resolveVariable.
        /// </summary>
        public const string VAR_START_DELIM = "${";
        public const string VAR_END_DELIM = "}";
        public const string OPTION_START_IF_NO_REBOOT = "START_IF_NO_REBOOT";
        public const string OPTION_SKIP_IF_INSTALLER_LAUNCH = "SKIP_IF_INSTALLER_LAUNCH";
        public const string OPTION_SKIP_IF_APPLIANCE = "SKIP_IF_APPLIANCE";

        #endregion

        #region instance variables

        protected UpdateCommand command;

        private Thread outThread;
        private Thread errThread;
        private StreamReader outStream;
        private StreamReader errStream;
        private string outputText = "";
        private string errorText = "";

        #endregion

        #region properties

        /// <summary>
        /// Static, so one value is shared by every runner. This class only stores it and never
        /// reads it.
        /// </summary>
        private static string _guid;
        public static string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        private static String _proxy = null;
        public static String HttpProxy
        {
            get { return _proxy; }
            set { _proxy = value; }
        }
        /// <summary>
        /// Falls back to the empty debugMessageImpl, so calls are silent until a host assigns a
        /// real handler. Setting it to null brings the no-op back on the next read.
        /// </summary>
        private static debugMessageDelegate _debugMessage;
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
            set
            {
                _debugMessage = value;
            }
        }
        public delegate void debugMessageDelegate(string message);

        /// <summary>
        /// Defaults to the empty three-argument setStatusImpl, so status reports are dropped unless
        /// a handler is assigned.
        /// </summary>
        private static setStatusDelegate _setStatus;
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
            set
            {
                _setStatus = value;
            }
        }
        public delegate void setStatusDelegate(UpdateStatus status, StatusMessage message, String[] messageParams);

        /// <summary>
        /// Defaults to the empty four-argument setStatusImpl overload; the extra Boolean says
        /// whether the status should also go to the server.
        /// </summary>
        private static setStatusLocalDelegate _setStatusLocal;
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
            set
            {
                _setStatusLocal = value;
            }
        }
        public delegate void setStatusLocalDelegate(UpdateStatus status, StatusMessage message, String[] messageParams, Boolean sendToServer);

        /// <summary>
        /// Name-to-value table checked first by resolveVariable. It is created lazily, so the
        /// getter never returns null, and it is static, so every runner and command share it.
        /// </summary>
        private static Hashtable _knownVariables; //contains known variables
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

        /// <summary>
        /// Per-instance log directory handed to each concrete runner through the constructor.
        /// </summary>
        private string _logDir;
        public string logDir
        {
            get { return _logDir; }
            set { _logDir = value; }
        }
        #endregion

        /// <summary>
        /// Returns null when the type string does not parse or names a type with no case below, so
        /// callers must check the result before calling runCommand.
        /// </summary>
        public static CommandRunner factoryRunner(UpdateCommand command, string logDir)
        {
            CommandType type = CommandType.UNKNOWN;
            CommandRunner runner = null;

            //find out what type of command we are dealing with
            try
            {
                // Enum.Parse is case-sensitive by default. A null, misspelled or differently cased
                // type throws, the message is logged, and type stays UNKNOWN.
                type = ((CommandType)Enum.Parse(typeof(CommandType),
                                                command.type));
            }
            catch (Exception)
            {
                debugMessage("Unknown command type: " + command.type);
            }

            switch (type)
            {
                case CommandType.MSI:
                    // An MSI command whose first content item ends in ".exe", in any letter case
                    // because of ToLower, is treated as a setup executable. With no content, or a
                    // different extension, it goes to the MSI runner.
                    if (command.content != null && command.content.Length > 0 && command.content[0].name.ToLower().EndsWith(".exe"))
                        runner = new SetupExeRunner(command, logDir);
                    else
                        runner = new MsiCommandRunner(command, logDir);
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
                // UNKNOWN and any type not listed here leave runner null.
                default:
                    break;
            }

            return runner;
        }

        /************************
         * contructors
         ************************/
        public CommandRunner(UpdateCommand command, string logDir)
        {
            this.command = command;
            this.logDir = logDir;         
        }

        /************************
         * functions
         ************************/        
        public abstract bool runCommand();

        /************************
         * protected functions
         ************************/

        /// <summary>
        /// Spawns a process, capturing the output to a log file.
        /// </summary>
        /// <param name="process">The full path to the executable to run.</param>
        /// <param name="arguments">The arguments for the process.</param>
        /// <param name="env">The environment variables.</param>
        /// <param name="timeout">The timeout (in milliseconds).  This option has two special interpretations: 
        /// a value of -1 means to wait forever, and a value of 0 means to return immediately.</param>
        /// <returns></returns>
        public int launchProcess( string process, string arguments, StringDictionary env, Int32 timeout )
        { 
            // Passing a null logfile means the output is not redirected or captured.
            return launchProcess(process, arguments, env, timeout, null);
        }
        /// <summary>
        /// Spawns a process, with the option to capture its output to a file.
        /// </summary>
        /// <param name="process">The full path to the process to run.</param>
        /// <param name="arguments">The arguments to the process.</param>
        /// <param name="env">The environment variables.</param>
        /// <param name="timeout">The timeout (in milliseconds).  This option has two special interpretations: 
        /// a value of -1 means to wait forever, and a value of 0 means to return immediately.</param>
        /// <param name="logfile">The file to capture the output of the process.  
        /// A value of null means that the output is not captured.</param>
        /// <returns></returns>
        public int launchProcess(string process, string arguments, StringDictionary env, Int32 timeout, string logfile)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.Arguments = arguments;
            startInfo.FileName = process;
            startInfo.UseShellExecute = false;

            // When env is given, the inherited environment is cleared first, so the child sees
            // only the supplied variables.
            if (env != null)
            {
                startInfo.EnvironmentVariables.Clear();
                foreach (string k in env.Keys)
                {
                    startInfo.EnvironmentVariables.Add(k, env[k]);
                }
            }

            // -1 becomes Int32.MaxValue milliseconds, about 24.8 days, which WaitForExit treats as
            // a finite wait.
            Int32 theTimeout = timeout == -1 ? Int32.MaxValue : timeout;

            // Redirection only happens when output is logged and the call will wait. With a
            // timeout of 0 nobody would drain the pipes, so they are left alone.
            if (logfile != null && theTimeout != 0)
            {
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                //hack for some processes that seem to hang when redirected
                startInfo.RedirectStandardInput = true;
            }
            try
            {
                Process p = Process.Start(startInfo);

                
                if (theTimeout != 0)
                {
                    if (logfile != null)
                    {
                        // Both streams are read to the end on separate threads, so output piling
                        // up on one pipe cannot block the child while the other pipe is being
                        // read.
                        outStream = p.StandardOutput;
                        errStream = p.StandardError;
                        //Note: asynchronous read (ex. BeginOutputReadLine) doesn't work in this case for unknown reasons
                        outThread = new Thread(ReadOutput);
                        errThread = new Thread(ReadError);
                        outThread.Start();
                        errThread.Start();
                    }
                    // The reader threads are only joined below when the process exited within
                    // the timeout.
                    bool exited = p.WaitForExit(theTimeout);
                    // If the process timed out, the readers are not joined. The log then gets
                    // whatever outputText and errorText hold at that moment, which may be empty or
                    // text from an earlier call on this instance.
                    if (logfile != null)
                    {
                        try
                        {
                            if (exited)
                            {
                                outThread.Join();
                                errThread.Join();
                            }
                            //execution of the target process has completed, time to record the output
                            File.AppendAllText(logfile, String.Format("Running '{0}' with arguments '{1}'\nStandard Output:\n", process, arguments),
                                Encoding.UTF8);                            
                            // outputText and errorText are instance fields. Overlapping
                            // launchProcess calls on the same runner would overwrite each other's
                            // captured text.
                            File.AppendAllText(logfile, outputText,
                                Encoding.UTF8);
                            File.AppendAllText(logfile, "\n\nStandard Error:\n",
                                Encoding.UTF8);
                            File.AppendAllText(logfile, errorText,
                                Encoding.UTF8);
                        }
                        catch (Exception e)
                        {
                            debugMessage("Error occurred while writing standard output to log: " + e.Message);
                        }
                    }

                    // The exception is caught by the enclosing catch below, so a timeout ends up
                    // as a logged message and a return value of -1.
                    if(!p.HasExited)
                    {
                        throw new ProcessTimedOutException(startInfo.FileName);
                    }
                    
                    // Exit code from a process that finished within the timeout.
                    return p.ExitCode;
                }
                // A timeout of 0 starts the process and returns at once without waiting. This
                // value does not show whether the process succeeded.
                return 0;
            }
            catch (Exception e)
            {
                debugMessage(("Unable to launch process " + process + ". " + e.Message));
                // -1 covers a failed start, other exceptions raised while waiting, and a timeout.
                return -1;
            }
        }

        /// <summary>
        /// Thread body started by launchProcess. ReadToEnd blocks until the child closes its error
        /// stream.
        /// </summary>
        protected void ReadError()
        {
            if(errStream != null)
            {
                errorText = errStream.ReadToEnd();
            }
        }

        protected void ReadOutput()
        {
            if(outStream != null)
            {
                outputText = outStream.ReadToEnd();
            }            
        }
        
        /// <summary>
        /// Builds the path from SYSTEMROOT and adds a trailing separator. For example, "C:\Windows"
        /// becomes "C:\Windows\system32\".
        /// </summary>
        protected string getSys32Dir(bool allowMissing)
        {
            // allow spaces in path for system32
            string sys32Path = System.Environment.GetEnvironmentVariable("SYSTEMROOT");
            
            // verify variable exists
            if (sys32Path == null)
            {
            	// When the variable is unset, callers choose between an empty prefix and null.
            	if (allowMissing) 
                	return "";
                return null;
            }
            
            return (sys32Path + "\\system32\\");
        }

        /// <summary>
        /// Examines the <code>str</code> parameter looking for variables which
        /// it then attempts to resolve by consulting the <code>environment
        /// </code> and <code>knownVariables</code> variables. If a substitution 
        /// is found, the value of <code>str</code> is modified to reflect these 
        /// changes. 
        /// </summary>
        /// <param name="str">The string to examine for possible substitutions
        /// </param>
        /// <returns> A string that has had any variables substituted for the
        /// values of those variables
        /// </returns>
        public string resolveString(string str)
        {
            // Null and empty strings come back unchanged. This also stops the recursion from
            // resolveVariable when a lookup finds nothing.
            if (String.IsNullOrEmpty(str))
            {
                return str;
            }

            int VARSTART = str.IndexOf(VAR_START_DELIM);
            
            int VAREND = VARSTART != -1 ? 
                         str.IndexOf(VAR_END_DELIM, VARSTART) : -1;
            
            // The loop needs a "}" after each "${". An opening delimiter with no closing one after
            // it ends the loop and is left as it is.
            while (VARSTART != -1 && VAREND != -1)
            {
                // The length works out to VAREND - VARSTART - 2, which is the text between the
                // delimiters. For "a${X}b", VARSTART is 1 and VAREND is 4, so the name is the one
                // character at index 3, "X".
                string varname = str.Substring(VARSTART + VAR_START_DELIM.Length, VAREND -
                    VAR_END_DELIM.Length - VARSTART - VAR_START_DELIM.Length + 1);
                
                //look for recursive variables
                string variable = resolveVariable(varname);

                // An unresolved reference stays in the string literally, and the search goes on
                // past its closing brace.
                if (variable != null)
                {
                    String leftOfVar = str.Substring(0, VARSTART) + variable;
                    str = leftOfVar + str.Substring(VAREND == str.Length ? VAREND : VAREND + 1);
                    // Scanning resumes just after the inserted value, so the value is not scanned
                    // again here. resolveVariable has already expanded it. For "${ROOT}\bin" with
                    // ROOT = "C:\x", str becomes "C:\x\bin" and the search restarts at index 4.
                    VAREND = leftOfVar.Length;
                }
                VARSTART = str.IndexOf(VAR_START_DELIM, VAREND);
                VAREND = VARSTART != -1 ? str.IndexOf(VAR_END_DELIM, VARSTART) : -1;
            }
            return str;
        }

        /// <summary>
        /// Lookup order: knownVariables, then the environment, then "content.N[.path|name|folder]"
        /// entries, then "uid.subVariable" content references. Whatever is found is passed back
        /// through resolveString, so values can contain further ${...} references.
        /// </summary>
        protected string resolveVariable(string str)
        {
            debugMessage("Attempting to resolve variable: " + str);

            if (String.IsNullOrEmpty(str))
            {
                return null;
            }

            string variable = null;

            if (knownVariables != null)
            {
                variable = (string)knownVariables[str];
            }

            if (variable == null)
            {
                // Only reached when knownVariables has no entry, so a known variable overrides an
                // environment variable with the same name.
                variable = Environment.GetEnvironmentVariable(str);
            }

            if (variable == null)
            {
                debugMessage("variable not found in knownVariables or in environment : " + str);

                // Splitting on "." turns "content.2.path" into content, 2 and path, and "abc.name"
                // into a content uid and a subvariable.
                string[] parts = str.Split(new char[] { '.' });

                if (parts[0].Equals("content"))
                {
                    debugMessage("looking for item in content list");

                    if (parts.Length > 1)
                    {
                        try
                        {
                            // "i" selects the command's current ContentIndex. Anything else must
                            // parse as an integer. A parse failure is caught below and leaves
                            // variable null.
                            int index = (parts[1] == "i" ? (command).ContentIndex : Int32.Parse(parts[1]));
                            // Only the upper bound is checked here. A negative index throws when
                            // the array is indexed, and that is caught and logged below.
                            if (index < (command).content.Length)
                            {
                                // Registering the item here means later uid-based lookups find it
                                // in the knownContent cache.
                                addToKnownVariables((command).content[index]);

                                if (parts.Length > 2)
                                {
                                    if (parts[2].Equals("path", StringComparison.OrdinalIgnoreCase))
                                        variable = Path.Combine((command).content[index].location, (command).content[index].name);
                                    else if (parts[2].Equals("name", StringComparison.OrdinalIgnoreCase))
                                        variable = (command).content[index].name;
                                    else if (parts[2].Equals("folder", StringComparison.OrdinalIgnoreCase))
                                        variable = (command).content[index].location;
                                }
                                else
                                {
                                    // With no third part, such as "content.0", the value is the
                                    // item's file name. An unrecognised third part leaves the
                                    // value null.
                                    variable = (command).content[index].name;
                                }
                            }
                            else
                            {
                                debugMessage("content variable index is out of range: " + str);
                            }                            
                        }
                        catch (Exception e)
                        {
                            debugMessage("Illegal content variable found: " + str + " " + e.Message + e.StackTrace);
                        }
                    }
                }
                else if (parts != null)
                {
                    // A name with no dot passes a null subVariable. resolveContentVariable then
                    // only logs and returns null.
                    String contentVariable = resolveContentVariable(parts.Length > 0 ? parts[0] : null,
                                                                    parts.Length > 1 ? parts[1] : null, (command));

                    if (contentVariable != null)
                    {
                        variable = contentVariable;
                    }
                }
            }

            // resolveString(null) returns null, so an unresolved name reaches resolveString's
            // caller as null.
            return resolveString(variable);
        }

        /// <summary>
        /// Path is built with a literal backslash, not Path.Combine, and the item's location
        /// doubles as its DestinationLocation.
        /// </summary>
        private ContentVariable addToKnownVariables(Content content)
        {
            debugMessage("content id : " + content.uid);
            debugMessage("creating path: " + content.location + "\\" + content.name);

            string path = content.location + "\\" + content.name;

            ContentVariable cv = new ContentVariable(content.uid, path, content.name, content.location);

            // The first entry for a uid wins. Later content with the same uid gets a new
            // ContentVariable that is returned but not cached.
            if (!knownContent.ContainsKey(content.uid))
            {
                knownContent.Add(content.uid, cv);
            }

            return cv;
        }
        
        /// <summary>
        /// Returns cv.Name, cv.DestinationLocation or cv.Path, with the subvariable matched
        /// ignoring case. Returns null when uid or subVariable is missing, the uid is not found, or
        /// the subvariable is not recognised.
        /// </summary>
        private string resolveContentVariable(String uid, String subVariable, UpdateCommand command)
        {
            String variable = null;

            debugMessage("looking for content id of " + uid);

            if (uid != null)
            {
                ContentVariable cv = null;

                // The cache lookup uses Hashtable's default case-sensitive key match, while the
                // scan below matches uids ignoring case. A differently cased uid therefore misses
                // the cache and triggers the scan.
                if (knownContent.ContainsKey(uid))
                {
                    cv = (ContentVariable)knownContent[uid];
                }
                else
                {
                    if (command.content != null)
                    {
                        foreach (Content content in command.content)
                        {
                            // The scan registers every content item of the command, not just the
                            // match, so later lookups for any of them hit the cache.
                            ContentVariable tempCV = addToKnownVariables(content);

                            // When several items match ignoring case, the last one wins.
                            if (content.uid.Equals(uid, StringComparison.OrdinalIgnoreCase))
                            {
                                cv = tempCV;
                                debugMessage("contentVariable: " + cv.Path);
                            }
                        }
                    }
                }

                if (subVariable != null && cv != null)
                {
                    if (subVariable.Equals("name", StringComparison.OrdinalIgnoreCase))
                    {
                        debugMessage("grabbing name");
                        variable = cv.Name;
                    }
                    else if (subVariable.Equals("destinationLocation", StringComparison.OrdinalIgnoreCase))
                    {
                        debugMessage("grabbing destinationLocation");
                        variable = cv.DestinationLocation;
                    }
                    else if (subVariable.Equals("path", StringComparison.OrdinalIgnoreCase))
                    {
                        debugMessage("grabbing path");
                        variable = cv.Path;
                    }
                    else
                    {
                        debugMessage("unknown subvariable : " + subVariable);
                    }
                }
                else if (cv != null)
                {
                    debugMessage("missing subvariable (can be name, destinationLocation, or path)");
                }
                else
                {
                    debugMessage("Unable to find variable: " + uid + "." + subVariable);
                }
            }

            debugMessage("value is : " + variable);

            return variable;
        }

        /// <summary>
        /// Default target of debugMessage. It discards messages so the class can log without a host
        /// attached.
        /// </summary>
        private static void debugMessageImpl(string message)
        {
        }

        private static void setStatusImpl(UpdateStatus status, StatusMessage message, String[] parms, Boolean toServer)
        {  
        }

        private static void setStatusImpl(UpdateStatus status, StatusMessage message, String[] parms)
        {   
        }
        #region known content 
        /// <summary>
        /// Static cache of ContentVariable keyed by uid, shared across every command and runner. It
        /// is filled by addToKnownVariables and is never cleared here, so entries from an earlier
        /// command stay visible.
        /// </summary>
        private static Hashtable _knownContent; //contains known content
        public static Hashtable knownContent
        {
            get { 
                if (_knownContent == null)
                {
                    _knownContent = new Hashtable();
                }
                return _knownContent;
            }

            set
            {
                _knownContent = value;
            }
        }
        #endregion
    }
}
