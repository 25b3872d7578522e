/*
 * Helpers for SOAP calls: building a configured client proxy for a given proxy type and URL, and
 * adding a Basic Authorization header to a request.
 */
using System;
using System.Text;
using System.Net;
using System.Web.Services.Protocols;

namespace Novell.Talsario.SystemUpdate.StandaloneUpdater
{
	public class HttpHandler
	{
		/// <summary>
		/// 100000 ms is 100 seconds.
		/// </summary>
		private const int SOAP_TIMEOUT = 100000; // in milliseconds
		
		public static SoapHttpClientProtocol CreateProxy(string url, Type type)
		{
			// The type must derive from SoapHttpClientProtocol and have a public parameterless
			// constructor, or creation or the cast throws.
			SoapHttpClientProtocol p = (SoapHttpClientProtocol)Activator.CreateInstance(type);

			p.PreAuthenticate = false;
			p.RequestEncoding = Encoding.UTF8;
			p.UseDefaultCredentials = false;

			p.Url = url;

			p.Proxy = WebProxy.Instance.GetProxy();
			p.Timeout = SOAP_TIMEOUT;
			return p;			
		}

		public static WebRequest AddBasicAuthToRequest(SoapHttpClientProtocol proxy, WebRequest request)
		{
			// Any exception while building or adding the header is swallowed, and the same request
			// object is returned.
			try
			{
				string username = string.Empty;
				string password = string.Empty;

				string usernameAndPassword = username + ":" + password;
				string encoded = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(usernameAndPassword));
				request.Headers.Add(Convert.ToString(HttpRequestHeader.Authorization), encoded);
			}
			catch (Exception)
			{
			}
			return request;
		}
	}
}
