/*
 * Runs zenupdater.exe in an AgentHome install tree and checks the results it leaves in files
 * there: services/ state files, sessions/, the registry/ folders, products/, MSI logs and
 * reboot-requests.log. Each test builds command XML with the shared Command helper plus Options,
 * WithContent or Msi. Update wraps the commands into a control file, runs them, and asserts that
 * the status log exists. LastStatus and Record then read back the outcome. The tests share one
 * collection, because whether a watcher runs and which processes bear a name affect the whole
 * machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static ZenUpdaterTests;

/// <summary>
/// With DisableParallelization, the tests of this collection never run while any other collection
/// runs. ZenUpdaterWatcherJobTests joins the collection by this same name, so the two strings must
/// match exactly.
/// </summary>
[CollectionDefinition("Reboot and process names", DisableParallelization = true)]
public class MachineWideCollection { }

/// <summary>
/// zenupdater's system commands, on the stand-ins of the Windows host. They run alone: whether a
/// watcher runs and which processes bear a name are machine-wide.
/// </summary>
[Collection("Reboot and process names")]
public class SystemCommandTests
{
    /// <summary>
    /// Passed to every run with -g.
    /// </summary>
    private const string DeviceId = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Update puts the status log under logs/system-update/&lt;this id&gt;/. ZenUpdaterJobTests
    /// replaces this same string in ControlFile output, so the control file carries it.
    /// </summary>
    private const string UpdateId = "C100D143446F4084983F7A1B722B7024";
    /// <summary>
    /// The braced form is used in the MSI -x commands. Msi strips the braces for the WiX
    /// UpgradeCode attribute, and the registry check looks for it lowercased without dashes.
    /// </summary>
    private const string UpgradeCode = "{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}";

    /// <summary>
    /// Each command option becomes an &lt;option&gt; element, and zenOptions goes inside
    /// &lt;zenoptions&gt; as given. For example, Options("", "60") gives
    /// &lt;options&gt;&lt;cmdoptions&gt;&lt;option&gt;60&lt;/option&gt;&lt;/cmdoptions&gt;&lt;zenoptions&gt;&lt;/zenoptions&gt;&lt;/options&gt;.
    /// </summary>
    private static string Options(string zenOptions, params string[] commandOptions)
    {
        return "<options><cmdoptions>" + string.Concat(commandOptions.Select(o => "<option>" + o + "</option>")) +
            "</cmdoptions><zenoptions>" + zenOptions + "</zenoptions></options>";
    }

    /// <summary>
    /// Adds one content entry to the command by replacing its closing tag. The uid is the name with
    /// its dots removed, so "v2.msi" gets uid "v2msi".
    /// </summary>
    private static string WithContent(string type, string command, string name, string location, string options = null)
    {
        return Command(type, command, options).Replace("</UpdateCommand>",
            "<Contents><Content><name>" + name + "</name><uid>" + name.Replace(".", "") + "</uid><location>" + location + "</location></Content></Contents></UpdateCommand>");
    }

    /// <summary>Runs zenupdater on the commands, its status log in the update's status folder.</summary>
    private static int Update(AgentHome home, string switches, out string log, params string[] commands)
    {
        // Each call writes a new GUID-named control file, so a test can call Update several times
        // in one home without overwriting an earlier file.
        string control = home.Write("update-" + Guid.NewGuid().ToString("N") + ".xml", ControlFile(commands));
        // Tests also look in this folder for the per-command logs, the reboot markers and the
        // exported registry files.
        log = home.PathOf("logs", "system-update", UpdateId, "system-update.log");
        // The folder is created before the run, so the -f path already has a parent folder.
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        string output;
        // The caller's switches follow -w, so "-v" gives "... -w -v".
        int exit = home.Run("zenupdater.exe", "-c " + control + " -f " + log + " -g " + DeviceId + " -w " + switches, out output);
        // Checked before the exit code is returned, with zenupdater's output as the failure
        // message, so a run that wrote no status fails here.
        Assert.True(File.Exists(log), output);
        return exit;
    }

    private static string LastStatus(string log)
    {
        // Field 8 of a status line is its status. Debug lines are skipped, and Last throws if the
        // log holds only debug lines.
        return StatusLines(log).Last(l => l[8] != "DEBUG")[8];
    }

    private static string Executable(string path)
    {
        // Waits for chmod, so the script can be launched as soon as this returns.
        Process.Start(new ProcessStartInfo("chmod", "+x " + path) { UseShellExecute = false }).WaitForExit();
        return path;
    }

    /// <summary>Builds a test package of the product "Test Product" with msitools' wixl.</summary>
    private static string Msi(AgentHome home, string name, string version, int product, bool scheduleReboot = false)
    {
        // The WiX source names a.txt as a path relative to wixl's working directory, which is set
        // to home.Prefix below.
        home.Write("a.txt", "installed");
        // The product id ends in the single digit product, so only 0–9 form a valid GUID. For
        // example, product 2 gives 11111111-2222-3333-4444-000000000002, the file the MSI test
        // reads under products/. Every package shares one UpgradeCode and one component GUID.
        home.Write(name + ".wxs", "<Wix xmlns='http://schemas.microsoft.com/wix/2006/wi'><Product Id='11111111-2222-3333-4444-00000000000" + product +
            "' Name='Test Product' Version='" + version + "' Manufacturer='Test' UpgradeCode='" + UpgradeCode.Trim('{', '}') + "' Language='1033'>" +
            "<Package InstallerVersion='200' Compressed='yes'/><Media Id='1' Cabinet='a.cab' EmbedCab='yes'/>" +
            "<Directory Id='TARGETDIR' Name='SourceDir'><Directory Id='INSTALLDIR' Name='Test'><Component Id='C1' Guid='99999999-2222-3333-4444-555555555555'>" +
            "<File Id='F1' Source='a.txt'/></Component></Directory></Directory><Feature Id='Main' Level='1'><ComponentRef Id='C1'/></Feature>" +
            (scheduleReboot ? "<InstallExecuteSequence><ScheduleReboot After='InstallFinalize'/></InstallExecuteSequence>" : "") + "</Product></Wix>");
        // With scheduleReboot, the package schedules a reboot after InstallFinalize, which the
        // reboot tests depend on.
        ProcessStartInfo psi = new ProcessStartInfo("wixl", "-o " + name + ".msi " + name + ".wxs") { WorkingDirectory = home.Prefix, UseShellExecute = false };
        // Waits for wixl, so the .msi exists before the command that names it is returned.
        Process.Start(psi).WaitForExit();
        // ${content.0.path} refers to the first content entry, which WithContent sets to name.msi
        // in home.Prefix.
        return WithContent("MSI", "/i \"${content.0.path}\"", name + ".msi", home.Prefix);
    }

    private static string Record(AgentHome home)
    {
        // Returns "" when nothing was recorded, so the DoesNotContain checks pass without the file
        // existing.
        string record = home.PathOf("reboot-requests.log");
        return File.Exists(record) ? File.ReadAllText(record) : "";
    }

    [Fact]
    public void ServiceStartAndStopChangeTheServiceState()
    {
        using (AgentHome home = new AgentHome())
        {
            // Service state files are key=value lines. Command is the program run when the service
            // is started.
            home.Write("services/svc", "Status=Stopped\nStartType=Automatic\nCommand=sleep 60\n");
            home.Write("services/off", "Status=Stopped\nStartType=Disabled\n");
            string log;
            // A disabled service counts as started.
            Assert.Equal(0, Update(home, "", out log, Command("SERVICE_START", "svc;off")));
            string state = File.ReadAllText(home.PathOf("services", "svc"));
            Assert.Contains("Status=Running", state);
            // "ProcessId=" is 10 characters long, so Substring(10) leaves just the number written
            // when svc started.
            int pid = int.Parse(state.Split('\n').First(l => l.StartsWith("ProcessId=")).Substring(10));
            // On Linux, /proc/<pid> exists only while that process lives.
            Assert.True(Directory.Exists("/proc/" + pid));
            Assert.Contains("Status=Stopped", File.ReadAllText(home.PathOf("services", "off")));

            // A service that does not exist counts as stopped.
            Assert.Equal(0, Update(home, "-v", out log, Command("SERVICE_STOP", "svc;nosuch", Options("<WAIT_FOR_PROCESS_EXIT/>"))));
            Assert.Contains("Status=Stopped", File.ReadAllText(home.PathOf("services", "svc")));
            Assert.False(Directory.Exists("/proc/" + pid));
            string text = File.ReadAllText(log);
            // With -v, the log also carries the pid looked up before the stop.
            Assert.Contains("PID for svc = " + pid, text);
            Assert.Contains("Unable to create service nosuch", text);
            Assert.Equal("FINISHED", LastStatus(log));
        }
    }

    [Fact]
    public void ProcessStartAndStopByName()
    {
        using (AgentHome home = new AgentHome())
        {
            // A random 8-hex-digit suffix makes the name unique, so GetProcessesByName sees only
            // the program started here.
            string name = "zsu" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string program = home.PathOf(name);
            // A copy of sleep under the new name runs with that process name.
            File.Copy("/bin/sleep", program);
            string log;
            // Both commands run in one update: start with argument 60, so the process outlives the
            // start, then stop it by name.
            int exit = Update(home, "-v", out log, Command("PROCESS_START", program, Options("", "60")), Command("PROCESS_STOP", name));
            Assert.Equal(0, exit);
            Assert.Contains("Found 1 instances of " + name, File.ReadAllText(log));
            // Empty means every instance ended before zenupdater exited.
            Assert.Empty(Process.GetProcessesByName(name));
            Assert.Equal("FINISHED", LastStatus(log));
        }
    }

    [Fact]
    public void ProcessStartInAllSessionsRunsTheProgramInEachUserSession()
    {
        using (AgentHome home = new AgentHome())
        {
            // One session file for the current user gives ALL_SESSIONS one session to start in.
            home.Write("sessions/1", "User=" + Environment.UserName + "\n");
            string sample = home.PathOf("sample.xml");
            // A control file with no commands, for the nested zenupdater run.
            string control = home.Write("other.xml", ControlFile());
            string log;
            // Starts a second zenupdater in each session with -x sample.xml. Only the file's
            // appearance is checked.
            Assert.Equal(0, Update(home, "", out log, Command("PROCESS_START", home.PathOf("bin", "zenupdater.exe"),
                Options("<ALL_SESSIONS/>", "-c " + control + " -x " + sample))));
            // Polls up to 100 times 100 ms, about 10 s, because the started program can still be
            // running after the outer run returns.
            for (int i = 0; i < 100 && !File.Exists(sample); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.True(File.Exists(sample));
        }
    }

    [Fact]
    public void RegistryCommandsCreateUpdateExportAndDelete()
    {
        using (AgentHome home = new AgentHome())
        {
            string key = @"HKEY_LOCAL_MACHINE:SOFTWARE\Test";
            string log;
            // The four commands run in order in one update. CREATE sets Count as DWord 5, Name,
            // Flag under Gone, and Path as ExpandString. UPDATE sets Count to 7. EXPORT writes
            // Count to count.txt. DELETE removes Name, then Flag, then the Gone key itself.
            int exit = Update(home, "", out log,
                Command("REGISTRY", "CREATE", Options("", key + ":Count:5:DWord", key + ":Name:old", key + @"\Gone:Flag:1", key + ":Path:%TEMP%:ExpandString")),
                Command("REGISTRY", "UPDATE", Options("", key + ":Count:7")),
                Command("REGISTRY", "EXPORT", Options("", key + @";SOFTWARE\Test:Count:count.txt")),
                Command("REGISTRY", "DELETE", Options("", key + ":Name", key + @"\Gone:Flag", key + @"\Gone")));
            Assert.Equal(0, exit);
            // Mono keeps a key as a folder and its values in values.xml; an update keeps the kind.
            string values = File.ReadAllText(home.PathOf("registry", "LocalMachine", "software", "test", "values.xml"));
            Assert.Contains("name=\"Count\"", values);
            // Count keeps its int kind although UPDATE gave no kind.
            Assert.Contains("type=\"int\">7<", values);
            Assert.Contains("type=\"expand\">%TEMP%<", values);
            Assert.DoesNotContain("Name", values);
            Assert.False(Directory.Exists(home.PathOf("registry", "LocalMachine", "software", "test", "gone")));
            // The exported file is written into the status log's folder, so its path is derived
            // from log.
            Assert.Equal("7", File.ReadAllText(Path.Combine(Path.GetDirectoryName(log), "count.txt")).Trim());
            Assert.Equal("FINISHED", LastStatus(log));
        }
    }

    [Fact]
    public void MsiInstallKeepsTheNewerVersionAndUninstallRemovesTheProduct()
    {
        using (AgentHome home = new AgentHome())
        {
            string log;
            // Installs 2.0.0 as product 2. The products/ file named by its product code and the
            // upgrade-code registry value are checked next.
            Assert.Equal(0, Update(home, "", out log, Msi(home, "v2", "2.0.0", 2)));
            Assert.Contains("VersionString=2.0.0", File.ReadAllText(home.PathOf("products", "{11111111-2222-3333-4444-000000000002}")));
            // The value name ends in 20 where the product code ends in 02: besides dropping braces
            // and dashes, the last two digits are swapped.
            Assert.Contains("name=\"11111111222233334444000000000020\"", File.ReadAllText(home.PathOf("registry", "LocalMachine", "software",
                "microsoft", "windows", "currentversion", "installer", "upgradecodes", "aaaaaaaabbbbccccddddeeeeeeeeeeee", "values.xml")));

            // msiexec refuses the older package (1603); msi.dll reports the newer version installed,
            // so the command succeeds. A product that is not installed needs no uninstall (1605).
            int exit = Update(home, "", out log, Msi(home, "v1", "1.0.0", 1),
                Command("MSI", "-x " + UpgradeCode), Command("MSI", "-x {12345678-9ABC-DEF0-1234-56789ABCDEF0}"));
            Assert.Equal(0, exit);
            string folder = Path.GetDirectoryName(log);
            // v1.msi.log in the status folder is msiexec's log for the v1 content.
            Assert.Contains("returning 1603", File.ReadAllText(Path.Combine(folder, "v1.msi.log")));
            Assert.Contains("returning 1605", File.ReadAllText(Path.Combine(folder, "command1.log")));
            // Empty: no products/ file is left after the uninstall by upgrade code, and the
            // refused v1 install added none.
            Assert.Empty(Directory.GetFiles(home.PathOf("products")));
            Assert.Equal("FINISHED", LastStatus(log));
        }
    }

    [Fact]
    public void SetupExeContentRunsTheSetupProgram()
    {
        using (AgentHome home = new AgentHome())
        {
            // A product of the same name at 2.0.0 makes the 1.5 in PRODUCT_INFO the older version.
            home.Write("products/{11111111-2222-3333-4444-000000000009}", "InstalledProductName=Test Product\nVersionString=2.0.0\n");
            // The script records its arguments in setup-args and exits with 1603.
            Executable(home.Write("setup.exe", "#!/bin/sh\necho \"$@\" > " + home.PathOf("setup-args") + "\nexit 1603\n"));
            string log;
            // setup.exe fails with 1603, but a newer version of its product is installed.
            int exit = Update(home, "", out log, WithContent("MSI", "${content.0.path}", "setup.exe", home.Prefix,
                Options("<PRODUCT_INFO ProductName='Test Product' ProductVersion='1.5'/>", "/quiet")));
            Assert.Equal(0, exit);
            // The run passes the command option /quiet and appends INSTALLDRIVERS=0.
            Assert.Equal("/quiet INSTALLDRIVERS=0", File.ReadAllText(home.PathOf("setup-args")).Trim());
            Assert.Equal("FINISHED", LastStatus(log));
        }
    }

    [Fact]
    public void SuppressedRebootLeavesTheMarkerForTheWatcher()
    {
        using (AgentHome home = new AgentHome())
        {
            // A program named as the watcher stands for a running watcher.
            File.Copy("/bin/sleep", home.PathOf("ZENUpdateWatcher"));
            // Runs for 60 s. The finally block kills it whatever the assertions do.
            Process watcher = Process.Start(new ProcessStartInfo(home.PathOf("ZENUpdateWatcher"), "60") { UseShellExecute = false });
            try
            {
                string log;
                // With -s and a package that schedules a reboot, the run is expected to exit with
                // 254.
                Assert.Equal(254, Update(home, "-s", out log, Msi(home, "rb", "3.0.0", 3, true)));
                Assert.Equal("AWAITING_REBOOT", LastStatus(log));
                string marker = Path.Combine(Path.GetDirectoryName(log), "reboot_needed_but_suppressed");
                Assert.True(File.Exists(marker));
                // The marker is registered for deletion at reboot, and no shutdown is asked for.
                Assert.Contains("MoveFileEx delete-at-reboot " + marker, Record(home));
                Assert.DoesNotContain("InitiateSystemShutdownEx", Record(home));
            }
            finally
            {
                // Kill and wait, so the process name is gone before the next test of the
                // collection runs.
                watcher.Kill();
                watcher.WaitForExit();
            }
        }
    }

    [Fact]
    public void ForcedRebootIsAskedOfTheSystem()
    {
        using (AgentHome home = new AgentHome())
        {
            string log;
            // With -r instead of -s, the run is expected to exit with 253 and the shutdown request
            // follows.
            Assert.Equal(253, Update(home, "-r", out log, Msi(home, "rb", "3.0.0", 3, true)));
            Assert.Equal("AWAITING_REBOOT", LastStatus(log));
            // The marker here is update_needs_reboot, not reboot_needed_but_suppressed.
            Assert.Contains("MoveFileEx delete-at-reboot " + Path.Combine(Path.GetDirectoryName(log), "update_needs_reboot"), Record(home));
            Assert.Contains("InitiateSystemShutdownEx restart=1 timeout=120 force=1", Record(home));
        }
    }

    [Fact]
    public void RebootCommandSuppressesTheReboot()
    {
        using (AgentHome home = new AgentHome())
        {
            string log;
            // The order matters: WaitForWatcher is set to False first, then REBOOT asks for
            // SuppressReboot, and only then does the package schedule its reboot.
            int exit = Update(home, "", out log,
                Command("REGISTRY", "CREATE", Options("", @"HKEY_LOCAL_MACHINE:SOFTWARE\Novell\ZCM\SystemUpdate:WaitForWatcher:False")),
                Command("REBOOT", "REBOOT", Options("", "SuppressReboot")),
                Msi(home, "rb", "3.0.0", 3, true));
            Assert.Equal(254, exit);
            // The suppression is recorded as the RebootlessSystemUpdate value under the volatile
            // key.
            Assert.Contains("name=\"RebootlessSystemUpdate\"", File.ReadAllText(home.PathOf("registry", "LocalMachine", "software", "novell", "zcm", "volatile", "values.xml")));
            Assert.DoesNotContain("InitiateSystemShutdownEx", Record(home));
            Assert.Equal("AWAITING_REBOOT", LastStatus(log));
        }
    }

    [Fact]
    public void TestRebootIsAskedOfTheSystem()
    {
        using (AgentHome home = new AgentHome())
        {
            // No commands: -t alone asks for the reboot.
            string control = home.Write("update.xml", ControlFile());
            string output;
            // After asking, zenupdater waits a minute for the reboot before it exits with -3.
            Assert.Throws<TimeoutException>(() => home.Run("zenupdater.exe", "-c " + control + " -t", out output, 8));
            // The shutdown request is recorded before the wait, so it is already there after the
            // timeout.
            Assert.Contains("InitiateSystemShutdownEx restart=1 timeout=120 force=1", Record(home));
        }
    }
}
