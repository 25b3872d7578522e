using System;
using System.Security.Cryptography.X509Certificates;


namespace Novell.Talsario.SystemUpdate.Utils
{
    /// <summary>
    /// Exception type for calling ServicePointManager.ServerCertificateValidationCallback certificate configuration methods.
    /// Filters which exceptions are thrown for the application layer to receive.
    /// </summary>
    class CertificateConfigureException : Exception
    {
        /// <summary>
        /// This type is internal, so only this assembly can throw it; callers elsewhere see it only
        /// as Exception.
        /// </summary>
        public CertificateConfigureException(String message)
            : base(message)
        { }
    }   // END Class
}   // END Namespace
