// Stand-in for WMI (Windows Management Instrumentation): the query the code makes,
// SELECT <properties> FROM Win32_Service [WHERE Name='<name>'], answered from the service states
// that the service control manager's stand-in (System.ServiceProcess) keeps. ProcessId comes as
// UInt32, 0 for a service that is not running, as WMI gives it.
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        /// <summary>
        /// Only Win32_Service, with at most WHERE Name='...', is understood here; any other query
        /// throws, while real WMI answers any WQL class.
        /// </summary>
        private static readonly Regex Query = new Regex(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+Win32_Service(\s+WHERE\s+Name\s*=\s*'(?<name>(\\.|[^'\\])*)')?\s*$", RegexOptions.IgnoreCase);

        private string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Query.Match(queryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query " + queryString);
            }
            List<ManagementObject> found = new List<ManagementObject>();
            string name = Regex.Unescape(match.Groups["name"].Value);
            foreach (string service in ServiceStates.Names())
            {
                if (match.Groups["name"].Success && !service.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Dictionary<string, string> state = ServiceStates.Read(service);
                string value;
                ManagementObject row = new ManagementObject();
                row.properties["Name"] = service;
                row.properties["State"] = state.TryGetValue("Status", out value) ? value : "Stopped";
                row.properties["ProcessId"] = state.TryGetValue("ProcessId", out value) ? UInt32.Parse(value) : 0u;
                found.Add(row);
            }
            return new ManagementObjectCollection(found);
        }
    }

    public class ManagementObject
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property that was never set throws KeyNotFoundException in this stub;
            // System.Management throws ManagementException.
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }
}
