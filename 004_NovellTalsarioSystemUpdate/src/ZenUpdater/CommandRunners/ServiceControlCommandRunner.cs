/*
 * Starts or stops Windows services named in a semicolon-separated command string, with retries and
 * backoff, and reports each failure through setStatus. runCommand picks startService for the
 * SERVICE_START type and stopService for any other type. Both use getService to reach the service
 * control manager and return false if any listed service fails. When the WAIT_FOR_PROCESS_EXIT
 * option is present, stopService also looks up the service's process ID through WMI and waits for
 * that process to exit. After repeated stop failures, it kills the process. startDaemon and
 * stopDaemon run an external program with a start or stop argument instead of using the service
 * control manager.
 */
namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
    using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
    using System;
    using System.Text;
    using System.Diagnostics;
    using System.Management;
    using Novell.Talsario.SystemUpdate.ZenUpdater.Utility;
    using System.ServiceProcess;
    using System.ComponentModel;

    /// <summary>
    /// Each instance works on the command and logging state it receives from CommandRunner. It
    /// keeps no state of its own between calls.
    /// </summary>
    public class ServiceControlCommandRunner : CommandRunner
    {
        #region Declarations
        /// <summary>
        /// The time to wait between successive service control tries.
        /// </summary>
        public const int SERVICE_CONTROL_RETRY_WAIT = 10;

        /// <summary>
        /// The number of times to retry when controlling the service.
        /// </summary>
        public const int SERVICE_CONTROL_RETRY_COUNT = 3;

        /// <summary>
        /// The amount of time to wait for a service control action to complete before
        /// timing out.
        /// </summary>
        public const int SERVICE_CONTROL_TIMEOUT_SECONDS = 30;

        //Option Constant
        private const string OPTION_WAIT_FOR_PROCESS_EXIT = "WAIT_FOR_PROCESS_EXIT";
        #endregion


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="command">UpdateCommand object</param>
        /// <param name="logdir">log directory for command</param>
        public ServiceControlCommandRunner(Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses.UpdateCommand command, string logDir)
            : base(command, logDir) { }

        /// <summary>
        /// Runs the command
        /// </summary>
        /// <returns>Boolean indicating the result of the command</returns>
        public override bool runCommand()
        {
            // Only an exact match on the SERVICE_START name starts services; every other command
            // type, whatever it is, falls through to stopping.
            if (command.type.Equals(CommandType.SERVICE_START.ToString()))
            {
                return startService();
            }
            else
            {
                return stopService();
            }
        }

        /// <summary>
        /// Starts the service specified in the command
        /// </summary>
        /// <returns>Boolean indicating the result of the service start attempt</returns>
        public bool startService()
        {
            // ret holds the outcome of the current attempt for the current service, and allStarted
            // gathers the result over all services.
            bool ret = true;
            bool allStarted = true;
            // The command text is a semicolon-separated list of service names; each one is started
            // in turn, and any service that fails makes the returned value false.
            string[] services = command.command.Split(';');
            foreach (string service in services)
            {
                // ex is set only when an attempt throws and is not cleared between attempts. The
                // status text can therefore show an exception from an earlier attempt even if
                // later attempts found no service.
                Exception ex = null;
                // tries is advanced only on failure inside the loop, so a service gets up to
                // SERVICE_CONTROL_RETRY_COUNT + 1 = 4 attempts.
                for (int tries = 0; tries <= SERVICE_CONTROL_RETRY_COUNT; )
                {
                    try
                    {
                        debugMessage("Attempting to start service: " + service);
                        ServiceController sc = getService(service);
                        {
                            if (sc != null)
                            {
                                try
                                {
                                    // Start is skipped when the service is already running or
                                    // starting, so a service that is already coming up is only
                                    // waited for.
                                    if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                                    {
                                        sc.Start();
                                    }
                                    // This wait times out, so a service that never reaches
                                    // Running goes to the retry path.
                                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_CONTROL_TIMEOUT_SECONDS));
                                    debugMessage(service + " started");
                                }
                                catch (System.ServiceProcess.TimeoutException)
                                {
                                    // A timeout is rethrown so it reaches the outer catch, which
                                    // marks the attempt failed and schedules a retry, instead of
                                    // being handled by the generic catch below.
                                    throw;
                                }
                                catch (Exception ex1)
                                {
                                    // An inner Win32Exception with native code 1058 is logged and
                                    // treated as handled, so the attempt still counts as success.
                                    // Other inner Win32 errors are rethrown to the outer catch.
                                    if (ex1.InnerException is Win32Exception)
                                    {
                                        Win32Exception wex = (Win32Exception)ex1.InnerException;
                                        if (wex.NativeErrorCode == 1058)
                                        {
                                            debugMessage("Can not start service '" + service + "' as it seems to have been disabled.");
                                        }
                                        else
                                        {
                                            throw ex1;
                                        }
                                    }
                                }
                                ret = true;
                            }
                            else
                            {
                                // getService returned null: the service is missing or the service
                                // control manager could not be reached. This attempt fails without
                                // an exception, so ex stays null unless an earlier attempt set it.
                                ret = false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        debugMessage("Unable to start service " + service + ". " + e.Message);
                        if (e.InnerException != null)
                        {
                            debugMessage("Inner exception: " + e.InnerException.Message);
                        }
                        ret = false;
                    }
                    if (ret == true)
                    {
                        break;
                    }
                    else
                    {
                        tries++;
                        if (tries <= SERVICE_CONTROL_RETRY_COUNT)
                        {
                            debugMessage("Unable to start service...will retry");
                            // The backoff grows linearly with the attempt count: after failures 1,
                            // 2 and 3 the waits are 10, 20 and 30 seconds, 60 seconds in all.
                            // After the fourth failure tries is 4, so there is no wait and the
                            // loop ends.
                            System.Threading.Thread.Sleep(SERVICE_CONTROL_RETRY_WAIT * tries * 1000);
                        }
                    }
                }
                if (ret == false)
                {
                    allStarted = false;
                    if (ex != null)
                    {
                        // The status arguments are the service name and a reason. The reason is
                        // the captured exception message, or a fixed "does not exist" text when no
                        // exception was recorded.
                        setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_STARTING_SERVICE, new string[] { service, ex.Message });
                    }
                    else
                    {
                        setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_STARTING_SERVICE, new string[] { service, "Service does not exist" });
                    }
                }
            }
            return allStarted;
        }

        /// <summary>
        /// Intract with Windows SCM. Get Service PID using Service Name.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns>returns process ID if found</returns>
        public UInt32 getServiceProcessId(string serviceName)
        {
            UInt32 procId = 0;
            // Backslashes are doubled and single quotes escaped so the name stays inside the
            // quoted literal of the WQL query.
            string queryString = string.Format("SELECT ProcessId FROM Win32_Service WHERE Name='{0}'", serviceName.Replace("\\", "\\\\").Replace("'", "\\'"));
            ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(queryString);
            // If no service matches, procId stays 0. If several rows came back, the last one would
            // win. A stopped service normally reports ProcessId 0.
            foreach (ManagementObject queryObj in objectSearcher.Get())
            {
                procId = (UInt32)queryObj["ProcessId"];
                debugMessage("PID for " + serviceName + " = " + procId);
            }
            return procId;
        }

        /// <summary>
        /// Stops the service specified in the command
        /// </summary>
        /// <returns>Boolean indicating the result of the service stop attempt</returns>
        public bool stopService()
        {
            // pid is taken before the stop request, while the service still runs, because after
            // the stop there may be no process ID left to look up.
            UInt32 pid = 0;
            bool ret = true;
            bool allStopped = true;
            string[] services = command.command.Split(';');

            bool optionFound = false;
            // Only the presence of this option matters; its value is not read.
            if (command.hasZENOption(OPTION_WAIT_FOR_PROCESS_EXIT))
                optionFound = true;

            foreach (string service in services)
            {
                if (optionFound)
                {
                    //Get the PID for the service!
                    pid = getServiceProcessId(service);
                }

                Exception ex = null;
                debugMessage("Attempting to stop service: " + service);

                // Uses the same four-attempt scheme as startService. Here ex is cleared at the top
                // of each attempt, so it reflects only the latest one.
                for (int tries = 0; tries <= SERVICE_CONTROL_RETRY_COUNT; )
                {
                    ex = null;
                    try
                    {
                        ServiceController sc = getService(service);
                        {
                            if (sc != null)
                            {
                                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                                {
                                    debugMessage("Stopping service: " + service);
                                    sc.Stop();
                                }
                                debugMessage("Verifying the status for service: " + service);
                                // Waits up to 180000 ms (three minutes), a fixed value not taken
                                // from SERVICE_CONTROL_TIMEOUT_SECONDS. On timeout WaitForStatus
                                // throws, and the catch below turns that into a failed attempt.
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(180000));
                                if (sc.Status != ServiceControllerStatus.Stopped)
                                {
                                    debugMessage(service + " did not stop successfully the status reports" + sc.Status + ", will try to terminate the process in the next step");
                                    ret = false;
                                }
                                else
                                {
                                    debugMessage(service + " stopped successfully");
                                }
                                ret = true;
                            }
                            else
                            {
                                // A service that cannot be found is treated as already stopped, so
                                // names of absent services do not fail the command.
                                ret = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        debugMessage("Unable to stop service " + service + ". Exception thrown:" + e.Message + " " + e.StackTrace);
                        ret = false;
                    }

                    if (ret == true)
                    {
                        // Without the option, or when no process ID was found, a successful stop
                        // ends the retries at once.
                        if (!optionFound || pid == 0)
                        {
                            break;
                        }
                        else
                        {
                            // Polls for the old process up to four times, sleeping 10, 20, 30 and
                            // then 40 seconds (up to 100 seconds). It stops early once
                            // GetProcessById throws ArgumentException, which it does when no
                            // process with that ID is running.
                            int retryMaxCount = 4;
                            Process proc = null;
                            int waitSeconds = 1;
                            do
                            {
                                proc = null;
                                try
                                {
                                    proc = Process.GetProcessById((int)pid);
                                }
                                catch (ArgumentException argEx)
                                {
                                    debugMessage("Process is not running. " + argEx.Message);
                                }
                                catch (Exception excpn)
                                {
                                    debugMessage("Exception occurred when trying to get the process. " + excpn.Message);
                                }
                                if (proc != null)
                                {
                                    debugMessage(service + " is still running.");
                                    System.Threading.Thread.Sleep(10000 * waitSeconds);
                                    waitSeconds++;
                                    retryMaxCount--;
                                }
                                else
                                {
                                    debugMessage(service + "is not running.");
                                    break;
                                }
                                if (proc == null)
                                  break;
                            } while (retryMaxCount > 0);
                            // Leaves the retry loop after the wait whether or not the process has
                            // exited. The stop still counts as successful.
                            break;
                        }
                    }
                    else
                    {
                        tries++;
                        if (tries <= SERVICE_CONTROL_RETRY_COUNT)
                        {
                            debugMessage("Unable to stop service...will retry");
                            System.Threading.Thread.Sleep(SERVICE_CONTROL_RETRY_WAIT * tries * 1000);
                        }
                        else
                        {
                            // Reached only after the fourth failed attempt. As a last resort,
                            // every process that WMI reports for the service is looked up by ID
                            // and killed.
                            try
                            {
                                string queryString = string.Format("SELECT ProcessId FROM Win32_Service WHERE Name='{0}'", service.Replace("\\", "\\\\").Replace("'", "\\'"));
                                ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(queryString);
                                foreach (ManagementObject queryObj in objectSearcher.Get())
                                {
                                    UInt32 procId = (UInt32)queryObj["ProcessId"];
                                    debugMessage("PID for " + service + " = " + procId);
                                    Process proc = null;
                                    try
                                    {
                                        proc = Process.GetProcessById((int)procId);
                                        debugMessage("Process name for " + service + " = " + proc);
                                    }
                                    catch (ArgumentException)
                                    {
                                        debugMessage("Threw exception, process specified by processId is no longer running.");
                                    }

                                    try
                                    {
                                        // A process ID of 0 is skipped. That is the value WMI
                                        // reports for a service with no running process.
                                        if (proc != null && proc.Id > 0)
                                        {
                                            debugMessage("Killing process " + proc);
                                            proc.Kill();
                                            // A successful kill sets ret to true, which clears the
                                            // failure for this service, so no error status is
                                            // recorded for it.
                                            ret = true;
                                        }
                                    }
                                    catch (Win32Exception)
                                    {
                                        debugMessage("Process kill threw an Win32Exception exception");
                                        ret = false;
                                    }
                                    catch (InvalidOperationException)
                                    {
                                        debugMessage("Process kill threw an InvalidOperationException exception");
                                        ret = false;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                debugMessage("StopService() for service :" + service + " threw an exception: " + e.ToString());
                                ret = false;
                            }
                        }
                    }
                }
                // ret here is the result of the last attempt or of the kill fallback. A failure
                // marks the whole command as failed but does not stop processing the remaining
                // services.
                if (ret == false)
                {
                    allStopped = false;
                    if (ex != null)
                    {
                        setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_STOPPING_SERVICE, new string[] { service, ex.Message });
                    }
                    else
                    {
                        setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_STOPPING_SERVICE, new string[] { service, "Service does not exist" });
                    }
                }
            }
            return allStopped;
        }

        /// <summary>
        /// Creates a new service instance based on the service name
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <returns>ServiceConTroller object</returns>
        public ServiceController getService(string serviceName)
        {
            // Constructing a ServiceController does not check that the service exists. Reading
            // Status makes the query, and it throws for an unknown or empty name, so the catch
            // below returns null in those cases.
            try
            {
                //Create the service controller.
                ServiceController sc = new ServiceController(serviceName);

                ServiceControllerStatus status = sc.Status;

                return sc;

            }
            catch (Exception e)
            {
                debugMessage("Unable to create service " + serviceName + ". " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Starts any daemon (not just Windows services that is)
        /// </summary>
        /// <returns>True/False</returns>
        public bool startDaemon()
        {
            bool result = true;
            string[] daemons = command.command.Split(';');
            foreach (string daemon in daemons)
            {
                // Each daemon entry is either "program" or "program,arg1,arg2". For example,
                // "svc.exe,-q,now" runs svc.exe with arguments "start -q now " (note the trailing
                // space), while "svc.exe" alone runs it with just "start".
                StringBuilder sb = new StringBuilder("start");
                string program = daemon;
                if (daemon.Contains(","))
                {
                    sb = new StringBuilder("start ");
                    String[] daemonPlusParameter = daemon.Split(',');
                    for (int i = 0; i < daemonPlusParameter.Length; i++)
                    {
                        if (i == 0)
                        {
                            program = daemonPlusParameter[i];
                        }
                        else
                        {
                            sb.Append(daemonPlusParameter[i]).Append(" ");
                        }
                    }
                }
                Process proc = Process.Start(program, sb.ToString());
                // Waits at most 30 seconds. A program still running after that is only logged and
                // does not change result.
                proc.WaitForExit(30000);
                if (proc.HasExited)
                {
                    if (proc.ExitCode != 0)
                    {
                        debugMessage("Unable to start daemon " + program + " " + sb + ". " + proc.ExitCode);
                        setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_STARTING_SERVICE, new string[] { program + " " + sb, proc.ExitCode.ToString() });
                    }
                    // result is ANDed over every entry that exited, so one non-zero exit code
                    // makes the method return false while the other entries still run.
                    result &= (proc.ExitCode == 0);
                }
                else
                {
                    debugMessage(daemon + " start did not exit in time");
                }
            }
            return result;
        }

        /// <summary>
        /// Stops any daemon (not just Windows services that is)
        /// </summary>
        /// <returns>True/False</returns>
        public bool stopDaemon()
        {
            bool result = true;
            string[] daemons = command.command.Split(';');
            foreach (string daemon in daemons)
            {
                // Splits entries the same way as startDaemon, but the argument string starts with
                // "stop". For example, "svc.exe,-q" becomes svc.exe run with "stop -q ".
                StringBuilder sb = new StringBuilder("stop");
                string program = daemon;
                if (daemon.Contains(","))
                {
                    sb = new StringBuilder("stop ");
                    String[] daemonPlusParameter = daemon.Split(',');
                    for (int i = 0; i < daemonPlusParameter.Length; i++)
                    {
                        if (i == 0)
                        {
                            program = daemonPlusParameter[i];
                        }
                        else
                        {
                            sb.Append(daemonPlusParameter[i]).Append(" ");
                        }
                    }
                }
                Process proc = Process.Start(program, sb.ToString());
                // Same 30-second limit as startDaemon: a program that is still running is logged
                // but not counted as a failure.
                proc.WaitForExit(30000);
                if (proc.HasExited)
                {
                    if (proc.ExitCode != 0)
                    {
                        debugMessage("Unable to stop daemon " + program + " " + sb + ". " + proc.ExitCode);
                        setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_STOPPING_SERVICE, new string[] { program + " " + sb, proc.ExitCode.ToString() });
                    }
                    result &= (proc.ExitCode == 0);
                }
                else
                {
                    debugMessage(daemon + " stop did not exit in time");
                }
            }
            return result;
        }
    }
}
