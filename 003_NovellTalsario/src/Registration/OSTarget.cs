namespace Novell.Talsario.Registration
{
    /// <summary>
    /// One ostarget entry of ostargets.xml: the platform it names and what it runs on.
    /// </summary>
    public class OSTarget
    {
        public string Name { get; set; }
        public string ProductName { get; set; }
        public string Version { get; set; }
        public Arch Arch { get; set; }
        public string Vendor { get; set; }
        public string PackageManager { get; set; }
        public string PrimaryRole { get; set; }
        public string[] SUSEProducts { get; set; }
    }
}
