/*
 * Applies the updater's command-line arguments to shared state. Key=value pairs set the WebProxy
 * singleton's address and credentials or replace SUServiceManager's server list. Dash flags turn
 * off the message box or register an extra accepted CA certificate. Arguments are handled left to
 * right, and an unknown or malformed argument throws, leaving the earlier ones already applied.
 */
using System;

namespace Novell.Talsario.SystemUpdate.StandaloneUpdater
{
    class CommandLineArgurmentsParser
    {
        public static void ParseArgs(string[] args)
        {
            Logger.GeneralDebugMessage("Parse arguments called");

            if (args.Length < 1)
                return;

            const string proxyArg = "proxy";
            const string userNameArg = "username";
            const string passwordArg = "password";
            const string ipAddressArg = "server";

            for (int counter = 0; counter < args.Length; counter++)
            {
                string currArg = args[counter];
                // A count of 2 cuts only at the first '=', so a value may itself contain '='. An
                // argument with no '=' gives a single part and falls through to the flag branch.
                string[] split = currArg.Split(new char[] { '=' }, 2);
                if (split.Length == 2)
                {							
                    string argument = split[0];
                    string value = split[1];

                    // This key is matched with StartsWith, so any key beginning with "proxy" in
                    // any case sets the proxy. The other keys must match exactly, ignoring case.
                    if (argument.StartsWith(proxyArg, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (IsAddressValid(value))
                        {
                            Logger.GeneralDebugMessage(String.Format("Setting proxy to address {0}", value));
                            // Stored on the WebProxy singleton; GetSystemUpdateService reads it
                            // later when it builds the SOAP proxy.
                            WebProxy.Instance.Uri = value;
                        }
                        else
                        {
                            // The exception propagates out of ParseArgs, so the remaining
                            // arguments are not processed.
                            throw new Exception("Invalid proxy uri");
                        }
                    }
                    else if (argument.Equals(userNameArg, StringComparison.InvariantCultureIgnoreCase))
                    {
                        WebProxy.Instance.Username = value;
                    }
                    else if (argument.Equals(passwordArg, StringComparison.InvariantCultureIgnoreCase))
                    {
                        WebProxy.Instance.Password = value;
                    }
                    else if (argument.Equals(ipAddressArg,StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (value != null)
                        {
                            // For example, server=a,b replaces the closest-server list with "a"
                            // and "b". GetFullUriForSU later appends the service path to each
                            // entry.
                            string[] uris = value.Split(',');
                            SUServiceManager.Instance.OverrideClosestServers(uris);
                        }
                    }	
                }
                else 
                {
                    if (currArg.StartsWith("-"))
                    {
                        string realArg = currArg.Substring(1);
                        switch (realArg)
                        {
                            case "B":
                                StandaloneUpdater.showMessageBox = false;
                                break;
                            case "a":
                                // -a consumes the following argument as the path of a certificate
                                // file; the pre-increment makes the loop skip over it.
                                string certToAccept = args[++counter];
                                SUCertManager.AddAcceptableCACertificate(certToAccept);
                                break;
                            default:
                                throw new Exception(String.Format("Invalid argument {0} passed",currArg));
                        }
                    }
                    else
                    {
                        throw new Exception (String.Format("Invalid argument {0} passed",currArg));
                    }
                }
            }
        }

        /// <summary>
        /// Accepts an address only when it contains a colon followed by text that long.Parse
        /// accepts. "proxy1:8080" passes, while "proxy1", "proxy1:" and "proxy1:abc" fail. The
        /// parse exception is swallowed, so it only yields false.
        /// </summary>
        private static bool IsAddressValid(string address)
        {
            bool isValid = false;
            if (!String.IsNullOrEmpty(address))
            {
                int portSeparatorIndex = address.IndexOf(":");
                if (portSeparatorIndex != -1 && portSeparatorIndex < address.Length)
                {
                    string portString = address.Substring(portSeparatorIndex + 1);
                    address = address.Substring(0, portSeparatorIndex);
                    try
                    {
                        long port = long.Parse(portString);                        
                        isValid = true;
                    }
                    catch (Exception)
                    {                        
                    }                    
                }
            }

            return isValid;
        }
    }
}
