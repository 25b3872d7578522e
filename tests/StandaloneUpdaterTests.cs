using System.IO;
using System.Linq;
using Xunit;

public class StandaloneUpdaterTests
{
    private const string DeviceId = "0123456789abcdef0123456789abcdef";
    private const string UpdateId = "C100D143446F4084983F7A1B722B7024";
    private const string Ns = "http://www.novell.com/talsario/webservice/systemupdate";
    private const string TypeNs = "http://www.vendor.example/talsario/webservice/systemupdate";

    /// <summary>
    /// The package folder PREFIX/pkg: a copy of StandaloneUpdater.exe (it reads its own folder, and
    /// Mono would resolve a link to build/bin) beside links to the other build files, the update
    /// with its prerequisites, and one FILE_MOVE command of data/a.txt to data/b.txt.
    /// </summary>
    private static string Package(AgentHome home, string prerequisites, string updateId = UpdateId)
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
        home.Write("pkg/update.xml", "<AssignedSystemUpdate xmlns=\"" + Ns + "\"><UpdateUID>" + updateId + "</UpdateUID><Name>Test</Name>" +
            "<UpdateAvailable>true</UpdateAvailable><RebootControl>SuppressReboot</RebootControl></AssignedSystemUpdate>");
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
            Assert.False(File.Exists(home.PathOf("work", "system-update", "updates-inprocess")));
            Assert.Empty(Directory.GetFiles(pkg));
        }
    }

    [Theory]
    [InlineData("<deviceguid>ffffffffffffffffffffffffffffffff</deviceguid>", false, 250, "Device GUID " + DeviceId + " does not match the required GUID value ffffffffffffffffffffffffffffffff")]
    [InlineData("<isRemintUpdate>true</isRemintUpdate><targetDeviceGuids>aa," + DeviceId + "</targetDeviceGuids>", false, 0, "Update is applied successfully.")]
    [InlineData("<isRemintUpdate>true</isRemintUpdate><targetDeviceGuids>aa</targetDeviceGuids>", false, 250, "UpdateTargetDevice prerequisite check failed. Error : Update is not applicable for the current device")]
    [InlineData("<ostarget>win10</ostarget>", false, 0, "Prerequisite target platform win10 matches device platform win10")]
    [InlineData("<ostarget>win7</ostarget>", false, 250, "Prerequisite target platform win7 does not match device platform win10")]
    [InlineData("<roles>Content</roles>", true, 0, "Update is applied successfully.")]
    [InlineData("<roles>Content</roles>", false, 250, "No satellite roles detected on device. Required roles are Content")]
    [InlineData(null, false, 250, "update-prerequisites.xml does not exist. Cannot proceed.")]
    public void PrerequisitesDecideTheRun(string prerequisites, bool contentRole, int exit, string message)
    {
        using (AgentHome home = new AgentHome())
        {
            Package(home, prerequisites);
            if (contentRole)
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
