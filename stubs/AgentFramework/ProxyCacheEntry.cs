// Stand-in for the agent framework's proxy entry: a proxy address with its user and password, as
// the agent keeps it in its cache and passes it on as a string, "<ip>:<port>" or
// "<user>:<AES-encrypted password>@<uri>".
using System;

namespace Novell.Talsario
{
    [Serializable]
    public class ProxyCacheEntry
    {
        public string username = "";
        public string password = "";
        public string uri = "";

        public static ProxyCacheEntry CreateProxyObjFromString(string proxy)
        {
            ProxyCacheEntry entry = new ProxyCacheEntry();
            int at = proxy.LastIndexOf('@');
            if (at < 0)
            {
                entry.uri = proxy;
                return entry;
            }
            entry.uri = proxy.Substring(at + 1);
            string auth = proxy.Substring(0, at);
            int colon = auth.IndexOf(':');
            entry.username = colon < 0 ? auth : auth.Substring(0, colon);
            string encrypted = colon < 0 ? "" : auth.Substring(colon + 1);
            entry.password = encrypted.Length == 0 ? "" : EncryptionUtil.AESDecrypt(encrypted);
            return entry;
        }

        public string ConvertProxyToString()
        {
            if (string.IsNullOrEmpty(username))
            {
                return uri;
            }
            return username + ":" + (string.IsNullOrEmpty(password) ? "" : EncryptionUtil.AESEncrypt(password)) + "@" + uri;
        }
    }
}
