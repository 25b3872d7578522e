using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Resources;

[assembly: ComVisible(true)]
[assembly: Guid("fd0bbc5b-c8ee-49d6-aed9-01b95bdf1522")]

#if !MONO
[assembly: CLSCompliant(false)]
#endif

[assembly: AssemblyVersion("11.4.1.4814")]
