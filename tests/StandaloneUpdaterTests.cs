using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class StandaloneUpdaterTests
{
    private const string DeviceId = "0123456789abcdef0123456789abcdef";
    private const string UpdateId = "C100D143446F4084983F7A1B722B7024";
    private const string CertUpdateId = "5000000000000000000000000000ABCD";
    private const string Ns = "http://www.novell.com/talsario/webservice/systemupdate";
    private const string TypeNs = "http://www.vendor.example/talsario/webservice/systemupdate";

    private const string Product = "<t:Type>msi</t:Type><t:Name>Test Product</t:Name>";

    /// <summary>
    /// The package folder PREFIX/pkg: copies of the build files (StandaloneUpdater.exe reads its own
    /// folder; Mono would take a link's target folder), the update with its identifiers and
    /// prerequisites, and one FILE_MOVE command of data/a.txt to data/b.txt.
    /// </summary>
    private static string Package(AgentHome home, string prerequisites, string identifiers = "", string updateId = UpdateId)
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
        home.Write("pkg/update.xml", "<AssignedSystemUpdate xmlns=\"" + Ns + "\" xmlns:t=\"" + TypeNs + "\"><UpdateUID>" + updateId + "</UpdateUID>" +
            "<Name>Test</Name><UpdateAvailable>true</UpdateAvailable><Identifiers>" + identifiers + "</Identifiers>" +
            "<RebootControl>SuppressReboot</RebootControl></AssignedSystemUpdate>");
        home.Write("pkg/update_commands_response.xml", "<Commands xmlns=\"" + Ns + "\" xmlns:t=\"" + TypeNs + "\"><SystemUpdateCommand>" +
            "<t:CommandUID>c1</t:CommandUID><t:Command>" + home.PathOf("data", "a.txt") + ";" + home.PathOf("data", "b.txt") + "</t:Command>" +
            "<t:Type>FILE_MOVE</t:Type></SystemUpdateCommand></Commands>");
        // The metadata's elements follow each other without whitespace.
        home.Write("pkg/install-commands-metadata.xml", "<metadata><SystemUpdateCommand><uID>c1</uID><platform>windows</platform></SystemUpdateCommand></metadata>");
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

    private static string StatusLog(AgentHome home, string updateId = UpdateId)
    {
        return home.PathOf("logs", "system-update", updateId, "system-update.log");
    }

    private static string Shell(string script)
    {
        ProcessStartInfo psi = new ProcessStartInfo("bash", "-e") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process p = Process.Start(psi))
        {
            p.StandardInput.Write(script);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }
    }

    /// <summary>A package PREFIX/pkg/name of product 3.0.0 number product, built with msitools' wixl.</summary>
    private static void Msi(AgentHome home, string name, int product, string more = "")
    {
        home.Write("a.txt", "installed");
        home.Write("p.wxs", "<Wix xmlns='http://schemas.microsoft.com/wix/2006/wi'><Product Id='11111111-2222-3333-4444-00000000000" + product + "' Name='Test Product' " +
            "Version='3.0.0' Manufacturer='Test' UpgradeCode='AAAAAAAA-BBBB-CCCC-DDDD-00000000000" + product + "' Language='1033'><Package InstallerVersion='200' Compressed='yes'/>" +
            "<Media Id='1' Cabinet='a.cab' EmbedCab='yes'/><Directory Id='TARGETDIR' Name='SourceDir'><Directory Id='INSTALLDIR' Name='Test'><Component Id='C1' " +
            "Guid='99999999-2222-3333-4444-555555555555'><File Id='F1' Source='a.txt'/></Component></Directory></Directory><Feature Id='Main' Level='1'>" +
            "<ComponentRef Id='C1'/></Feature>" + more + "</Product></Wix>");
        Shell("cd " + home.Prefix + " && wixl -o pkg/" + name + " p.wxs");
    }

    /// <summary>
    /// A certificate update of a registered device (it has an initial-web-service file); its
    /// commands come from the server, which knows the device, when there are no device
    /// prerequisites. The package then holds no commands of its own.
    /// </summary>
    private static void CertificateUpdate(AgentHome home, StubServer server)
    {
        string pkg = Package(home, "<isRemintUpdate>true</isRemintUpdate>", updateId: CertUpdateId);
        home.Write("conf/initial-web-service", "");
        if (server != null)
        {
            File.Delete(Path.Combine(pkg, "update_commands_response.xml"));
            server.AddDevice(DeviceId, "device-password", home, CertUpdateId);
            server.Write("updates/" + CertUpdateId + ".xml", "<Update><Name>Test</Name><SystemUpdateCommand><CommandUID>s1</CommandUID><Command>" +
                home.PathOf("data", "a.txt") + ";" + home.PathOf("data", "b.txt") + "</Command><Type>FILE_MOVE</Type><CommandLocation>INSTALL</CommandLocation></SystemUpdateCommand></Update>");
        }
    }

    /// <summary>A CA and the server's certificate it signed for 127.0.0.1, both expired in 2021.</summary>
    private const string ExpiredCA = @"mkdir -p db && touch db/index.txt
