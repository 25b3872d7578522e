using System.Runtime.InteropServices;

// The GUID names the mutex that keeps a second activator from running (CertificateActivator.Main).
[assembly: Guid("6f0c6f0e-2b7a-4d1e-9a53-3c8e7d41b2a9")]
