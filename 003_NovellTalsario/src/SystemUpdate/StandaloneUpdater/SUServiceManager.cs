/*
 * Finds a reachable system-update web service. A lazily created singleton loads candidate server
 * addresses from closest_servers.txt in the update directory, and the command line may replace
 * that list. GetSystemUpdateService appends the service path to each address, skips those recorded
 * as bad, pings the rest in order and returns the first that answers. Failed servers are
 * remembered in a static list for the rest of the process. WebProxy holds the proxy settings from
 * the command line.
 */
using System;
using System.Collections.Generic;
using System.Web.Services.Protocols;
using System.IO;
using Novell.Talsario.SystemUpdateService.Wsdl;
using Novell.Talsario.SystemUpdate.Utils;
using System.Net;

namespace Novell.Talsario.SystemUpdate.StandaloneUpdater
{
    public class SUServiceManager
    {
        /// <summary>
        /// Double-checked locking. The lock is taken only while no instance exists, and the second
        /// null test stops two threads that both saw null from each building one.
        /// </summary>
        public static SUServiceManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new SUServiceManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Clears and refills the list rather than extending it, so servers read from the file are
        /// no longer tried.
        /// </summary>
        public void OverrideClosestServers(string[] uris)
        {
            Logger.GeneralDebugMessage("Overriding the closeset servers with uri: ");
            foreach (var uri in uris)
            {
                Logger.GeneralDebugMessage(uri);
            }

            if (closestServersIP != null)
            {
                closestServersIP.Clear();
                foreach (var uri in uris)
                {
                    closestServersIP.Add(uri);
                }
            }
            else
            {
                closestServersIP = new List<string>();
                foreach (var uri in uris)
                {
                    closestServersIP.Add(uri);
                }
            }
        }

        /// <summary>
        /// The initializer runs before the constructor, so the list stays empty when the server
        /// file is missing.
        /// </summary>
        private List<string> closestServersIP = new List<string>();

        private SUServiceManager()
        {
            GetClosestServerFromFile();
        }

        private void GetClosestServerFromFile()
        {
            string filePath = GetClosestServerFilePath();
            if (!String.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                // Each line of the file becomes one server entry, kept in file order, which is the
                // order in which servers are tried.
                closestServersIP = new List<string>(File.ReadAllLines(filePath));
            }
            else
            {
                Logger.GeneralDebugMessage(string.Format("Could not find closest server file {0}", filePath));
            }
        }

        private string GetClosestServerFilePath()
        {
            string closestServerFile = StandaloneUpdater.GetUpdateDir();
            closestServerFile = Path.Combine(closestServerFile, "closest_servers.txt");
            return closestServerFile;
        }


        #region Injecting Backwards compatibility
        
        /// <summary>
        /// Connect to ZCM systemupdate service
        /// </summary>
        /// <returns></returns>
        public SystemUpdateServiceService GetSystemUpdateService()
        {
            SystemUpdateServiceService sus = null;

            bool connectionEstablished = false;
          
            // This sets the callback for the whole process, so every later HTTPS connection in it
            // is validated by SUCertManager, not only this service.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = SUCertManager.GetCertValidationCallback();

            foreach (string closestServer in closestServersIP)
            {
                string uri = GetFullUriForSU(closestServer);

                // Uris that failed earlier in the process are skipped without another connection
                // attempt.
                if (uri != null && !IsUriBad(uri))
                {
                    Logger.GeneralDebugMessage("trying uri: " + uri);

                    try
                    {
                        sus = (SystemUpdateServiceService)SoapUtil.CreateProxy(uri,
                            typeof(SystemUpdateServiceService),StandaloneUpdater.HttpProxy);
                        // A proxy given on the command line (proxy=, username=, password=) comes first.
                        if (WebProxy.Instance.Uri != null) sus.Proxy = WebProxy.Instance.GetProxy();
                       
                        Logger.GeneralDebugMessage("attempting to ping the service to validate its up");
                        // Creating the proxy does not contact the server; the ping does. An
                        // unreachable server therefore fails here, and the catch marks it bad.
                        sus.ping("p");
                        connectionEstablished = true;
                        break;                        
                    }
                    catch (Exception e)
                    {
                        // Recorded in the static list so that later calls skip this uri as well.
                        MarkUriBad(uri);
                        Logger.GeneralDebugMessage("Could not ping service. Exception: " + e.ToString());
                        Logger.DumpDebugException(e, "Unable to contact system-update service on " + uri, new object[0], null);                        
                        continue;
                    }
                }
                else
                    Logger.GeneralDebugMessage("no uri to try");

            }

            // The flag is checked because sus can still hold a proxy whose ping failed. Null is
            // returned when no server answered, including when the list is empty.
            if (connectionEstablished)
                return sus;
            else
                return null;
        }
        
