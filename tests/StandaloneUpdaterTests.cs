using System.IO;
using System.Linq;
using Xunit;

public class StandaloneUpdaterTests
{
    private const string DeviceId = "0123456789abcdef0123456789abcdef";
    private const string UpdateId = "C100D143446F4084983F7A1B722B7024";
    private const string Ns = "http://www.novell.com/talsario/webservice/systemupdate";
    private const string TypeNs = "http://www.vendor.example/talsario/webservice/systemupdate";

    private const string Product = "<t:Type>msi</t:Type><t:Name>Test Product</t:Name>";

    /// <summary>
    /// The package folder PREFIX/pkg: copies of the build files (StandaloneUpdater.exe reads its own
    /// folder; Mono would take a link's target folder), the update with its identifiers and
    /// prerequisites, and one FILE_MOVE command of data/a.txt to data/b.txt.
    /// </summary>
    private static string Package(AgentHome home, string prerequisites, string identifiers = "", string rebootControl = "SuppressReboot")
    {
        string pkg = home.PathOf("pkg");
        Directory.CreateDirectory(pkg);
        foreach (string file in Directory.GetFiles(home.Bin).Where(f => Path.GetFileName(f) != "StandaloneUpdater.exe"))
        {
            File.Copy(file, Path.Combine(pkg, Path.GetFileName(file)));
        }
        File.Copy(Path.Combine(AgentHome.BuildBin, "StandaloneUpdater.exe"), Path.Combine(pkg, "StandaloneUpdater.exe"));
        home.Write("conf/DeviceGuid", DeviceId);
        home.Write("data/a.txt", "a");
        home.Write("pkg/update.xml", "<AssignedSystemUpdate xmlns=\"" + Ns + "\" xmlns:t=\"" + TypeNs + "\"><UpdateUID>" + UpdateId + "</UpdateUID>" +
            "<Name>Test</Name><UpdateAvailable>true</UpdateAvailable><Identifiers>" + identifiers + "</Identifiers>" +
            "<RebootControl>" + rebootControl + "</RebootControl></AssignedSystemUpdate>");
        home.Write("pkg/update_commands_response.xml", "<Commands xmlns=\"" + Ns + "\" xmlns:t=\"" + TypeNs + "\"><SystemUpdateCommand>" +
            "<t:CommandUID>c1</t:CommandUID><t:Command>" + home.PathOf("data", "a.txt") + ";" + home.PathOf("data", "b.txt") + "</t:Command>" +
            "<t:Type>FILE_MOVE</t:Type></SystemUpdateCommand></Commands>");
        home.Write("pkg/install-commands-metadata.xml", "<metadata>\n<SystemUpdateCommand>\n<uID>c1</uID>\n<platform>windows</platform>\n</SystemUpdateCommand>\n</metadata>");
        home.Write("pkg/ostargets.xml", "<ostargets>" +
            "<ostarget><name>win7</name><arch>i686</arch><detect><file>/no/such/file</file></detect></ostarget>" +
            "<ostarget><name>win10</name><arch>x86_64</arch><detect><or><file>/no/such/file</file><not>" +
            "<registryvalue key=\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Novell\\ZCM\" name=\"NoSuchValue\"/></not></or></detect></ostarget></ostargets>");
        if (prerequisites != null)
        {
            home.Write("pkg/update-prerequisites.xml", "<prerequisites>" + prerequisites + "</prerequisites>");
        }
        return pkg;
    }

    private static int Run(AgentHome home, string arguments, out string output)
    {
        return home.Run("../pkg/StandaloneUpdater.exe", "-B " + arguments, out output);
    }

    private static void Installed(AgentHome home, string name, string version)
    {
        home.Write("products/{11111111-2222-3333-4444-000000000009}", "InstalledProductName=" + name + "\nVersionString=" + version + "\n");
    }

