/*
 * Turns command-line tokens into static settings for the certificate activator.
 * LoadCommandLineArgs pairs each flag with its following value in the shared Arguments dictionary.
 * ParseArgs then checks the required flags and fills the static properties through the private
 * Parse helpers in a fixed order, throwing CertificateActivatorException on missing or invalid
 * input. As a side effect, host lists are registered with CertManager, and ParseArgs fails unless
 * ServerURI ends up non-empty. All state is static, so LoadCommandLineArgs must run before
 * CheckSilentInstall and ParseArgs, and CheckSilentInstall before ParseArgs so that Usage sees the
 * final SilentInstall value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Novell.Talsario.SystemUpdate;
using Novell.Talsario.SystemUpdate.Utils;

namespace Novell.Talsario.CertificateActivator
{
    /// <summary>
    /// Class to parse the command line arguments
    /// </summary>
    public class ArgumentParser
	{
        /// <summary>
        /// Dictionary to hold the command line arguments
        /// </summary>
        public static StringDictionary Arguments = new StringDictionary();

        private static CertificateActivatorLogger logger = null;

        /// <summary>
        /// Filled either by ParseAltHostNames (from -a) or by ParseHostnames (from -h); ParseArgs
        /// throws if it is still null or empty after both.
        /// </summary>
        private static List<string> _serverURI = null;
        private static string _updateGuid = null;
        /// <summary>
        /// Starts as true and is only ever cleared, by CheckSilentInstall when -s is absent, so
        /// Usage output is passed a false display flag until that call runs.
        /// </summary>
        private static bool _silentInstall = true;
        private static string _caType = null;
        private static string _remintType = null;
        private static bool _isCAExpired = false;
        private static bool _certificateCheck = false;
        private static string _remintMode = null;
        /// <summary>
        /// Stays empty unless satellite mode supplies a usable -cn value.
        /// </summary>
        private static string _caCommonName = "";

        private static string _httpProxy = null;
        /// <summary>
        /// Gets/Sets silent install
        /// </summary>
        public static bool SilentInstall
        {
            get
            {
                return _silentInstall;
            }
            set
            {
                _silentInstall = value;
            }
        }

        /// <summary>
        /// Gets/Sets the content update Guid
        /// </summary>
        public static string UpdateGuid
        {
            get
            {
                return _updateGuid;
            }
            set
            {
                _updateGuid = value;
            }
        }

        /// <summary>
        /// Gets/Sets the CA Type for the CA chain to be created
        /// </summary>
        public static string CAType
        {
            get
            {
                return _caType;
            }
            set
            {
                _caType = value;
            }
        }

        /// <summary>
        /// Gets/Sets the Reminting type for the CA chain to be created
        /// </summary>
        public static string RemintType
        {
            get
            {
                return _remintType;
            }
            set
            {
                _remintType = value;
            }
        }

        /// <summary>
        /// Gets/Sets is CA certificate Expired
        /// </summary>
        public static bool IsCAExpired
        {
            get
            {
                return _isCAExpired;
            }
            set
            {
                _isCAExpired = value;
            }
        }

        /// <summary>
        /// Gets/Sets common name for CA certificate
        /// </summary>
        public static string CaCommonName
        {
            get
            {
                return _caCommonName;
            }
            set
            {
                _caCommonName = value;
            }
        }       

        /// <summary>
        /// Gets/Sets the certificate check only
        /// </summary>
        public static bool CertificateCheck
        {
            get
            {
                return _certificateCheck;
            }
            set
            {
                _certificateCheck = value;
            }
        }

        /// <summary>
        /// Gets/Sets HttpProxy
        /// </summary>
        public static string HttpProxy
        {
            get
            {
                return _httpProxy;
            }
            set
            {
                _httpProxy = value;
            }
        }

        /// <summary>
        /// Gets/Sets the server URI
        /// </summary>
        public static List<string> ServerURI
        {
            get
            {
                return _serverURI;
            }
            set
            {
                _serverURI = value;
            }
        }

        /// <summary>
        /// Gets/Sets the Remint Mode
        /// </summary>
        public static string RemintMode
        {
            get
            {
                return _remintMode;
            }
            set
            {
                _remintMode = value;
            }
        }

        /// <summary>
        /// Method to load the command-line arguments
        /// </summary>
        /// <param name="args">args obtained from the command-line</param>
        public static void LoadCommandLineArgs(string[] args)
        {
	        // StringDictionary keys are case-insensitive and Add throws on a duplicate key, so
	        // repeating a flag (or calling this twice with the same flag) raises
	        // ArgumentException.
	        for(int i = 0 ; i < args.Length ; i++)
	        {	
				// A token is a bare switch when it is last or the next token starts with "-".
				// Example: "-g abc -s -h x;y" gives -g=abc, -s=null, -h="x;y". Any value that
				// itself begins with "-" is therefore read as a separate flag.
				if( ( i+1 == args.Length ) || args[ i+ 1 ].StartsWith( "-" ) )
				{
					Arguments.Add(args[i], null);
				}
				else
				{
					// The pre-increment consumes the value token so the loop resumes at the next
					// flag.
					Arguments.Add(args[i], args[++i]);
				}
	        }	
        }

        /// <summary>
        /// Method to parse the command line aruments
        /// </summary>
        public static void ParseArgs()
        {
            // --help always ends parsing with an exception after printing usage, even when other
            // arguments are valid.
            if (Arguments.ContainsKey("--help"))
            {
                Usage();
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_MISSING_ARGS_DISPLAY_HELP, "Specify command line arguments");
            }

            // -g is mandatory and must carry a value; ParseGuid relies on this check having
            // passed.
            if (!Arguments.ContainsKey("-g") || string.IsNullOrEmpty(Arguments["-g"]))
            {
                Usage();
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_MISSING_COMMAND_LINE_ARGS, "Specify the certificate update guid as command line argument");
            }

            // In satellite mode at least one of -h, -a or -catype must be present, and an external
            // CA type additionally requires the -rmode flag, whose value ParseCAType later checks
            // for emptiness.
            if (CertificateActivator.IsAuthSatellite)
            {
                if (!Arguments.ContainsKey("-h") && !Arguments.ContainsKey("-a") && !Arguments.ContainsKey("-catype"))
                {
                    Usage();
                    throw new CertificateActivatorException(CertificateActivatorException.ERROR_MISSING_COMMAND_LINE_ARGS, "Specify command line arguments");
                }
                // A missing -catype yields a null lookup, which simply compares unequal here.
                if (CertificateConstants.CA_TYPE_EXTERNAL.Equals(Arguments["-catype"], StringComparison.OrdinalIgnoreCase)) 
                {
                    if (!Arguments.ContainsKey("-rmode"))
                    {
                        Usage();
                        throw new CertificateActivatorException(CertificateActivatorException.ERROR_MISSING_COMMAND_LINE_ARGS, "Specify command line argument -rmode");
                    }
                }
            }

            // parse update guid
            ParseGuid();

            // The boolean and remint helpers run before host parsing, so a bad -caexpired or null
            // -reminttype stops parsing before any host is registered with CertManager.
            ParseCAExpired();

            ParseRemintType();

            // Parse http proxy
            ParseHttpProxy();

            // Alternate host parsing errors are only logged, letting the -h path below act as a
            // fallback.
            try
            {
                // Parse Atlernate hostnames in alt host names provider
                ParseAltHostNames();
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Failed to parse Alternate hostnames: " + e.Message);
            }

            // Use old parser if hostnames not provided using a.
            if (ServerURI == null || ServerURI.Count == 0)
            {
                // Runs only when -a produced nothing, so -a takes precedence over -h when both are
                // given.
                ParseHostnames();
            }

            // if hostname/ipaddress/http proxy not parsed propery throw exception
            if (ServerURI == null || ServerURI.Count == 0)
            {
                // Covers both the case where neither -a nor -h was given and the case where every
                // entry failed to parse.
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_MISSING_COMMAND_LINE_ARGS, "Unable to parse commandline arguments to retrieve server uri");
            }            

            // Parse certificate check
            ParseCertificateCheck();

            // These options are read only in this mode. Otherwise CAType, RemintMode and
            // CaCommonName keep their defaults.
            if (CertificateActivator.IsAuthSatellite)
            {
                // parse cert type
                ParseCAType();

                //parse ca common name
                ParseCACommonName();

            }            
        }

        private static void ParseAltHostNames()
        {
            if (Arguments.ContainsKey("-a"))
            {
                string param = Arguments["-a"];
                if (string.IsNullOrEmpty(param))
                {
                    throw new CertificateActivatorException(CertificateActivatorException.ERROR_MISSING_COMMAND_LINE_ARGS, "Alternate hostnames argument value missing");
                }

                // A trailing ";" yields an empty entry that has no "[" and therefore fails inside
                // the per-entry try, where it is logged and skipped.
                string[] hostOfAltHostNames = param.Split(';');

                List<string> requestedUriList = new List<string>();

                foreach (string requestedUri in hostOfAltHostNames)
                {
                    try
                    {
                        // IndexOf returns -1 when "[" is absent, making the Substring below throw;
                        // the catch logs it and moves to the next entry.
                        int indexOfOpenBracket = requestedUri.IndexOf('[');
                        string host = requestedUri.Substring(0, indexOfOpenBracket);
                        // An entry starting with "[" has an empty host and is skipped silently.
                        if (string.IsNullOrEmpty(host))
                        {
                            continue;
                        }
                        // The length subtracts the host and both brackets, which assumes the entry
                        // ends with the closing "]". For the 27-character example above: 27 - 3 -
                        // 2 = 22 characters starting after "[".
                        string altHostnameArray = requestedUri.Substring(indexOfOpenBracket + 1, requestedUri.Length - host.Length - 2);
                        if (!string.IsNullOrEmpty(altHostnameArray))
                        {
                            string[] hostnames = altHostnameArray.Split(',');
                            if (hostnames != null && hostnames.Length > 0)
                            {
                                List<string> hostListToAdd = new List<string>();
                                foreach(string hostname in hostnames)
                                {
                                    if (hostname.Contains(":"))
                                    {
                                        // Only the part before the first ":" is kept for the
                                        // alternate name list, so names are registered without
                                        // ports.
                                        hostListToAdd.Add(hostname.Substring(0, hostname.IndexOf(":")).ToLower());
                                    }
                                    else
                                    {
                                        hostListToAdd.Add(hostname.ToLower());
                                    }
                                }
                                CertManager.AddToAltHostNames(hostListToAdd.ToArray(), host.ToLower());
                                // The raw names, ports included, are what become server URIs.
                                requestedUriList.AddRange(hostnames);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Failed to parse alternate hostname: " + requestedUri + ". Error: " + e.Message);
                    }
                }
                // Assigned even when empty; ParseArgs then treats an empty list as "fall back to
                // -h".
                ServerURI = requestedUriList;
            }
        }

        private static void ParseGuid()
        {
            if (Arguments.ContainsKey("-g"))
            {
                string udpateGuid = Arguments["-g"];

                // Rejects a GUID that SharedUtilities does not recognise as a certificate update;
                // the value was already checked as non-empty in ParseArgs.
                if (!SharedUtilities.IsCertificateUpdate(udpateGuid))
                {
                    Usage();
                    throw new CertificateActivatorException(CertificateActivatorException.ERROR_INVALID_UPDATE_GUID, "The update GUID specified is not a certificate update GUID");
                }

                UpdateGuid = udpateGuid;
            }
        }

        private static void ParseCAExpired()
        {
            if (Arguments.ContainsKey("-caexpired"))
            {
                string strCaExpired = Arguments["-caexpired"];
                if (strCaExpired != null)
                {
                    // Boolean.Parse accepts "true" or "false" in any case; any other text throws
                    // FormatException, which is not caught here and leaves ParseArgs.
                    IsCAExpired = Boolean.Parse(strCaExpired);
                }
                else
                {
                    // Reached when -caexpired is given as a bare switch with no value.
                    throw new CertificateActivatorException(CertificateActivatorException.ERROR_INVALID_ISCAEXPIRED, "The specified caexpired argument has null value");
                }
            }
        }

        private static void ParseRemintType()
        {
            if (Arguments.ContainsKey("-reminttype"))
            {
                string strReminttype = Arguments["-reminttype"];
                if (strReminttype != null)
                {
                    // Any non-null text is accepted; no set of allowed values is enforced here.
                    RemintType = strReminttype;
                }
                else
                {
                    // Reached when -reminttype is given as a bare switch with no value.
                    throw new CertificateActivatorException(CertificateActivatorException.ERROR_INVALID_REMINTTYPE, "The specified reminttype argument has null value");
                }
            }
        }

        private static void ParseCertificateCheck()
        {
            if (Arguments.ContainsKey("-checkcert"))
            {
               // A presence-only flag: any value following -checkcert is ignored.
               CertificateCheck = true;
            }
        }


        private static void ParseHttpProxy()
        {
            if (Arguments.ContainsKey("-p"))
            {
                // The -p value is stored in HttpProxy as given, with no parsing into host and
                // port.
                string port = Arguments["-p"];
                if (!port.Equals(CertificateConstants.PROXY_NOT_CONFIGURED, StringComparison.OrdinalIgnoreCase))
                {
                    // The data is not appended to proxy if there is no configured http proxy
                    // and the proxy string passed in the command line will have 
                    // "Not Configured" value which needs to be handled.
                    HttpProxy = port;
                }
            }
            else
            {
                // When -p is absent, the proxy setting comes from HttpProxyParser instead of the
                // command line.
                HttpProxyParser proxyParser = new HttpProxyParser();
                HttpProxy = proxyParser.GetProxy();
            }
        }

        /// <summary>
        /// Called only in satellite mode. Accepts only the internal or external type names
        /// (case-insensitive) and stores the text exactly as typed.
        /// </summary>
        private static void ParseCAType()
        {
            if (Arguments.ContainsKey("-catype"))
            {
                string catype = Arguments["-catype"];
                if (CertificateConstants.CA_TYPE_INTERNAL.Equals(catype, StringComparison.OrdinalIgnoreCase) ||
                    CertificateConstants.CA_TYPE_EXTERNAL.Equals(catype, StringComparison.OrdinalIgnoreCase))
                {
                    CAType = catype;
                }
                else
                {
                    // Also reached when -catype is a bare switch, because a null value matches
                    // neither constant.
                    throw new CertificateActivatorException(CertificateActivatorException.ERROR_MISSING_COMMAND_LINE_ARGS, "Unkown Certificate Authority type provided");
                }

                if (CertificateConstants.CA_TYPE_EXTERNAL.Equals(catype, StringComparison.OrdinalIgnoreCase))
                {
                    // ParseArgs only checked that -rmode is present, so a bare -rmode switch gives
                    // null here and is rejected.
                    string rmode = Arguments["-rmode"];
                    if (string.IsNullOrEmpty(rmode))
                    {
                        throw new CertificateActivatorException(CertificateActivatorException.ERROR_MISSING_COMMAND_LINE_ARGS, "Remint mode is not specified");
                    }

                    RemintMode = rmode;
                }
            }
        }

        /// <summary>
        /// Called only in satellite mode; a missing value or the literal text "null" (any case)
        /// leaves CaCommonName at its empty default.
        /// </summary>
        private static void ParseCACommonName()
        {
            if (Arguments.ContainsKey("-cn"))
            {
                string caCommonName = Arguments["-cn"];
                if (caCommonName != null && !"null".Equals(caCommonName, StringComparison.OrdinalIgnoreCase))
                {
                    // Every occurrence of the delimiter becomes a space, so a common name with
                    // spaces can arrive as a single token.
                    if (caCommonName.Contains(CertificateActivatorConstants.COMMANDLINE_DELIMITER))
                    {
                        caCommonName = caCommonName.Replace(CertificateActivatorConstants.COMMANDLINE_DELIMITER, " ");
                    }

                    CaCommonName = caCommonName;
                }
            }
        }

        private static void ParseHostnames()
        {
            if (Arguments.ContainsKey("-h"))
            {
                string param = Arguments["-h"];
                if (string.IsNullOrEmpty(param))
                {
                    Usage();
                    throw new CertificateActivatorException(CertificateActivatorException.ERROR_MISSING_COMMAND_LINE_ARGS, "Hostname argument value missing");
                }

                string[] hostnamesList = param.Split(';');
                if (hostnamesList != null && hostnamesList.Length > 0)
                {
                    // The first entry, lowercased, is the key the whole list is registered under,
                    // and registration happens before any port is appended.
                    CertManager.AddToAltHostNames(hostnamesList, hostnamesList[0].ToLower());

                    // Unlike ParseHttpProxy, this reads -p directly and treats it as a port
                    // appended to every host; an empty value or the not-configured marker leaves
                    // the hosts without a port.
                    if (Arguments.ContainsKey("-p"))
                    {
                        string port = Arguments["-p"];
                        if (!string.IsNullOrEmpty(port) && !port.Equals(CertificateConstants.PROXY_NOT_CONFIGURED, StringComparison.OrdinalIgnoreCase))
                        {
                            hostnamesList = Array.ConvertAll(hostnamesList, delegate(string baseUri)
                            {
                                return baseUri + ":" + port;
                            });
                        }
                    }
                    ServerURI = new List<string>(hostnamesList);
                }
                else
                {
                    Usage();
                    throw new CertificateActivatorException(CertificateActivatorException.ERROR_MISSING_COMMAND_LINE_ARGS, "Hostname argument value missing");
                }
            }
            
        }

        /// <summary>
        /// Each line is logged with !SilentInstall as the final argument, so its effect depends on
        /// whether CheckSilentInstall has already run.
        /// </summary>
        private static void Usage()
        {
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Usage: CertificateActivator.exe (-g <certificate_update_guid>) (-h <hostname_list>) [p <https_port>]", !SilentInstall);
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "", !SilentInstall);
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "-g <certificate_update_guid> : TalsaRio Certificate Update Guid", !SilentInstall);
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "", !SilentInstall);
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "-h <hostname_list>           : semicolon separated list of hostname/IP addresses of the TalsaRio server to be contacted during certificate activation. The <hostname_list> should specify the fully qualified domain name of the server, followed by optional IP addresses of the server", !SilentInstall);
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "", !SilentInstall);
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "-p <https_port>              : Optional argument to specify the https port of the server. If this argument is not entered the https port defaults to 443", !SilentInstall);
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "", !SilentInstall);
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "For example, CertificateActivator.exe -g 5000000000fc50000000201408261026 -h server1.example;10.80.1.1 -p 444", !SilentInstall);
        }

        /// <summary>
        /// Method to check for silent install
        /// </summary>
        public static bool CheckSilentInstall()
        {
            // Only clears the flag: with -s absent SilentInstall becomes false, and with -s
            // present it keeps its current value, true by default.
            if (!Arguments.ContainsKey("-s"))
            {
                SilentInstall = false;
            }

            return SilentInstall;
        }
    }
}
