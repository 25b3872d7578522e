/*
 * Creates SOAP client proxies for the update web service, set up with UTF-8 encoding, a fixed
 * connection group, a 100-second timeout, an optional HTTP proxy and device credentials.
 * SoapCredentials supplies the device GUID as the user name, and a password that is read from the
 * DeviceData file and decrypted each time it is asked for. AddBasicAuthToRequest uses those same
 * credentials to add an explicit Basic Authorization header to a request.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Novell.Talsario.SystemUpdate.Utils;
using SystemUpdate.Logger;
using Novell.Talsario.Resolver;
using System.Xml.Serialization;

namespace Novell.Talsario.SystemUpdate.Utils
{
    class SoapUtil
    {
        private class SoapCredentials : ICredentials
        {
            public string Username
            {
                get { return SharedUtilities.GetDeviceGuid(); }
            }

            public string Password
            {
                get {
                    string credential = null;
                    try
                    {
                        // The password is read and decrypted again on every access; any exception
                        // yields a null password instead.
                        string Pbuf = SharedUtilities.ReadDataFromFile(DEVICE_DATA_FILE);
                        if (Pbuf != null)
                            credential = EncryptionUtil.DecryptString(Pbuf);
                    }
                    catch (Exception)
                    { }
                    return credential;
                }
            }

            public NetworkCredential GetCredential(Uri uri, string authType)
            {
                // Ignores uri and authType, so the same device credentials are offered to every
                // host and for every scheme.
                return new NetworkCredential(Username, Password);
            }
        }
        public const string HTTP_CONNECTION_GROUP = "system_update";
        /// <summary>
        /// Resolved once, when the class is first used, from BuildConfig.CONF_DIR.
        /// </summary>
        public static string DEVICE_DATA_FILE = BuildConfig.CONF_DIR + Path.DirectorySeparatorChar + "DeviceData";
        public static SoapHttpClientProtocol CreateProxy(string url, Type type, string httpProxy)
        {
            IWebProxy proxy = null;
        
            if (!string.IsNullOrEmpty(httpProxy))
            {
                try
                {
                    // A proxy string that cannot be parsed is ignored, and the client's Proxy is
                    // set to null.
                    ProxyCacheEntry entry = ProxyCacheEntry.CreateProxyObjFromString(httpProxy);
                    ICredentials credentials = null;
                    if (entry.username != "")
                    {
                        // An empty proxy user name means no proxy credentials, and an empty
                        // password becomes null. The true passed to WebProxy bypasses the proxy
                        // for local addresses.
                        credentials = new NetworkCredential(entry.username, (entry.password != "") ? entry.password : null);
                    }
                    proxy = new WebProxy(entry.uri, true, null, credentials);
                }
                catch(Exception)
                {
                }
            }

            // type must derive from SoapHttpClientProtocol and have a public parameterless
            // constructor, or the creation or cast throws.
            SoapHttpClientProtocol client = (SoapHttpClientProtocol)Activator.CreateInstance(type);
            client.PreAuthenticate = false;
            client.RequestEncoding = Encoding.UTF8;
            client.ConnectionGroupName = HTTP_CONNECTION_GROUP;
            client.UseDefaultCredentials = false;
            client.Credentials = new SoapCredentials();
            client.Url = url;
            // Timeout is in milliseconds, so 100000 is 100 seconds.
            client.Timeout = 100000;
            client.Proxy = proxy;
            return client;
        }
        public static WebRequest AddBasicAuthToRequest(SoapHttpClientProtocol proxy, WebRequest request)
        {
            try
            {
                // The cast succeeds only for clients whose Credentials are a SoapCredentials, as
                // set by CreateProxy. In any other case, or on any error, the request comes back
                // without the header.
                SoapCredentials credentials = (SoapCredentials)proxy.Credentials;
                string authInfo = credentials.Username + ":" + credentials.Password;
                // For example, user "abc" with password "xyz" gives "Basic YWJjOnh5eg==". A null
                // password adds nothing after the colon.
                string auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(authInfo));

                request.Headers.Add(Convert.ToString(HttpRequestHeader.Authorization), auth);
            }
            catch (Exception)
            {

            }
            return request;
        }
    }
}