    private static string Record(AgentHome home, string name)
    {
        string file = home.PathOf("work", "system-update", name);
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    private static string StatusLog(AgentHome home)
    {
        return home.PathOf("Logs", "system-update", UpdateId, "system-update.log");
    }

    [Fact]
    public void PackageIsAppliedThroughZenupdater()
    {
        using (AgentHome home = new AgentHome())
        {
            string pkg = Package(home, "<deviceguid>" + DeviceId + "</deviceguid>");
            string output;
            Assert.True(Run(home, "", out output) == 0, output);
            Assert.Equal("a", File.ReadAllText(home.PathOf("data", "b.txt")));
            Assert.Contains("Update is applied successfully.", output);

            // zenupdater ran from the package on the filtered control file and wrote the update's log.
            string[][] lines = ZenUpdaterTests.StatusLines(StatusLog(home));
            string[] last = lines.Last(l => l[0] != "DEBUG");
            Assert.Equal(new[] { "zenupdater", "FINISHED" }, new[] { last[3], last[8] });
            Assert.Contains(lines, l => l[7].StartsWith("Launching ZENUpdater with argmuments: -v -c \"" + home.PathOf("Logs", "system-update", UpdateId, "update_commands.xml")));
            Assert.Equal("", Record(home, "updates-inprocess"));
            // The package's files were marked for deletion at reboot first, then deleted at the end.
            Assert.Contains("MoveFileEx delete-at-reboot " + Path.Combine(pkg, "update.xml"), File.ReadAllText(home.PathOf("reboot-requests.log")));
            Assert.Empty(Directory.GetFiles(pkg));
        }
    }

    /// <summary>
    /// An MSI that schedules a reboot, the reboot suppressed: zenupdater's -2 is read back, the last
    /// status AWAITING_REBOOT marks the update completed, and it stays in process until the reboot.
    /// </summary>
    [Fact]
    public void MsiUpdateNeedingARebootIsRecorded()
    {
        using (AgentHome home = new AgentHome())
        {
            Package(home, "<deviceguid>" + DeviceId + "</deviceguid>");
            home.Write("registry/LocalMachine/software/novell/zcm/systemupdate/values.xml", "<values><value name=\"WaitForWatcher\" type=\"string\">False</value></values>");
            home.Write("a.txt", "installed");
            home.Write("rb.wxs", "<Wix xmlns='http://schemas.microsoft.com/wix/2006/wi'><Product Id='11111111-2222-3333-4444-000000000003' Name='Test Product' " +
                "Version='3.0.0' Manufacturer='Test' UpgradeCode='AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE' Language='1033'><Package InstallerVersion='200' Compressed='yes'/>" +
                "<Media Id='1' Cabinet='a.cab' EmbedCab='yes'/><Directory Id='TARGETDIR' Name='SourceDir'><Directory Id='INSTALLDIR' Name='Test'><Component Id='C1' " +
                "Guid='99999999-2222-3333-4444-555555555555'><File Id='F1' Source='a.txt'/></Component></Directory></Directory><Feature Id='Main' Level='1'>" +
                "<ComponentRef Id='C1'/></Feature><InstallExecuteSequence><ScheduleReboot After='InstallFinalize'/></InstallExecuteSequence></Product></Wix>");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("wixl", "-o pkg/rb.msi rb.wxs") { WorkingDirectory = home.Prefix, UseShellExecute = false }).WaitForExit();
            home.Write("pkg/update_commands_response.xml", "<Commands xmlns=\"" + Ns + "\" xmlns:t=\"" + TypeNs + "\"><SystemUpdateCommand><t:CommandUID>c1</t:CommandUID>" +
                "<t:Command>/i \"${content.0.path}\"</t:Command><t:Type>MSI</t:Type><t:Content><t:ContentUID>m1</t:ContentUID><t:Name>rb.msi</t:Name></t:Content></SystemUpdateCommand></Commands>");
            string output;
            Assert.True(Run(home, "", out output) == 0, output);
            Assert.Contains("ZENUpdater returned with code -2", output);
            Assert.Contains("Update is applied and requires a reboot", output);
            Assert.Contains("VersionString=3.0.0", File.ReadAllText(home.PathOf("products", "{11111111-2222-3333-4444-000000000003}")));
            Assert.Equal("AWAITING_REBOOT", ZenUpdaterTests.StatusLines(StatusLog(home)).Last(l => l[0] != "DEBUG")[8]);
            Assert.Equal(UpdateId, Record(home, "updates-inprocess").Trim());
            Assert.Equal(UpdateId, Record(home, "updates-completed").Trim());
        }
    }

