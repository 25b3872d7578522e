namespace Novell.Talsario.CertificateActivator.Utils
{
    /// <summary>
    /// Addresses of the server's web services.
    /// </summary>
    public class ServiceUtil
    {
        /// <summary>
        /// The CA service of the server at hostPort ("host:port" or "host").
        /// </summary>
        public static string GetCAServiceURI(string hostPort)
        {
            return "https://" + hostPort + "/talsario-ca-service/";
        }
    }
}
