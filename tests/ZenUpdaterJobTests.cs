/*
 * Runs zenupdater.exe in an AgentHome install tree for jobs other than file and system commands.
 * These include reporting statuses to a server, certificate authority work, joining a zone,
 * keeping content, waiting for an earlier reboot, choosing a proxy, and skipping commands on
 * installer or appliance runs. The public static helpers build control files for any uid, run the
 * updater, and read statuses and debug lines back from the status log. ZenUpdaterWatcherJobTests
 * reuses these helpers for the tests whose outcome depends on a running watcher, and it joins the
 * non-parallel collection. StubServer provides the SOAP server for the tests that contact one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Novell.Talsario;
using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate.Sqlite;
using Xunit;
using static ZenUpdaterTests;

/// <summary>
/// zenupdater's jobs beside the file and system commands, each started as the README starts it.
/// </summary>
public class ZenUpdaterJobTests
{
    /// <summary>
    /// Passed with -g. The server tests register this device with StubServer.AddDevice.
    /// </summary>
    public const string DeviceId = "0123456789abcdef0123456789abcdef";
    public const string UpdateId = "C100D143446F4084983F7A1B722B7024";
    /// <summary>
    /// The uid used for certificate jobs. Their files are written under
    /// conf/security/&lt;RemintId&gt;/, and their statuses under this uid's status folder.
    /// </summary>
    public const string RemintId = "5000000000000000000000000000ABCD";

    /// <summary>
    /// Builds the same options XML as SystemCommandTests.Options. It is public so the watcher tests
    /// can use it.
    /// </summary>
    public static string Options(string zenOptions, params string[] commandOptions)
    {
        return "<options><cmdoptions>" + string.Concat(commandOptions.Select(o => "<option>" + o + "</option>")) +
            "</cmdoptions><zenoptions>" + zenOptions + "</zenoptions></options>";
    }

    /// <summary>The update's status log, where the launcher and the watcher look for it.</summary>
    public static string StatusLog(AgentHome home, string uid)
    {
        // The status folder is named by uid, so runs with different uids keep separate logs in one
        // home.
        return home.PathOf("logs", "system-update", uid, "system-update.log");
    }

    /// <summary>Runs zenupdater on an update of the commands, its status log in the update's status folder.</summary>
    public static int Update(AgentHome home, string uid, string switches, out string output, params string[] commands)
    {
        // ControlFile embeds UpdateId, and replacing it makes the control file, the status folder
        // and the command outputs all follow uid.
        string control = home.Write("update-" + Guid.NewGuid().ToString("N") + ".xml", ControlFile(commands).Replace(UpdateId, uid));
        // This variant adds no -w, does not create the log's folder and asserts nothing. The
        // switches are appended as given after -g.
        return home.Run("zenupdater.exe", "-c " + control + " -f " + StatusLog(home, uid) + " -g " + DeviceId + " " + switches, out output);
    }

    /// <summary>The statuses of a log, without its debug lines, as "status message-key parameters".</summary>
    public static string[] Statuses(string log)
    {
        // Fields 8, 7 and 9 are the status, message key and parameters. Trim drops the trailing
        // space when the parameters are empty, giving for example "FINISHED FINISHED".
        return StatusLines(log).Where(l => l[8] != "DEBUG").Select(l => (l[8] + " " + l[7] + " " + l[9]).Trim()).ToArray();
    }

    public static string Debug(string log, string start)
    {
        // Returns the last matching debug line, or null when there is none. The proxy test reads
        // the latest "Using ..." line with it.
        return StatusLines(log).Where(l => l[8] == "DEBUG" && l[9].StartsWith(start)).Select(l => l[9]).LastOrDefault();
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port. Stopping the listener at once leaves
        // nothing listening there, which is how the status test gets a server that does not
        // answer.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string Shell(string command)
    {
        // The command is wrapped in double quotes for sh -c, so any double quotes inside it are
        // backslash-escaped first.
        ProcessStartInfo psi = new ProcessStartInfo("sh", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(psi))
        {
            // Standard output comes first, followed by standard error, in one string.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    /// <summary>A self-signed CA certificate made with openssl, in PEM form.</summary>
    public static X509Certificate2 CACertificate(AgentHome home, string file)
    {
        string path = home.PathOf(file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The unencrypted key goes to path.key beside the certificate. The subject CN=Zone CA,
        // O=Talsario is the one the zone test finds in the registry.
        Shell("openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj '/CN=Zone CA/O=Talsario' -keyout " + path + ".key -out " + path);
        return new X509Certificate2(path);
    }

    /// <summary>Puts a value into the install tree's object cache, as the agent does.</summary>
    public static string Cache(AgentHome home, string key, object value)
    {
        // Sets the static cache root to this home's cache/zmd before the cache is opened, so
        // entries land in the install tree under test.
        BuildConfig.CACHE_PATH = home.PathOf("cache", "zmd");
        // Stores value under key for the public user and returns the full path of the written
        // file. The schedule test expects that path in its output.
        return new ObjectCache(CacheSettings.Instance.CacheDirectory).Put(new ObjectCacheEntry(key, UserContext.PublicUser, value)).LocalPath.FullName;
    }

    [Fact]
    public void StatusesGoToTheLogWithDebugLinesAndToTheFirstServerThatAnswers()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            // Registers the device with UpdateId assigned and writes its DeviceGuid and DeviceData
            // into home.
            server.AddDevice(DeviceId, "device-password", home, UpdateId);
            // Makes this home trust the server's CA and returns the localhost HTTPS base.
            string url = server.TrustedBy(home);
            string control = home.Write("update.xml", ControlFile(Command("FILE_DELETE", home.Write("data/a.txt", "a"))));
            // The folder of the status log does not exist yet when the first debug line is written.
            string log = home.PathOf("new", "status.log");
            // Nothing listens on this port, so the first URL of -u fails.
            string dead = "http://127.0.0.1:" + FreePort() + "/talsario-systemupdate/";
            string output;
            // -u takes a semicolon-separated list of servers. The unreachable one comes first, so
            // the statuses can only reach the stub server through the second.
            int exit = home.Run("zenupdater.exe", "-c " + control + " -f " + log + " -g " + DeviceId + " -w -v -u \"" + dead + ";" +
                url + "talsario-systemupdate/\"", out output);

            Assert.True(exit == 0, output);
            // Field 9 of the first line is the start message, which shows the log was created
            // although its folder did not exist.
            Assert.Equal("ZENUpdater starting", StatusLines(log)[0][9]);
            Assert.NotNull(Debug(log, "Unable to contact server at url :" + dead));
            string[] sent = Statuses(log).Select(s => s.Replace(' ', '\t')).ToArray();
            // The server's record for this device and update should hold the first status twice,
            // then every status in order, with tabs between fields and each line trimmed.
            Assert.Equal(new[] { sent[0] }.Concat(sent), File.ReadAllLines(server.PathOf("statuses", DeviceId, UpdateId)).Select(s => s.Trim()));
            Assert.Equal("FINISHED\tFINISHED", sent.Last());
        }
    }

    [Fact]
    public void ImportCAKeepsTheCAForTheActivatorAndInTheZenKeystore()
    {
        using (AgentHome home = new AgentHome())
        {
            X509Certificate2 ca = CACertificate(home, "ca.pem");
            // The DER bytes, base64-encoded, as CACert expects.
            string base64 = Convert.ToBase64String(ca.RawData);
            // The trust store's passphrase. The keytool call below opens the store with the same
            // value.
            home.Write("conf/security/zenCacertPassphrase.txt", "store-pass\n");
            // Created beforehand. PersistCACert's copy of the CA is looked for here.
            Directory.CreateDirectory(home.PathOf("remint-repo"));
            string output;
            // Two IMPORTCA commands in one update: the first persists the CA, the second adds it
            // to zenCaCertStore.
            int exit = Update(home, RemintId, "", out output,
                Command("IMPORTCA", "IMPORTCA", Options("<CERT_INFO CACert='" + base64 + "' PersistCACert='true'/>")),
                Command("IMPORTCA", "IMPORTCA", Options("<CERT_INFO CACert='" + base64 + "' TrustStore='zenCaCertStore'/>")));

            Assert.True(exit == 0, output);
            Assert.Equal(ca.RawData, new X509Certificate2(home.PathOf("remint-repo", "ca.cert")).RawData);
            // Besides the persisted copy, the CA is written as ca.cert.tmp and as DER in
            // ca.der.tmp under the RemintId folder.
            Assert.Equal(ca.RawData, new X509Certificate2(home.PathOf("conf", "security", RemintId, "ca.cert.tmp")).RawData);
            Assert.Equal(ca.RawData, File.ReadAllBytes(home.PathOf("conf", "security", RemintId, "ca.der.tmp")));
            // keytool lists each entry with its alias followed by a comma. The alias is zenca_
            // plus the CA's serial in lowercase.
            Assert.Contains("zenca_" + ca.SerialNumber.ToLowerInvariant() + ",",
                Shell("keytool -list -keystore " + home.PathOf("conf", "security", "zenCaCertStore") + " -storepass store-pass").ToLowerInvariant());
            // A RemintId update reports REMINTING_CA, then FINISHED.
            Assert.Equal(new[] { "REMINTING_CA REMINTING_CA_PROGRESS", "FINISHED FINISHED" }, Statuses(StatusLog(home, RemintId)));
        }
    }

    [Fact]
    public void CreateCSRHasTheServerCertificateSignedByTheCAService()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            server.AddDevice(DeviceId, "device-password", home);
            // host:port of the localhost HTTPS URL, the form both the configuration-servers file
            // and IPLIST use.
            string authority = new Uri(server.TrustedBy(home)).Authority;
            // Copied as server.passphrase.tmp without the trailing newline.
            home.Write("conf/security/server.passphrase", "server-pass\n");
            // The device's configuration servers, in host:port form, follow the command's IPLIST.
            home.Write("logs/system-update/" + RemintId + "/configuration-servers.txt", "Configuration servers\n\n" + authority + "\n");
            string output;
            // Asks for a 2048-bit key with CN server.example, signed by the internal CA through
            // the server at authority.
            int exit = Update(home, RemintId, "", out output, Command("CREATECSR", "CREATECSR", Options(
                "<ROLE NAME='ZEN_SERVER'/><CA TYPE='Internal'/><CERT_INFO KEYLENGTH='2048' CN='server.example'/><IPLIST IP='" +
                authority + "'/><CAServer GUID='ca-server'/>")));

            Assert.True(exit == 0, output);
            X509Certificate2 signed = new X509Certificate2(home.PathOf("conf", "security", RemintId, "server.cert.tmp"));
            Assert.Equal("server.example", signed.GetNameInfo(X509NameType.SimpleName, false));
            // The issuer matches the subject of the CA the server keeps in its ca/ folder, so that
            // CA signed the request.
            Assert.Equal(new X509Certificate2(server.PathOf("ca", "ca.cert")).Subject, signed.Issuer);
            Assert.Equal(signed.RawData, File.ReadAllBytes(home.PathOf("conf", "security", RemintId, "server.der.tmp")));
            Assert.Equal("server-pass", File.ReadAllText(home.PathOf("conf", "security", RemintId, "server.passphrase.tmp")));
            Assert.Contains("<Alias>tomcat</Alias>", File.ReadAllText(home.PathOf("conf", "security", RemintId, "serverConfig.xml.tmp")));
            // The server records one completion line for this device.
            Assert.Equal(new[] { "CREATE_NEW_CERT_COMPLETE" }, File.ReadAllLines(server.PathOf("ca", "op-status", DeviceId)));
            Assert.Equal("FINISHED FINISHED", Statuses(StatusLog(home, RemintId)).Last());
        }
    }

    [Fact]
    public void CreateScheduleWritesTheActivatorScheduleWithTheCachedDeviceResponse()
    {
        using (AgentHome home = new AgentHome())
        {
            // The schedule is written to conf/CertificateActivator.xml, so conf must exist first.
            Directory.CreateDirectory(home.PathOf("conf"));
            string response = Cache(home, "DEVICE_RESPONSE", "registration response");
            string output;
            int exit = Update(home, RemintId, "", out output, Command("CREATESCHEDULE", "CREATESCHEDULE", Options(
                "<Schedule><RunOnce>2030-01-01</RunOnce></Schedule><UpdateGUID>" + RemintId + "</UpdateGUID><CAType>Internal</CAType>" +
                "<ZoneCAExpired>true</ZoneCAExpired><IPLIST IP='127.0.0.1'/>")));

            Assert.True(exit == 0, output);
            string schedule = File.ReadAllText(home.PathOf("conf", "CertificateActivator.xml"));
            // Lines are trimmed and joined, so indentation and line breaks do not matter. The
            // Remint element carries the command's zenoptions in order, except IPLIST, plus the
            // cached response file's path.
            Assert.Equal("<Remint><Schedule><RunOnce>2030-01-01</RunOnce></Schedule><UpdateGUID>" + RemintId + "</UpdateGUID>" +
                "<CAType>Internal</CAType><ZoneCAExpired>true</ZoneCAExpired><CachedRegistrationDeviceResponseFile>" + response +
                "</CachedRegistrationDeviceResponseFile></Remint>", string.Concat(schedule.Split('\n').Select(l => l.Trim())));
        }
    }

    [Fact]
    public void NewZoneIsAddedAfterASuccessfulUpdate()
    {
        using (AgentHome home = new AgentHome())
        {
            Directory.CreateDirectory(home.PathOf("conf"));
            // The zone folder passed with -z. Its initial-web-service file is copied to conf once
            // the device joins.
            home.Write("zone/initial-web-service", "https://zone.example/\n");
            // An unreadable CA certificate leaves the device unjoined, so a later run can join it.
            home.Write("zone/ca.cert", "not a certificate");
            string output;
            // The exit code of this first run is not checked, only that nothing was joined.
            Update(home, UpdateId, "-w -z " + home.PathOf("zone"), out output);
            Assert.False(File.Exists(home.PathOf("conf", "initial-web-service")), output);
            // Replaces the unreadable file with a real PEM CA for the second run.
            X509Certificate2 ca = CACertificate(home, "zone/ca.cert");
            int exit = Update(home, UpdateId, "-w -z " + home.PathOf("zone"), out output);
            // The run adds the CA to LocalMachine Root. It is removed before the assertions, so a
            // failed assertion does not leave it in the store.
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2Collection added = store.Certificates.Find(X509FindType.FindByThumbprint, ca.Thumbprint, false);
                store.RemoveRange(added);

                Assert.True(exit == 0, output);
                Assert.Equal("https://zone.example/\n", File.ReadAllText(home.PathOf("conf", "initial-web-service")));
                // The zone CA's subject is recorded under the wow6432node key.
                Assert.Contains(">CN=Zone CA, O=Talsario<", File.ReadAllText(home.PathOf("registry", "LocalMachine", "software", "wow6432node", "novell", "zcm", "values.xml")));
                Assert.Equal(1, added.Count);
            }
        }
    }

    [Fact]
    public void ContentIsKeptForRepairButNotInZeusOrRepairRuns()
    {
        using (AgentHome home = new AgentHome())
        {
            // One content entry with uid C1, located in the home's content folder.
            string content = "<Contents><Content><name>a.msi</name><uid>C1</uid><location>" + home.PathOf("content") + "</location></Content></Contents>";
            // A command of a type the updater does not know is skipped; its content is checked and kept all the same.
            string command = Command("SHELL", "x").Replace("</UpdateCommand>", content + "</UpdateCommand>");
            // Where a normal run keeps the update for repair.
            string kept = home.PathOf("work", "ZeUS", UpdateId);
            string output;

            // Written again before each run, because the first run moves it away.
            home.Write("content/a.msi", "package");
            Assert.Equal(0, Update(home, UpdateId, "-w", out output, command));
            // Moved, not copied: the file is gone from content/ and present under kept/C1/.
            Assert.False(File.Exists(home.PathOf("content", "a.msi")));
            Assert.Equal("package", File.ReadAllText(Path.Combine(kept, "C1", "a.msi")));
            // One line: the content uid C1 and its checksum.
            Assert.Equal("C1=BC4A71180870F7945155FBB02F4B0A2E3FAA2A62D6D31B7039013055ED19869A", File.ReadAllText(Path.Combine(kept, "checksums.properties")).Trim());
            Assert.True(File.Exists(Path.Combine(kept, "update_commands.xml")));

            // Zeus mode keeps the commands alone; the content stays where it is.
            Directory.Delete(kept, true);
            home.Write("content/a.msi", "package");
            Assert.Equal(0, Update(home, UpdateId, "-w -j", out output, command));
            Assert.Equal(new[] { "update_commands.xml" }, Directory.GetFileSystemEntries(kept).Select(Path.GetFileName));
            Assert.True(File.Exists(home.PathOf("content", "a.msi")));

            // A repair keeps nothing and records that it is done.
            Directory.Delete(kept, true);
            // The repair-in-process marker must exist for -e to finish the repair.
            home.Write("work/system-update/repair-inprocess", "");
            Assert.Equal(0, Update(home, UpdateId, "-w -e", out output, command));
            Assert.False(Directory.Exists(kept));
            Assert.False(File.Exists(home.PathOf("work", "system-update", "repair-inprocess")));
            // repair-completed holds the update's uid.
            Assert.Equal(UpdateId, File.ReadAllText(home.PathOf("work", "system-update", "repair-completed")));
        }
    }

    [Fact]
    public void UpdateWaitsForTheRebootOfAnEarlierUpdate()
    {
        using (AgentHome home = new AgentHome())
        {
            // An earlier update's status folder holding update_needs_reboot is what blocks this
            // update.
            home.Write("logs/system-update/0000000000000000000000000000AAAA/update_needs_reboot", "");
            string file = home.Write("data/a.txt", "a");
            string output;
            // The run is expected to exit with 250 and to leave the file in place.
            Assert.Equal(250, Update(home, UpdateId, "-w", out output, Command("FILE_DELETE", file)));
            Assert.True(File.Exists(file));
            Assert.Equal(new[] { "ERROR ERROR_CHECKING_PREREQUISITE PRECHQ_PREVIOUS_UPDATE_PENDING_REBOOT" }, Statuses(StatusLog(home, UpdateId)));
        }
    }

    [Fact]
    public void ProxyIsTheSwitchOrTheFirstOfTheAgentsSources()
    {
        using (AgentHome home = new AgentHome())
        {
            // Each call deletes the status log first, so Debug sees only this run's "Using " line.
            Func<string, string> proxy = switches =>
            {
                string output;
                File.Delete(StatusLog(home, UpdateId));
                Assert.True(Update(home, UpdateId, "-w -v " + switches, out output) == 0, output);
                return Debug(StatusLog(home, UpdateId), "Using ");
            };
            // Each source in turn, from the last the parser asks to the first.
            Cache(home, "PROXY_DEFAULT", new ProxyCacheEntry { uri = "10.0.0.1:3128" });
            // Only PROXY_DEFAULT is set so far.
            Assert.Equal("Using configured Proxy :10.0.0.1:3128...", proxy(""));
            string address = Dns.GetHostAddresses(Dns.GetHostName()).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
            home.Write("cache/zmd/settings/PROXY_SETTING.xml", "<ZENSettings><ProxyList><ProxyEntry><Cidr>10.9.9.0/24</Cidr><Address>10.9.9.9</Address></ProxyEntry>" +
                "<ProxyEntry><Cidr>" + address + "/32</Cidr><Address>10.0.0.2</Address><Port>3128</Port></ProxyEntry></ProxyList></ZENSettings>");
            Assert.Equal("Using configured Proxy :10.0.0.2:3128...", proxy(""));
            home.Write("conf/zac-location", "Location: Office\nProxy Host: 10.0.0.3\nProxy Port: 3128\n");
            Assert.Equal("Using configured Proxy :10.0.0.3:3128...", proxy(""));
            Cache(home, "PROXY_OVERRIDE", new ProxyCacheEntry { username = "user", password = "secret", uri = "10.0.0.4:3128" });
            // The user name is shown plainly, and the password is shown as EncryptionUtil's AES
            // form.
            Assert.Equal("Using configured Proxy :user:" + EncryptionUtil.AESEncrypt("secret") + "@10.0.0.4:3128...", proxy(""));
            // overridden_proxy holds the password in base64, yet the log shows it in the same AES
            // form as the cached one.
            home.Write("conf/overridden_proxy", "user:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("secret")) + "@10.0.0.5:3128");
            Assert.Equal("Using configured Proxy :user:" + EncryptionUtil.AESEncrypt("secret") + "@10.0.0.5:3128...", proxy(""));
            // -p PROXYNOTCONFIGURED does not count as a proxy, so the sources still decide.
            Assert.Equal("Using configured Proxy :user:" + EncryptionUtil.AESEncrypt("secret") + "@10.0.0.5:3128...", proxy("-p PROXYNOTCONFIGURED"));

            // The switch wins, and the server is asked through it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // This listener stands in the proxy's place. Only the first line it receives is read.
            listener.Start();
            Task<string> request = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    return new StreamReader(client.GetStream()).ReadLine();
                }
            });
            // Only a server that is not on this machine is asked through a proxy.
            string server = "http://update-server.example/talsario-systemupdate/";
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            // Both -p and -u are given, so the switch names the proxy and the run contacts the
            // named server through it.
            Assert.Equal("Using Proxy passed as arguments :127.0.0.1:" + port + "...", proxy("-p 127.0.0.1:" + port + " -u " + server));
            listener.Stop();
            // Waits up to 10 s for the request line.
            Assert.True(request.Wait(10000));
            // The request line carries the absolute URI of the server, the form an HTTP proxy
            // receives.
            Assert.Equal("POST " + server + " HTTP/1.1", request.Result);
        }
    }

    [Fact]
    public void InstallerAndApplianceRunsSkipTheirCommandsAfterTheDelay()
    {
        using (AgentHome home = new AgentHome())
        {
            // Each call writes both files again, so one run's deletions do not carry into the
            // next.
            Func<string, int> run = switches =>
            {
                string output;
                return Update(home, UpdateId, "-w " + switches, out output,
                    Command("FILE_DELETE", home.Write("data/installer.txt", "i"), Options("<SKIP_IF_INSTALLER_LAUNCH/>")),
                    Command("FILE_DELETE", home.Write("data/appliance.txt", "a"), Options("<SKIP_IF_APPLIANCE/>")));
            };
            Stopwatch watch = Stopwatch.StartNew();
            // "-I -d 2": the delay makes the run last at least 2000 ms, and only the
            // installer-skipped file remains.
            Assert.Equal(0, run("-I -d 2"));
            Assert.True(watch.ElapsedMilliseconds >= 2000);
            Assert.Equal(new[] { "installer.txt" }, Directory.GetFiles(home.PathOf("data")).Select(Path.GetFileName));
            // With -A, only the appliance-skipped file remains.
            Assert.Equal(0, run("-A"));
            Assert.Equal(new[] { "appliance.txt" }, Directory.GetFiles(home.PathOf("data")).Select(Path.GetFileName));

            // A delay that is not a number ends the run before anything is done.
            File.Delete(StatusLog(home, UpdateId));
            // The run exits with 1, and the status log is not created.
            Assert.Equal(1, run("-d soon"));
            Assert.False(File.Exists(StatusLog(home, UpdateId)));
        }
    }

    [Fact]
    public void ZeUSServiceIsStartedWhenAnUpdateWithoutCommandsEnds()
    {
        using (AgentHome home = new AgentHome())
        {
            // The service the run should start, stopped for now.
            home.Write("services/TalsaRioUpdaterService", "Status=Stopped\nStartType=Automatic\nCommand=sleep 60\n");
            // An update with a uid and no commands, written without ControlFile.
            home.Write("update.xml", "<Update version=\"1.0\"><uid>" + UpdateId + "</uid></Update>");
            string output;
            // No -g, so no device is named on this run.
            int exit = home.Run("zenupdater.exe", "-c " + home.PathOf("update.xml") + " -f " + StatusLog(home, UpdateId) + " -w", out output);

            Assert.True(exit == 0, output);
            // Even without commands, the run reports 0% installing before FINISHED.
            Assert.Equal(new[] { "INSTALLING INSTALLING_PERCENTAGE 0", "FINISHED FINISHED" }, Statuses(StatusLog(home, UpdateId)));
            string state = File.ReadAllText(home.PathOf("services", "TalsaRioUpdaterService"));
            Assert.Contains("Status=Running", state);
            // Kills the service's process, so it does not outlive the test.
            Process.GetProcessById(int.Parse(state.Split('\n').First(l => l.StartsWith("ProcessId=")).Substring(10))).Kill();
        }
    }
}

/// <summary>
/// The jobs that depend on whether a watcher runs, which is machine-wide: they run alone.
/// </summary>
[Collection("Reboot and process names")]
public class ZenUpdaterWatcherJobTests
{
    /// <summary>
    /// Shares the update uid, so the status paths match those built by ZenUpdaterJobTests helpers.
    /// </summary>
    private const string UpdateId = ZenUpdaterJobTests.UpdateId;

    /// <summary>
    /// A stand-in for the watcher in the bin folder: it records the arguments it was started with
    /// in bin/watcher-args and, given a number alone, runs for that many seconds.
    /// </summary>
    private static void FakeWatcher(AgentHome home)
    {
        // Replaces whatever ZENUpdateWatcher.exe the bin folder holds; File.Delete does nothing
        // when it is missing.
        string exe = home.PathOf("bin", "ZENUpdateWatcher.exe");
        File.Delete(exe);
        // The program appends its arguments, joined by spaces, as one line to watcher-args beside
        // the exe. It sleeps only when given a single integer.
        File.WriteAllText(exe + ".cs", "class Watcher { static void Main(string[] a) { System.IO.File.AppendAllText(System.IO.Path.Combine(" +
            "System.AppDomain.CurrentDomain.BaseDirectory, \"watcher-args\"), string.Join(\" \", a) + \"\\n\"); int s; " +
            "if (a.Length == 1 && int.TryParse(a[0], out s)) System.Threading.Thread.Sleep(s * 1000); } }");
        // Compiled with mcs into the bin folder.
        ZenUpdaterJobTests.Shell("mcs -out:" + exe + " " + exe + ".cs");
    }

    private static Process RunningWatcher(AgentHome home)
    {
        FakeWatcher(home);
        // Runs for 60 s, long enough to count as a running watcher through each test.
        return home.Start("ZENUpdateWatcher.exe", "60");
    }

    /// <summary>The arguments of each watcher started so far, once count of them have started.</summary>
    private static string[] WatcherArguments(AgentHome home, int count)
    {
        string file = home.PathOf("bin", "watcher-args");
        // Polls up to 100 times 100 ms for count lines. After that it returns whatever was
        // written, possibly fewer lines.
        for (int i = 0; i < 100 && (!File.Exists(file) || File.ReadAllLines(file).Length < count); i++)
        {
            Thread.Sleep(100);
        }
        // Empty when no watcher was ever started.
        return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
    }

    [Fact]
    public void WatcherStartsByDefaultNotWithWAndInEachUserSessionWithY()
    {
        using (AgentHome home = new AgentHome())
        {
            FakeWatcher(home);
            string log = ZenUpdaterJobTests.StatusLog(home, UpdateId);
            string output;
            // Another update with -w, then by default, then in each user session with -y.
            Assert.Equal(0, ZenUpdaterJobTests.Update(home, "0000000000000000000000000000AAAA", "-w", out output));
            Assert.Equal(0, ZenUpdaterJobTests.Update(home, UpdateId, "", out output));
            home.Write("sessions/1", "User=" + Environment.UserName + "\n");
            Assert.Equal(0, ZenUpdaterJobTests.Update(home, UpdateId, "-w -y", out output));
            // Two lines: the -w run under the other uid started none, while the default run and
            // the -y run started one each.
            Assert.Equal(new[] { "-f " + log, "-f " + log }, WatcherArguments(home, 2));

            // When the update needs a reboot that a reboot command suppressed, the updater starts
            // the watcher in each session, with -s. msiexec asks for the reboot (3010).
            File.Delete(home.PathOf("bin", "msiexec.exe"));
            // Swaps msiexec.exe for a script that exits with 194.
            ZenUpdaterJobTests.Shell("printf '#!/bin/sh\\nexit 194\\n' > " + home.PathOf("bin", "msiexec.exe") + " && chmod +x " + home.PathOf("bin", "msiexec.exe"));
            int exit = ZenUpdaterJobTests.Update(home, UpdateId, "-w", out output,
                Command("REGISTRY", "CREATE", ZenUpdaterJobTests.Options("", @"HKEY_LOCAL_MACHINE:SOFTWARE\Novell\ZCM\SystemUpdate:WaitForWatcher:False")),
                Command("REBOOT", "REBOOT", ZenUpdaterJobTests.Options("", "SuppressReboot")),
                Command("MSI", "-x {12345678-9ABC-DEF0-1234-56789ABCDEF0}"));
            Assert.Equal(254, exit);
            // The third watcher start carries -s after the log path.
            Assert.Equal("-f " + log + " -s", WatcherArguments(home, 3).Last());
        }
    }

    [Fact]
    public void PermissionIsAwaitedUntilTheWatcherGrantsItOrTimeIsUp()
    {
        using (AgentHome home = new AgentHome())
        {
            // Turns the permission prompt on, with a maximum wait of 1.
            home.Write("cache/zmd/settings/SystemUpdate.xml", "<SystemUpdate><ShowPermissionPrompt>true</ShowPermissionPrompt>" +
                "<PermissionPromptMaxWaitTime>1</PermissionPromptMaxWaitTime></SystemUpdate>");
            // Mono's own file watcher sees no file grow; its managed one does.
            home.Env["MONO_MANAGED_WATCHER"] = "1";
            string log = home.PathOf("status", "system-update.log");
            string control = home.Write("update.xml", ControlFile(Command("FILE_DELETE", home.PathOf("data", "a.txt"))));
            // A watcher process runs through both runs of this test.
            Process watcher = RunningWatcher(home);
            try
            {
                home.Write("data/a.txt", "a");
                // Started in the background, so the test can write to its log while it waits.
                Process run = home.Start("zenupdater.exe", "-c " + control + " -f " + log + " -w");
                // Polls up to about 10 s for the AWAITING_PERMISSION status.
                for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("[AWAITING_PERMISSION]")); i++)
                {
                    Thread.Sleep(100);
                }
                // A line in the status-log format with PERMISSION_GRANTED as status and
                // USER_PERMISSION_GRANTED as key, the pair Statuses reports next.
                File.AppendAllText(log, "[INFO] [12/14/2026 10:00:00.000] [1] [ZENUpdateWatcher] [] [user] [SystemUpdate] [USER_PERMISSION_GRANTED] [PERMISSION_GRANTED] [] [] [] [TalsaRio] \n");
                Assert.True(run.WaitForExit(30000));
                Assert.Equal(0, run.ExitCode);
                Assert.False(File.Exists(home.PathOf("data", "a.txt")));
                Assert.Equal(new[] { "AWAITING_PERMISSION AWAITING_PERMISSION", "PERMISSION_GRANTED USER_PERMISSION_GRANTED" },
                    ZenUpdaterJobTests.Statuses(log).Take(2));

                // Time is counted by the waits on the status log: a minute is twelve of them.
                File.Delete(log);
                home.Write("data/a.txt", "a");
                run = home.Start("zenupdater.exe", "-c " + control + " -f " + log + " -w");
                // Every 100 ms while the run lasts, up to 600 times, a debug line is appended so
                // the log keeps growing and each wait on it ends.
                for (int i = 0; i < 600 && !run.WaitForExit(100); i++)
                {
                    if (File.Exists(log))
                    {
                        File.AppendAllText(log, "[DEBUG] [12/14/2026 10:00:00.000] [1] [ZENUpdateWatcher] [] [user] [SystemUpdate] [] [DEBUG] [waiting] [] [] [TalsaRio] \n");
                    }
                }
                // The run is expected to exit with 252 without deleting the file.
                Assert.Equal(252, run.ExitCode);
                Assert.True(File.Exists(home.PathOf("data", "a.txt")));
                Assert.Equal(new[] { "AWAITING_PERMISSION AWAITING_PERMISSION", "ABORTED USER_PERMISSION_DENIED" }, ZenUpdaterJobTests.Statuses(log));
            }
            finally
            {
                // The watcher may already have ended, since it runs for 60 s; it is killed only if
                // still running.
                if (!watcher.HasExited)
                {
                    watcher.Kill();
                }
            }
        }
    }

    [Fact]
    public void CertificateUpdateStopsTheWatcherAndEndsWithTheStatusItsCommandMarks()
    {
        using (AgentHome home = new AgentHome())
        {
            Process watcher = RunningWatcher(home);
            string output;
            // A RemintId update whose only command carries MarkCertStatus.
            int exit = ZenUpdaterJobTests.Update(home, ZenUpdaterJobTests.RemintId, "", out output, Command("FILE_DELETE", home.Write("data/a.txt", "a"),
                ZenUpdaterJobTests.Options("<CERT_INFO MarkCertStatus='PENDING_CERTIFICATE_ACTIVATION'/>")));

            Assert.True(exit == 0, output);
            // The watcher was started for 60 s, so exiting within 5 s shows the update stopped it.
            Assert.True(watcher.WaitForExit(5000));
            // The final status is the one MarkCertStatus names, not FINISHED.
            Assert.Equal(new[] { "REMINTING_CA REMINTING_CA_PROGRESS", "PENDING_CERTIFICATE_ACTIVATION PENDING_CERTIFICATE_ACTIVATION" },
                ZenUpdaterJobTests.Statuses(ZenUpdaterJobTests.StatusLog(home, ZenUpdaterJobTests.RemintId)));
            Assert.False(File.Exists(home.PathOf("data", "a.txt")));
        }
    }
}