    /// <summary>
    /// The update's MSI identifier against the installed product: older or missing applies it, the
    /// same version too as a standalone update; a newer one makes it not applicable, recorded as
    /// completed without running zenupdater.
    /// </summary>
    [Theory]
    [InlineData("1.0", true)]
    [InlineData("2.0", true)]
    [InlineData("3.0", false)]
    public void MsiIdentifierDecidesApplicability(string installed, bool applied)
    {
        using (AgentHome home = new AgentHome())
        {
            Package(home, "<deviceguid>" + DeviceId + "</deviceguid>", "<Identifier>" + Product + "<t:Version>2.0</t:Version></Identifier>");
            Installed(home, "Test Product", installed);
            string output;
            Assert.True(Run(home, "", out output) == 0, output);
            Assert.Equal(applied, File.Exists(home.PathOf("data", "b.txt")));
            Assert.Equal(applied ? "" : UpdateId, Record(home, "updates-completed").Trim());
        }
    }

    [Theory]
    [InlineData("<requiredVersion>11.4</requiredVersion>", "agent", 0, "Installed agent version 11.4.1 greater than or equal to required version 11.4")]
    [InlineData("<requiredVersion>12.0</requiredVersion>", "agent", 250, "Installed agent version 11.4.1 lesser than required version 12.0")]
    [InlineData("<requiredVersion>11.4</requiredVersion>", null, 250, "No package found to detect agent version")]
    [InlineData("<deviceguid>ffffffffffffffffffffffffffffffff</deviceguid>", null, 250, "Device GUID " + DeviceId + " does not match the required GUID value ffffffffffffffffffffffffffffffff")]
    [InlineData("<isRemintUpdate>true</isRemintUpdate><targetDeviceGuids>aa," + DeviceId + "</targetDeviceGuids>", null, 0, "Update is applied successfully.")]
    [InlineData("<isRemintUpdate>true</isRemintUpdate><targetDeviceGuids>aa</targetDeviceGuids>", null, 250, "UpdateTargetDevice prerequisite check failed. Error : Update is not applicable for the current device")]
    [InlineData("<ostarget>win10</ostarget>", null, 0, "Prerequisite target platform win10 matches device platform win10")]
    [InlineData("<ostarget>win7</ostarget>", null, 250, "Prerequisite target platform win7 does not match device platform win10")]
    [InlineData("<roles>Content</roles>", "role", 0, "Update is applied successfully.")]
    [InlineData("<roles>Content</roles>", null, 250, "No satellite roles detected on device. Required roles are Content")]
    [InlineData(null, null, 250, "update-prerequisites.xml does not exist. Cannot proceed.")]
    public void PrerequisitesDecideTheRun(string prerequisites, string installed, int exit, string message)
    {
        using (AgentHome home = new AgentHome())
        {
            Package(home, prerequisites);
            if (installed == "agent")
            {
                Installed(home, "TalsaRio Version Information", "11.4.1");
            }
            else if (installed == "role")
            {
                home.Write("conf/Satellite/Content.lock", "ENABLED");
            }
            string output;
            Assert.True(Run(home, "", out output) == exit, output);
            // A failed check ends the log with its message and FailedAndCleanupCompleted.
            string[] last = ZenUpdaterTests.StatusLines(StatusLog(home)).Last(l => l[0] != "DEBUG");
            Assert.Equal(exit == 0 ? "FINISHED" : "FailedAndCleanupCompleted", last[8]);
            Assert.Contains(message, exit == 0 ? output : last[7]);
            Assert.Equal(exit == 0, File.Exists(home.PathOf("data", "b.txt")));
        }
    }

    /// <summary>
    /// Runs that end before zenupdater applies anything: no update file (-8), a primary server
    /// (-10), a wrong switch or proxy (-11), and a package without zenupdater (-1: the updater
    /// never ran, which is no success).
    /// </summary>
    [Theory]
    [InlineData("update.xml", "", 248)]
    [InlineData("ZENServer", "", 246)]
    [InlineData(null, "-X", 245)]
    [InlineData(null, "proxy=127.0.0.1", 245)]
    [InlineData("zenupdater.exe", "", 255)]
    public void RunEndsAsTheCodeSays(string missing, string arguments, int exit)
    {
        using (AgentHome home = new AgentHome())
        {
            string pkg = Package(home, "<deviceguid>" + DeviceId + "</deviceguid>");
            if (missing == "ZENServer")
            {
                home.Write("services/ZENServer", "Status=Running\n");
            }
            else if (missing != null)
            {
                File.Delete(Path.Combine(pkg, missing));
            }
            string output;
            Assert.True(Run(home, arguments, out output) == exit, output);
            Assert.False(File.Exists(home.PathOf("data", "b.txt")));
            Assert.Empty(Directory.GetFiles(pkg));
        }
    }
}
