/*
 * Works out which HTTP proxy to use, as a string, by trying four sources in priority order and
 * stopping at the first that gives a value. An override file in the config directory wins; when
 * that file is absent, a cached PROXY_OVERRIDE entry is used instead. After that comes the
 * location proxy printed by running zac.exe with the cl argument, then the zone proxy list in the
 * cached PROXY_SETTING.xml, matched by whether this host's IPv4 address falls inside an entry's
 * CIDR range. Last comes the cached PROXY_DEFAULT entry. Each source catches its own exceptions
 * and returns null, so a failing source just hands over to the next.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Novell.Talsario.Resolver;
using System.Xml;
using System.Xml.Serialization;
using Novell.Talsario.SystemUpdate.Sqlite;
using Novell.Talsario.SystemUpdate.Core;

namespace Novell.Talsario.SystemUpdate.Utils
{
    class HttpProxyParser
    {
        /// <summary>
        /// Keys for proxy entries, which are looked up in ZenCache under the public user context.
        /// </summary>
        public const string PROXY_DEFAULT = "PROXY_DEFAULT";
        public const string PROXY_OVERRIDE = "PROXY_OVERRIDE";
        public const string PROXY_SETTING = "PROXY_SETTING";

        public string GetProxy()
        {
            string proxy = ParseProxy();
            return proxy;
        }

        /// <summary>
        /// When every source returns null there is no proxy, and GetProxy returns null as well.
        /// </summary>
        private string ParseProxy()
        {
            string locProxy = GetOverriddenProxy();

            if (locProxy == null)  // If no overridden proxy, check the zac config
                locProxy = GetLocationProxyConfig();

            if (locProxy == null)  // If no zac settting, use the proxy zone-config (from zws)
                locProxy = GetZoneProxyConfig();

            if (locProxy == null)  // If no zone config, use the normal proxy
                locProxy = GetDefaultProxyConfig();

            return locProxy;
        }

        private string GetOverriddenProxy()
        {
            string locProxy = null;
            string OverriddenProxyFile = Path.Combine(BuildConfig.CONF_DIR, "overridden_proxy");
            try
            {
                if(File.Exists(OverriddenProxyFile))
                {
                    locProxy = File.ReadAllText(OverriddenProxyFile);
                    string[] items = locProxy.Split('@');
                    if ((items != null) && (items.Length == 2))
                    {
                        locProxy = "";
                        string[] authortization = items[0].Split(':');
                        // A user part without exactly one colon is dropped, which leaves
                        // "@host:port". An empty password leaves "user:@host:port".
                        if (authortization.Length == 2)
                        {
                            locProxy += authortization[0] + ":";
                            if (!string.IsNullOrEmpty(authortization[1]))
                                locProxy += EncryptionUtil.AESEncrypt(EncryptionUtil.DecryptObfuscatedString(authortization[1]));
                        }
                        locProxy += "@" + items[1];
                    }
                }
                else
                {
                    // The cache is consulted only when the override file does not exist. A file
                    // that exists but is unusable never falls back to this entry.
                    ObjectCacheEntry entry = ZenCache.Instance.GetObject(PROXY_OVERRIDE, UserContext.PublicUser, new Type[] { typeof(ProxyCacheEntry) });
                    if (entry != null && entry.Value != null)
                    {
                        ProxyCacheEntry pce = (ProxyCacheEntry)entry.Value;
                        locProxy = pce.ConvertProxyToString();
                    }
                }
            }
            catch(Exception)
            { }
            return locProxy;
        }

        private string GetLocationProxyConfig()
        {
            string locProxy = null;

            string command = Path.Combine(BuildConfig.BINDIR, "zac.exe");
            string args = string.Format("cl");

            string host = null;  // cache the host
            string port = null;  // cache the port
            string output = null;

            try
            {
                SharedUtilities.ExecuteProcess(command, args, out output);

                if (output != null)
                {
                    output = output.Trim();
                    // On Windows, splitting on both newline characters leaves empty strings
                    // between CR and LF; the backward scans below step over them.
                    string[] lines = output.Split(System.Environment.NewLine.ToCharArray());

                    // ignore the last line: Launched command
                    int lastLine = lines.Length - 1;

                    // get the port line
                    int portLine = lastLine - 1;
                    for (; lines[portLine].Trim().Length == 0; portLine--)
                        ;  // intentional loop for
                    string portStr = lines[portLine];
                    // Keeps the text after the first colon. A line with no colon gives IndexOf -1,
                    // so the whole trimmed line is used.
                    port = portStr.Substring(portStr.IndexOf(":") + 1).Trim();

                    // get the host line
                    int hostLine = portLine - 1;
                    for (; lines[hostLine].Trim().Length == 0; hostLine--)
                        ;  // intentional loop for
                    string hostStr = lines[hostLine];
                    host = hostStr.Substring(hostStr.IndexOf(":") + 1).Trim();

                    // If the ip looks good.
                    if (!String.IsNullOrEmpty(host) && IsValidIP(host))
                    {
                        locProxy = host;
                        if (!String.IsNullOrEmpty(port) && IsValidPort(port))
                        {
                            locProxy += ":" + port;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // swallow this exception
            }
            return locProxy;
        }

        private string GetZoneProxyConfig()
        {
            string zoneProxy = null;

            string proxySettingFile = Path.Combine(Path.Combine(BuildConfig.CACHE_PATH, "settings"), "PROXY_SETTING.xml");

            try
            {
                if (File.Exists(proxySettingFile)) // make sure the file PROXY_SETTING.xml exists
                {
                    XmlDocument document = XPathUtil.getDocument(proxySettingFile);
                    XmlNode resultNode = XPathUtil.getNodeForExpression(document, "/ZENSettings");

                    // Deserializes the inner XML of the ZENSettings element as a ProxyList; any
                    // parse or lookup failure is caught below and gives null.
                    ProxyList proxyList = XmlUtil.DeSerializeXML(resultNode.InnerXml, typeof(ProxyList), new XmlSerializer(typeof(ProxyList))) as ProxyList;

                    // Entries are tried in file order and the first whose CIDR holds one of this
                    // host's addresses wins. Both branches break, and ":port" is added only when
                    // the entry has a port.
                    foreach (ProxyEntry proxyEntry in proxyList.ProxyEntry)
                    {
                        if ((null != proxyEntry) && IsCurrentAddressInEntryRange(proxyEntry.Cidr))
                        {
                            zoneProxy = proxyEntry.Address;
                            if (string.IsNullOrEmpty(proxyEntry.Port))
                            {
                                break;
                            }
                            else
                            {
                                zoneProxy += ":" + proxyEntry.Port;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // swallow this exception
            }

            return zoneProxy;
        }

        /// <summary>
        /// Last resort: the cached PROXY_DEFAULT entry, formatted by ProxyCacheEntry. A missing
        /// entry or any error gives null.
        /// </summary>
        private string GetDefaultProxyConfig()
        {
            string defaultProxy = null;
            try
            {
                ObjectCacheEntry entry = ZenCache.Instance.GetObject(PROXY_DEFAULT, UserContext.PublicUser, new Type[] { typeof(ProxyCacheEntry) });
                if (entry != null && entry.Value != null)
                {
                    ProxyCacheEntry pce = (ProxyCacheEntry)entry.Value;
                    defaultProxy = pce.ConvertProxyToString();
                }
            }
            catch (Exception )
            {
                // swallow this exception
            }
            return defaultProxy;
        }
        /// <summary>
        /// Needs exactly four dot-separated parts before IPAddress.TryParse runs, so only
        /// dotted-quad IPv4 text passes. For example, "10.1" or an IPv6 address is rejected even
        /// though TryParse alone would accept it.
        /// </summary>
        private static bool IsValidIP(string ipAddress)
        {
            bool isIPAddressValid = false;
            try
            {
                if (ipAddress != null)
                {
                    string[] parts = ipAddress.Split('.');
                    if (parts.Length == 4)
                    {
                        IPAddress ip = null;
                        isIPAddressValid = IPAddress.TryParse(ipAddress, out ip);
                    }
                }
            }
            catch (Exception)
            {
                isIPAddressValid = false;
            }
            return isIPAddressValid;
        }

        /// <summary>
        /// Valid means the text parses as a 32-bit integer, as "8080" does; null or "80a" return
        /// false.
        /// </summary>
        private static bool IsValidPort(string port)
        {
            bool isValid = false;
            try
            {
                if (port != null)
                {
                    Convert.ToInt32(port);
                    isValid = true;
                }
            }
            catch (Exception)
            {
                isValid = false;
            }
            return isValid;
        }

        public bool IsCurrentAddressInEntryRange(string cidr)
        {
            bool isAddrInRange = false;
            // Check to see if a non-empty entry is being passed in
            if (!String.IsNullOrEmpty(cidr))
            {
                int position = cidr.IndexOf("/");

                if (position > 0)
                {
                    string strIpAddress = cidr.Substring(0, position);
                    string strMask = cidr.Substring(position + 1);
                    isAddrInRange = IsAddressInRange(strIpAddress, strMask);
                }
            }
            return isAddrInRange;
        }

        private bool IsAddressInRange(string ipAddress, string mask)
        {
            bool isInRange = false;
            string hostName = Dns.GetHostName();
            // Resolves this machine's own addresses through DNS on every call. Only IPv4 addresses
            // are compared, and the loop returns true at the first one inside the subnet.
            IPAddress[] ipAddresses = Dns.GetHostAddresses(hostName);

            // Loop through the host IP addresses and see if one of them is in the subnet. 
            foreach (IPAddress ipaddress in ipAddresses)
            {
                // Currently ignoring non-IPv4 addresses
                if ((ipaddress.AddressFamily == AddressFamily.InterNetwork)
                    && SharedUtilities.IsAddressInRange(ipaddress.ToString(),ipAddress, mask))
                {
                    isInRange = true;
                    break;
                }
            }

            return isInRange;
        }
    }
}
