using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate.Utils;
using System;

namespace Novell.Talsario.CertificateActivator
{
    /// <summary>
    /// Implements ICertActivator for the imaging satellite, with no validation, cleanup or rollback
    /// work. Activate copies the CA certificate from the remint-repo folder under PREFIX into
    /// CONF_DIR/security, overwriting any existing copy, and then stops and starts the preboot
    /// service.
    /// </summary>
    class ImagingSatelliteActivator : ICertActivator
    {
        //No checks, no validations.
        public void Validate(string commonName, ActivationData data)
        
        {
        }

        /// <summary>
        /// Returns true even when the copy failed, because DumpCACertificate logs its errors
        /// instead of throwing; exceptions from stopping or starting the service are not caught
        /// here.
        /// </summary>
        public bool Activate(ActivationData data)
        {
            DumpCACertificate();
            RestartImagingService();
            return true;
        }

        public bool Cleanup()
        {
            // nothing to cleanup here
            return true;
        }

        public bool Rollback(ActivationData data)
        {
            // nothing to rollback here
            return true;
        }

        private void RestartImagingService()
        {
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Restarting Novell TalsaRio Preboot Service");
            CertificateActivator.StopService(CertificateConstants.PB_SERVICE);
            CertificateActivator.StartService(CertificateConstants.PB_SERVICE);
        }

        private void DumpCACertificate()
        {

            string out_file = null;
            string in_file = null;
            try
            {
                in_file = System.IO.Path.Combine(System.IO.Path.Combine(BuildConfig.PREFIX, "remint-repo"), "ca.cert");
                out_file = System.IO.Path.Combine(System.IO.Path.Combine(BuildConfig.CONF_DIR, "security"), "ca.cert");

                // When the source file is missing, nothing is copied and any existing destination
                // file stays as it is.
                if (System.IO.File.Exists(in_file))
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME,
                        "copying the ca certificate from " + in_file + " to path:" + out_file);
                    System.IO.File.Copy(in_file, out_file, true);
                }

            }
            catch (Exception e)
            {
                // Only the stack trace is logged, and out_file is still null if the failure
                // happened while the paths were being built.
                CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME,
                    "Error copying the ca certificate from remint-repo to path: " + out_file + " Error - " + e.StackTrace);
            }
        }
    }
}
