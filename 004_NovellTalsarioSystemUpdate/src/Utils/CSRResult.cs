using System.Collections.Generic;

namespace Novell.Talsario.SystemUpdate.Utils
{
    /// <summary>
    /// The files that a signed certificate request left behind: the certificate, the root of the
    /// CA that signed it and the authorities between the two.
    /// </summary>
    public class CSRResult
    {
        public string SignedCertFile;
        public string RootCACertFile;
        public IEnumerable<string> IntermediateAuthorityCertFiles = new List<string>();
    }
}