printf '[ca]\ndefault_ca=d\n[d]\ndatabase=db/index.txt\nnew_certs_dir=db\ndefault_md=sha256\npolicy=p\nrand_serial=yes\n[p]\ncommonName=supplied\n[v3_ca]\nbasicConstraints=critical,CA:TRUE\n' > ca.cnf
openssl req -new -newkey rsa:2048 -nodes -keyout ca.key -subj /CN=ExpiredCA -out ca.csr 2>/dev/null
openssl ca -batch -config ca.cnf -selfsign -keyfile ca.key -in ca.csr -out ca.cert -extensions v3_ca -notext -startdate 20200101000000Z -enddate 20210101000000Z 2>/dev/null
openssl req -new -newkey rsa:2048 -nodes -keyout https.key -subj /CN=127.0.0.1 -out https.csr 2>/dev/null
openssl ca -batch -config ca.cnf -cert ca.cert -keyfile ca.key -in https.csr -out https.cert -notext -startdate 20200101000000Z -enddate 20210101000000Z 2>/dev/null
";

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
            Assert.Contains(lines, l => l[7].StartsWith("Launching ZENUpdater with argmuments: -v -c \"" + home.PathOf("logs", "system-update", UpdateId, "update_commands.xml")));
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
            Msi(home, "rb.msi", 3, "<InstallExecuteSequence><ScheduleReboot After='InstallFinalize'/></InstallExecuteSequence>");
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
    /// The OS target is found with the VC runtime of the package installed, which is removed again.
    /// </summary>
    [Fact]
    public void OSTargetIsFoundWithTheRuntimeInstalledForTheTime()
    {
        using (AgentHome home = new AgentHome())
        {
            Package(home, "<ostarget>win10</ostarget>");
            Msi(home, "novell-talsario-vc110-redist-x86_64.msi", 4);
            string output;
            Assert.True(Run(home, "", out output) == 0, output);
            Assert.Contains("Installed MSi :" + home.PathOf("pkg", "novell-talsario-vc110-redist-x86_64.msi"), output);
            Assert.Contains("Uninstalled VC 110 Redistributable, MSi code:{11111111-2222-3333-4444-000000000004}", output);
            Assert.Empty(Directory.GetFiles(home.PathOf("products")));
            Assert.True(File.Exists(home.PathOf("data", "b.txt")));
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

    /// <summary>
    /// server= names two URLs: the first answers nothing, so its ping fails and the second gives
    /// the commands.
    /// </summary>
    [Fact]
    public void CommandsComeFromTheServerAfterAFailedUrl()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            CertificateUpdate(home, server);
            string dead = "http://127.0.0.1:" + ZenUpdaterJobTests.FreePort() + "/";
            string output;
            Assert.True(Run(home, "server=" + dead + "," + server.HttpUrl, out output) == 0, output);
            Assert.Contains("trying uri: " + dead + "talsario-systemupdate/\nattempting to ping the service to validate its up\nCould not ping service", output.Replace("\r", ""));
            Assert.Contains("Fetching commands from " + server.HttpUrl + "talsario-systemupdate/", output);
            Assert.Equal("a", File.ReadAllText(home.PathOf("data", "b.txt")));
            Assert.True(File.Exists(home.PathOf("logs", "system-update", CertUpdateId, "update_commands_from_server.xml")));
        }
    }

    /// <summary>
    /// The zone CA has expired, and the server's chain with it: only -a with that CA lets the
    /// certificate update reach the server of closest_servers.txt, whose commands then run;
    /// zenupdater, which accepts no such chain, sends it no status. Without -a the package has no
    /// commands to fall back on.
    /// </summary>
    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 245)]
    public void ExpiredServerChainIsAcceptedWithA(bool accept, int exit)
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer(data => Shell("mkdir -p " + data + "/ca && cd " + data + "/ca\n" + ExpiredCA)))
        {
            CertificateUpdate(home, server);
            home.Write("pkg/closest_servers.txt", server.HttpsUrl + "\n");
            // The device trusts its zone CA: Mono's trust store of the user, in the tree's HOME.
            string ca = server.PathOf("ca", "ca.cert");
            home.Write("home/.config/.mono/new-certs/Trust/" + Shell("openssl x509 -in " + ca + " -noout -subject_hash") + ".0", File.ReadAllText(ca));
            string output;
            Assert.True(Run(home, accept ? "-a " + ca : "", out output) == exit, output);
            Assert.Equal(accept, File.Exists(home.PathOf("data", "b.txt")));
            Assert.False(File.Exists(server.PathOf("statuses", DeviceId, CertUpdateId)));
        }
    }

    /// <summary>
    /// proxy=, username= and password= take the server calls through that proxy: here a listener
    /// that asks for the proxy credentials, then refuses the call, so the certificate update goes
    /// on with the package's own commands.
    /// </summary>
    [Fact]
    public void ServerCallsGoThroughTheGivenProxy()
    {
        using (AgentHome home = new AgentHome())
        {
            CertificateUpdate(home, null);
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            StringBuilder seen = new StringBuilder();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = proxy.AcceptTcpClient())
                        using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                        {
                            string line, request = "";
                            int length = 0;
                            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                            {
                                request += line + "\n";
                                length = line.StartsWith("Content-Length:") ? int.Parse(line.Substring(15)) : length;
                            }
                            for (char[] body = new char[length]; length > 0; length -= reader.Read(body, 0, length)) { }
                            lock (seen) seen.Append(request);
                            byte[] answer = Encoding.ASCII.GetBytes((request.Contains("Proxy-Authorization:") ? "HTTP/1.1 502 Bad Gateway\r\n" :
                                "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\n") + "Content-Length: 0\r\nConnection: close\r\n\r\n");
                            client.GetStream().Write(answer, 0, answer.Length);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            // The proxy is bypassed for local addresses: a name that only the proxy sees.
            string server = "http://server.example/";
            string output;
            int exit = Run(home, "server=" + server + " proxy=127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port + " username=u password=p", out output);
            proxy.Stop();
            Assert.True(exit == 0, output);
            Assert.Contains("POST " + server + "talsario-systemupdate/ HTTP/1.1", seen.ToString());
            Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("u:p")), seen.ToString());
            Assert.Equal("a", File.ReadAllText(home.PathOf("data", "b.txt")));
        }
    }
}
