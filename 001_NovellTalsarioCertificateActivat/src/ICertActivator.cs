namespace Novell.Talsario.CertificateActivator
{
    /// <summary>
    /// One kind of certificate activation (agent, authentication satellite, imaging satellite).
    /// The activator validates first, activates, and then cleans up; Rollback undoes a failed
    /// activation.
    /// </summary>
    public interface ICertActivator
    {
        /// <summary>
        /// Checks the new certificate files before anything is switched; throws
        /// CertificateActivatorException with a StatusMessage name as its message when they fail.
        /// </summary>
        void Validate(string commonName, ActivationData data);

        bool Activate(ActivationData data);

        bool Cleanup();

        bool Rollback(ActivationData data);
    }
}