        //List of boom server that are currently resulting in web exceptions
        static private List<string> badServerIPs = new List<string>();

        /// <summary>
        /// The Contains check keeps each uri in the list only once.
        /// </summary>
        public void MarkUriBad(string uri)
        {
            if (!badServerIPs.Contains(uri))
                badServerIPs.Add(uri);
        }


        /// <summary>
        /// Our device can have multiple IPs - so sometimes the connections to one uri are
        /// failing while connections to the other uri are successful.
        /// </summary>
        /// <param name="serverUri">server uri to test</param>
        /// <returns></returns>
        private bool IsUriBad(string serverUri)
        {
          string serviceSpecificUri = null;
          
          // format: http://[ip]:[port]/talsario-systemupdate

          int lastColon = serverUri.LastIndexOf(':');
          if (lastColon > 7) //7 is the length of "colon slash slash"
          {
            int secondLastSlash = serverUri.IndexOf(@"/talsario-systemupdate/");
            serviceSpecificUri = serverUri.ToLower();
            serviceSpecificUri = serviceSpecificUri.Remove(lastColon,
                secondLastSlash - lastColon);
          }
          else
          {
            serviceSpecificUri = serverUri;
          }

          // The result depends only on whether the full uri, exactly as passed, is in the bad
          // list.
          if (badServerIPs.Contains(serverUri))
            return true;

          return false;
        }

        /// <summary>
        /// Both "srv" and "srv/" become "srv/talsario-systemupdate/".
        /// </summary>
        private string GetFullUriForSU(string uri)
        {
            if (uri.EndsWith("/"))
                return uri + "talsario-systemupdate/";
            else
               return uri + "/talsario-systemupdate/";
        }
        #endregion

        static SUServiceManager _instance = null;
        static object _instanceLock = new object();
    }

    /// <summary>
    /// Lazily created singleton holding the proxy address and credentials set from the command
    /// line; GetProxy turns them into an IWebProxy.
    /// </summary>
    public class WebProxy
    {
        private WebProxy(){}

        internal static WebProxy Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new WebProxy();
                        }
                    }
                }
                return _instance;
            }
        }

        public IWebProxy GetProxy()
        {
            IWebProxy proxy = null;
            // Returns null when no uri was set. GetSystemUpdateService replaces the default proxy
            // only when Uri is non-null.
            if (!String.IsNullOrEmpty(uri))
            {
                ICredentials creds = null;
                // Credentials are attached only when a user name is given; a password on its own
                // is ignored.
                if (!String.IsNullOrEmpty(username))
                {
                    creds = new NetworkCredential(username, String.IsNullOrEmpty(username) ? null : password);
                }
                // The true argument bypasses the proxy for local addresses, and no bypass list is
                // given.
                proxy = new System.Net.WebProxy(uri, true, null, creds);
            }

            return proxy;
        }

        public string Uri
        {
            get { return uri; }
            set { uri = value; }
        }

        string uri;

        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        string password;
        string username;

        static object _instanceLock = new object();
        static WebProxy _instance = null;
    }
}
