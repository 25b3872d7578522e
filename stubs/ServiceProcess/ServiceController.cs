// Stand-in for the Windows service control manager. Each service is a file in the service state
// folder, named after the service, of key=value lines: DisplayName, Status (Running or Stopped),
// StartType (Disabled refuses to start), Command (a program that runs while the service runs,
// started through /bin/sh, which waits for it) and ProcessId (of that program, 0 when stopped).
// The folder is the SERVICE_STATE_DIR environment variable, else "services" beside the bin folder
// of this assembly.
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        private ServiceControllerStatus? status;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public string DisplayName
        {
            get { string name; return ServiceStates.Read(ServiceName).TryGetValue("DisplayName", out name) ? name : ServiceName; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                {
                    status = ReadStatus();
                }
                return status.Value;
            }
        }

        public static ServiceController[] GetServices()
        {
            return ServiceStates.Names().Select(name => new ServiceController(name)).ToArray();
        }

        public void Refresh()
        {
            status = null;
        }

        public void Start()
        {
            Dictionary<string, string> state = ServiceStates.Read(ServiceName);
            string value;
            if (state.TryGetValue("StartType", out value) && value == "Disabled")
            {
                throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '.'.", new Win32Exception(1058));
            }
            if (ReadStatus() == ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException("An instance of the service is already running.");
            }
            int pid = 0;
            if (state.TryGetValue("Command", out value) && value.Length > 0)
            {
                // The shell hosts the service: it prints the program's process id and waits for
                // it, so the process is gone as soon as the program ends.
                ProcessStartInfo psi = new ProcessStartInfo("/bin/sh", "-c \"exec </dev/null 2>/dev/null; " + value.Replace("\"", "\\\"") + " >/dev/null & echo $!; exec >/dev/null; wait\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                pid = int.Parse(Process.Start(psi).StandardOutput.ReadLine());
            }
            state["Status"] = "Running";
            state["ProcessId"] = pid.ToString();
            ServiceStates.Write(ServiceName, state);
            Refresh();
        }

        public void Stop()
        {
            Dictionary<string, string> state = ServiceStates.Read(ServiceName);
            if (ReadStatus() != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException("The service " + ServiceName + " has not been started.");
            }
            string value;
            if (state.TryGetValue("ProcessId", out value) && value != "0")
            {
                try
                {
                    using (Process process = Process.GetProcessById(int.Parse(value)))
                    {
                        process.Kill();
                    }
                    // The service is stopped once its process has ended (Mono finds a process
                    // while a handle to it is open, so each look closes its handle).
                    for (int i = 0; i < 100; i++)
                    {
                        Process.GetProcessById(int.Parse(value)).Dispose();
                        Thread.Sleep(50);
                    }
                }
                catch (ArgumentException)
                {
                }
            }
            state["Status"] = "Stopped";
            state["ProcessId"] = "0";
            ServiceStates.Write(ServiceName, state);
            Refresh();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime start = DateTime.UtcNow;
            while ((status = ReadStatus()) != desiredStatus)
            {
                if (timeout != TimeSpan.MaxValue && DateTime.UtcNow - start > timeout)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }

        private ServiceControllerStatus ReadStatus()
        {
            string value;
            if (ServiceStates.Read(ServiceName).TryGetValue("Status", out value))
            {
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), value);
            }
            return ServiceControllerStatus.Stopped;
        }
    }

    /// <summary>
    /// The service state files.
    /// </summary>
    public static class ServiceStates
    {
        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("SERVICE_STATE_DIR");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(ServiceStates).Assembly.Location)), "services");
                }
                return folder;
            }
        }

        public static IEnumerable<string> Names()
        {
            return Directory.Exists(Folder) ? Directory.GetFiles(Folder).Select(Path.GetFileName) : new string[0];
        }

        /// <summary>
        /// Throws InvalidOperationException when there is no such service.
        /// </summary>
        public static Dictionary<string, string> Read(string name)
        {
            string file = Path.Combine(Folder, name);
            if (!File.Exists(file))
            {
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'.", new Win32Exception(1060));
            }
            Dictionary<string, string> state = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    state[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return state;
        }

        public static void Write(string name, Dictionary<string, string> state)
        {
            File.WriteAllLines(Path.Combine(Folder, name), state.Select(pair => pair.Key + "=" + pair.Value).ToArray());
        }
    }
}
