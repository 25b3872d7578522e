/*
 * Runs CertificateActivator.exe end to end. Each test builds an AgentHome install tree and a
 * StubServer, and writes the schedule file, service states, settings and certificates that the run
 * reads. It then starts the program through AgentHome.Run and checks the files, registry values,
 * log messages and statuses the server recorded. Device has to come before Activate: it registers
 * the device, makes the tree's HOME trust the server's CA and writes the schedule file. The
 * openssl, keytool and cert-sync helpers must each exit 0. WithMachineTrust puts an outside CA in
 * the machine root store only while the wrapped runs go.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

/// <summary>
/// The certificate activator started as the schedule module starts it, against the stand-in
/// server, on an install tree with a schedule file, certificates and keystores made here.
/// </summary>
public class CertificateActivatorTests
{
    /// <summary>
    /// The device key for the server: the statuses, certs and op-status paths the assertions read
    /// are each built from it.
    /// </summary>
    private const string DeviceId = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Passed with -g and written into the schedule file. It also names the per-update folders
    /// under logs/system-update and conf/security, and the server's status file, so all of these
    /// must agree on it.
    /// </summary>
    private const string UpdateId = "5000000000fc50000000201408261026";
    /// <summary>
    /// The satellite's files in use under conf/security. A switch-over replaces each with the .tmp
    /// of the same name from the update's security folder; a rollback leaves the "in use" text that
    /// Device writes.
    /// </summary>
    private static readonly string[] SecurityFiles = { "jetty.keystore", "ats-client-store.jks", "casaSigning.cer" };

    /// <summary>The schedule file that CREATESCHEDULE writes and the activator needs to start.</summary>
    private static void Schedule(AgentHome home, string extra = "")
    {
        // extra goes in verbatim inside Remint, so callers add sibling elements such as
        // CurrentCACert; these reappear later in PostRemintCleanUp.xml.
        home.Write("conf/CertificateActivator.xml", "<Remint><UpdateGUID>" + UpdateId + "</UpdateGUID>" + extra + "</Remint>");
    }

    /// <summary>
    /// A device of the server whose certificate the tree trusts, with the agent's services running,
    /// debug logging and the schedule file; a satellite also gets its role and Jetty settings.
    /// </summary>
    private static void Device(AgentHome home, StubServer server, bool satellite, string schedule = "")
    {
        // The same device id and update id are then used for every status and certificate lookup
        // on the server.
        server.AddDevice(DeviceId, "device-password", home, UpdateId);
        // cert-sync with --user imports the server's CA into the user store under the given HOME.
        // AgentHome.StartInfo hands that same HOME to the activator, so its HTTPS calls to the
        // server are trusted.
        Run("cert-sync", "--user " + server.PathOf("ca", "ca.cert"), home.PathOf("home"));
        // Level 0 makes the per-update log hold the service start and stop messages that the tests
        // search for.
        home.Write("cache/zmd/settings/SystemUpdate.xml", "<SystemUpdate><CertificateActivatorLogLevel>0</CertificateActivatorLogLevel></SystemUpdate>");
        foreach (string service in new[] { "TalsarioAgentService", "TalsarioRemoteManagementService", "TalsarioJettyService" })
        {
            // No Command and no ProcessId lines: ServiceController.Stop skips the kill and only
            // writes Status=Stopped and ProcessId=0, and Start launches nothing and records pid 0.
            home.Write("services/" + service, "DisplayName=" + service + "\nStatus=Running\n");
        }
        Schedule(home, schedule);
        if (satellite)
        {
            // Status=ENABLED on this lock file is what makes the tree a satellite for the run.
            home.Write("conf/Satellite/Authentication.lock", "Status=ENABLED");
            // The keystore path points inside this tree. store-pass opens jetty.keystore for
            // keytool later, and SatelliteActivationWithAnExternalCA swaps key-pass for "short" to
            // make the keystore build fail.
            home.Write("conf/security/jetty.properties", "keystore.path=" + home.PathOf("conf", "security", "jetty.keystore") +
                "\nkeystore.password=store-pass\nkey.password=key-pass\nkey.alias=jetty\n");
            foreach (string file in SecurityFiles)
            {
                // "in use" is the text that rollback and verify-only tests expect to find
                // unchanged afterwards.
                home.Write("conf/security/" + file, "in use");
            }
        }
    }

    /// <summary>
    /// Starts the activator as the schedule module does (-s -g -a -catype -reminttype -caexpired
    /// -p ...), the server given as the alternative name of its own address.
    /// </summary>
    private static string Activate(AgentHome home, StubServer server, string arguments)
    {
        string hostPort = new Uri(server.HttpsUrl).Authority;
        string output;
        int exit = home.Run("CertificateActivator.exe", "-s -g " + UpdateId + " -a srv.example[" + hostPort + "] " + arguments +
            " -p PROXYNOTCONFIGURED", out output);
        // The run's stdout and stderr become the failure message, so a non-zero exit shows what
        // the program printed.
        Assert.True(exit == 0, output);
        // Reading the per-update log also fails the test if the run never created it.
        return File.ReadAllText(home.PathOf("logs", "system-update", UpdateId, "certificate-activator.log"));
    }

    private static string[] Statuses(StubServer server)
    {
        string file = server.PathOf("statuses", DeviceId, UpdateId);
        // Each line is tab-separated and must hold at least two fields; only the first two are
        // kept. For example, "FINISHED\tFINISHED\t..." becomes "FINISHED FINISHED". A missing file
        // gives an empty array, which CancelledRemintIsCleanedUp expects.
        return File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Split('\t')[0] + " " + l.Split('\t')[1]).ToArray() : new string[0];
    }

    private static string Registry(AgentHome home, string key)
    {
        // Mono keeps each registry key as a folder with a values.xml under MONO_REGISTRY_PATH,
        // which StartInfo points at the tree's registry folder. A key that was never written reads
        // as "".
        string file = home.PathOf("registry", "LocalMachine", key, "values.xml");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    /// <summary>
    /// Runs a tool directly rather than through mono, and fails the test on any non-zero exit code.
    /// </summary>
    private static string Run(string program, string arguments, string homeDir = null)
    {
        ProcessStartInfo psi = new ProcessStartInfo(program, arguments);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        if (homeDir != null)
        {
            // Only cert-sync needs a HOME of the tree; other tools keep the test process's
            // environment.
            psi.EnvironmentVariables["HOME"] = homeDir;
        }
        using (Process p = Process.Start(psi))
        {
            // stdout and stderr are joined so that the assertion message, and the keytool listings
            // checked by callers, see both.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, program + " " + arguments + ": " + output);
            return output;
        }
    }

    /// <summary>A CA of an outside authority and a server certificate with its key (DER) that it signed.</summary>
    private static void ExternalCertificates(AgentHome home, string caName, string serverName = "satellite.example")
    {
        string dir = home.PathOf("external");
        Directory.CreateDirectory(dir);
        // A self-signed CA, valid for 30 days, whose basicConstraints marks it as a CA so that it
        // can sign the server certificate below.
        Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -subj \"/CN=" + caName + "/O=Outside\" -addext basicConstraints=critical,CA:TRUE" +
            " -keyout " + dir + "/ca.key -out " + dir + "/ca.pem");
        // A new key and signing request whose CN is serverName; the zone test passes srv.example
        // so the certificate names the host that the activator is given.
        Run("openssl", "req -newkey rsa:2048 -nodes -subj /CN=" + serverName + " -keyout " + dir + "/server.key -out " + dir + "/server.csr");
        // -CAcreateserial writes a serial file beside ca.pem; the server certificate is valid for
        // 20 days, inside the CA's 30.
        Run("openssl", "x509 -req -days 20 -in " + dir + "/server.csr -CA " + dir + "/ca.pem -CAkey " + dir + "/ca.key -CAcreateserial -out " + dir + "/server.pem");
        // The key in DER form is the key.der that the tests copy into the remint repository.
        Run("openssl", "pkey -in " + dir + "/server.key -outform DER -out " + dir + "/key.der");
    }

    [Fact]
    public void HelpPrintsTheUsage()
    {
        using (AgentHome home = new AgentHome())
        {
            // The schedule file is written even here, since the activator needs it to start.
            Schedule(home);
            string output;
            Assert.Equal(0, home.Run("CertificateActivator.exe", "--help", out output, 60));
            Assert.Contains("Usage: CertificateActivator.exe (-g <certificate_update_guid>)", output);
            // The usage hint goes to the init log directly under logs, not to a per-update folder.
            Assert.Contains("Specify command line arguments", File.ReadAllText(home.PathOf("logs", "certificate-activator-init.log")));
        }
    }

    [Fact]
    public void WithoutAnUpdateGuidNothingRuns()
    {
        using (AgentHome home = new AgentHome())
        {
            Schedule(home);
            string output;
            Assert.Equal(0, home.Run("CertificateActivator.exe", "-s -a srv[127.0.0.1:1] -reminttype Zone", out output, 60));
            Assert.Contains("Specify the certificate update guid", File.ReadAllText(home.PathOf("logs", "certificate-activator-init.log")));
            // Without -g the schedule file is kept and no per-update log folder is made.
            Assert.True(File.Exists(home.PathOf("conf", "CertificateActivator.xml")));
            Assert.False(Directory.Exists(home.PathOf("logs", "system-update")));
        }
    }

    /// <summary>
    /// A zone remint on a plain agent: the registry gets the new CA subject, and
    /// initial-web-service gets the served certificate. The schedule and update folders are cleaned
    /// up, and a cleanup file is written from the schedule's elements.
    /// </summary>
    [Fact]
    public void AgentActivationOnAZoneRemint()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            // CurrentCACert and CertCleanUpSchedule must come through into PostRemintCleanUp.xml,
            // as the asserts at the end check.
            Device(home, server, false, "<CurrentCACert>old-ca</CurrentCACert><CertCleanUpSchedule>" +
                "<Schedule xmlns=\"http://www.novell.com/TalsaRio/v1.0\"><RunOnce>2030-01-01</RunOnce></Schedule></CertCleanUpSchedule>");
            // The new zone CA is the server's; the old one is in the registry export of the update.
            home.Write("remint-repo/ca.cert", File.ReadAllText(server.PathOf("ca", "ca.cert")));
            // The old CA's subject, one line, in the update's registry export.
            home.Write("logs/system-update/" + UpdateId + "/RegistryOut.txt", "CN=Old Zone CA, O=Talsario\n");
            // The old certificate is written as a PEM block after the URL and key lines, so the
            // file has the layout the activator rewrites.
            string oldCert = Convert.ToBase64String(new X509Certificate2(server.PathOf("ca", "ca.cert")).RawData);
            string webService = home.Write("conf/initial-web-service", server.HttpsUrl + "zenworks-registration/registration\nregistration-key\n" +
                "-----BEGIN CERTIFICATE-----\n" + oldCert + "\n-----END CERTIFICATE-----\n");
            // The agent restart (and its wait of 5 minutes) was done by an earlier run.
            home.Write("conf/security/" + UpdateId + "/agentActivationCPR", "AGENT_SERVICE_RESTART=True\n");

            string log = Activate(home, server, "-catype Internal -reminttype Zone -caexpired false");

            Assert.Contains("Starting service...TalsarioRemoteManagementService", log);
            Assert.Contains("CN=Stand-in CA, O=Talsario", Registry(home, "software/wow6432node/novell/zcm"));
            string[] lines = File.ReadAllLines(webService);
            Assert.Equal(server.HttpsUrl + "zenworks-registration/registration", lines[0]);
            Assert.Equal("registration-key", lines[1]);
            // Only the first certificate of https.cert counts: the file's fourth line onward, up
            // to the END line, must be its base64.
            X509Certificate2 served = CertificatesOf(server.PathOf("ca", "https.cert"))[0];
            Assert.Equal(Convert.ToBase64String(served.RawData), string.Concat(lines.Skip(3).TakeWhile(l => !l.StartsWith("-----"))));
            // A .bak of the old file is left beside the rewritten one.
            Assert.True(File.Exists(webService + ".bak"));
            string cleanup = File.ReadAllText(home.PathOf("conf", "PostRemintCleanUp.xml"));
            Assert.Contains("<OldCACertificate>old-ca</OldCACertificate>", cleanup);
            Assert.Contains("<RunOnce>2030-01-01</RunOnce>", cleanup);
            Assert.False(File.Exists(home.PathOf("conf", "CertificateActivator.xml")));
            // The remint repository folder stays but is emptied, while conf/security is removed
            // entirely.
            Assert.Empty(Directory.GetFiles(home.PathOf("remint-repo")));
            Assert.False(Directory.Exists(home.PathOf("conf", "security")));
        }
    }

    /// <summary>
    /// A zone remint takes the server's certificate for the initial-web-service file only from a
    /// host that the certificate names or that is known for it (srv.example at 127.0.0.1 here),
    /// even when the new zone CA issued it.
    /// </summary>
    [Fact]
    public void ZoneRemintRefusesACertificateForAnotherHost()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer(data =>
        {
            // The callback is given the server's data folder. The files it copies there make the
            // Zone CA the server's CA and a certificate for srv.example its HTTPS certificate.
            ExternalCertificates(home, "Zone CA", "srv.example");
            Directory.CreateDirectory(Path.Combine(data, "ca"));
            foreach (string[] pair in new[] { new[] { "ca.pem", "ca.cert" }, new[] { "ca.key", "ca.key" }, new[] { "server.pem", "https.cert" }, new[] { "server.key", "https.key" } })
            {
                File.Copy(home.PathOf("external", pair[0]), Path.Combine(data, "ca", pair[1]));
            }
        }))
        {
            Device(home, server, false);
            home.Write("remint-repo/ca.cert", File.ReadAllText(server.PathOf("ca", "ca.cert")));
            home.Write("logs/system-update/" + UpdateId + "/RegistryOut.txt", "CN=Old Zone CA, O=Talsario\n");
            // localhost is neither the name in the certificate nor the address srv.example is
            // given for, so the host check refuses the certificate.
            string url = server.HttpsUrl.Replace("127.0.0.1", "localhost") + "zenworks-registration/registration";
            string webService = home.Write("conf/initial-web-service", url + "\nregistration-key\n");
            home.Write("conf/security/" + UpdateId + "/agentActivationCPR", "AGENT_SERVICE_RESTART=True\n");

            string log = Activate(home, server, "-catype Internal -reminttype Zone -caexpired false");

            // The file is left exactly as written, with no certificate appended.
            Assert.Equal(url + "\nregistration-key\n", File.ReadAllText(webService));
            Assert.Contains("does not match the known certificate for host : localhost", log);
        }
    }

    /// <summary>
    /// A satellite's switch-over: the new files wait in the update's security folder; -caexpired
    /// with no initial-web-service file holds the agent restart (and its wait of 5 minutes) back.
    /// </summary>
    [Fact]
    public void SatelliteActivationWithTheInternalCA()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            Device(home, server, true);
            foreach (string file in SecurityFiles)
            {
                home.Write("conf/security/" + UpdateId + "/" + file + ".tmp", "new " + file);
            }
            string renewed = File.ReadAllText(server.PathOf("ca", "https.cert"));
            // future.pem is the renewed certificate the activation needs; the rollback test leaves
            // it out.
            server.Write("ca/certs/" + DeviceId + "/future.pem", renewed);

            string log = Activate(home, server, "-catype Internal -reminttype Server -caexpired true");

            foreach (string file in SecurityFiles)
            {
                Assert.Equal("new " + file, File.ReadAllText(home.PathOf("conf", "security", file)));
            }
            // After the switch, current.pem holds exactly what future.pem held.
            Assert.Equal(renewed, File.ReadAllText(server.PathOf("ca", "certs", DeviceId, "current.pem")));
            // The newline inside the value tag matches how the registry file is laid out on disk.
            Assert.Contains("<value name=\"CAIsExternal\"\ntype=\"int\">0</value>", Registry(home, "software/novell/zcm"));
            Assert.Equal(new[] { "FINISHED FINISHED" }, Statuses(server));
            Assert.Contains(UpdateId, File.ReadAllText(home.PathOf("work", "system-update", "updates-completed")));
            // The service stop and start come from the satellite switch-over; the services were
            // all written as Running by Device.
            Assert.Contains("Stopping service...TalsarioJettyService", log);
            Assert.Contains("Starting service...TalsarioJettyService", log);
            // The agent's part waits for the next run.
            Assert.True(File.Exists(home.PathOf("conf", "CertificateActivator.xml")));
        }
    }

    /// <summary>
    /// No future.pem exists on the server, so activation fails after the files were staged. The
    /// lower-case catype value is passed as the program receives it.
    /// </summary>
    [Fact]
    public void SatelliteActivationRollsBackWhenTheServerHasNoRenewedCertificate()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            Device(home, server, true);
            foreach (string file in SecurityFiles)
            {
                home.Write("conf/security/" + UpdateId + "/" + file + ".tmp", "new " + file);
            }

            string log = Activate(home, server, "-catype internal -reminttype Server -caexpired true");

            Assert.Contains("Rolling back the files", log);
            foreach (string file in SecurityFiles)
            {
                Assert.Equal("in use", File.ReadAllText(home.PathOf("conf", "security", file)));
                // The staged .tmp files are kept, and the in-use files keep their "in use" text.
                Assert.Equal("new " + file, File.ReadAllText(home.PathOf("conf", "security", UpdateId, file + ".tmp")));
            }
            Assert.Equal(new[] { "CERTIFICATE_ACTIVATION_FAILED CERTIFICATE_ACTIVATION_FAILED" }, Statuses(server));
            // A failed switch writes no registry values at all.
            Assert.Equal("", Registry(home, "software/novell/zcm"));
        }
    }

    /// <summary>
    /// An outside CA: its certificate, the server certificate and the key wait in the remint
    /// repository. The first run cannot build the keystore (keytool refuses the short key
    /// password) and leaves the files in use; the second, with the password set right, switches.
    /// </summary>
    [Fact]
    public void SatelliteActivationWithAnExternalCA()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            Device(home, server, true);
            ExternalCertificates(home, "Outside Root CA");
            home.Write("conf/security/" + UpdateId + "/externalRemintInProgress", "EXTERNAL_CERT_REGISTERED=false\n");
            home.Write("remint-repo/ca.pem", File.ReadAllText(home.PathOf("external", "ca.pem")));
            home.Write("remint-repo/server.pem", File.ReadAllText(home.PathOf("external", "server.pem")));
            File.Copy(home.PathOf("external", "key.der"), home.PathOf("remint-repo", "key.der"));
            string arguments = "-catype external -rmode manual -cn Outside@123#Root@123#CA -reminttype Server -caexpired true";
            string settings = File.ReadAllText(home.PathOf("conf", "security", "jetty.properties"));
            WithMachineTrust(home.PathOf("external", "ca.pem"), () =>
            {
                // keytool refuses this key password, so the first run must leave jetty.keystore as
                // it was.
                home.Write("conf/security/jetty.properties", settings.Replace("key-pass", "short"));
                Activate(home, server, arguments);
                Assert.Equal("in use", File.ReadAllText(home.PathOf("conf", "security", "jetty.keystore")));
                // The second run uses the original password and completes the switch.
                home.Write("conf/security/jetty.properties", settings);
                Activate(home, server, arguments);
            });

            X509Certificate2 serverCert = new X509Certificate2(home.PathOf("external", "server.pem"));
            // Two statuses per run: pending then failed for the first, pending then finished for
            // the second.
            Assert.Equal(new[] { "PENDING_CERTIFICATE_ACTIVATION PENDING_CERTIFICATE_ACTIVATION", "CERTIFICATE_ACTIVATION_FAILED CERTIFICATE_ACTIVATION_FAILED",
                "PENDING_CERTIFICATE_ACTIVATION PENDING_CERTIFICATE_ACTIVATION", "FINISHED FINISHED" }, Statuses(server));
            // The certificate is uploaded once per run, both times.
            Assert.Equal(new[] { "NEW_CERTIFICATE_UPLOADED", "NEW_CERTIFICATE_UPLOADED" }, File.ReadAllLines(server.PathOf("ca", "op-status", DeviceId)));
            Assert.Equal(serverCert.Thumbprint, CertificatesOf(server.PathOf("ca", "certs", DeviceId, "current.pem"))[0].Thumbprint);
            Assert.Equal(serverCert.Thumbprint, new X509Certificate2(home.PathOf("conf", "security", "casaSigning.cer")).Thumbprint);
            // The rebuilt keystore opens with store-pass and holds the jetty alias.
            Assert.Contains("jetty", Run("keytool", "-list -keystore " + home.PathOf("conf", "security", "jetty.keystore") + " -storepass store-pass"));
            // The client store opens with changeit and holds an entry whose listing includes
            // signing.
            Assert.Contains("signing", Run("keytool", "-list -keystore " + home.PathOf("conf", "security", "ats-client-store.jks") + " -storepass changeit"));
            Assert.Contains("<value name=\"CAIsExternal\"\ntype=\"int\">1</value>", Registry(home, "software/novell/zcm"));
        }
    }

    /// <summary>
    /// -checkCert, as the module sends it on a verification event, only validates and registers the
    /// uploaded certificate; then the same with a key that does not match, and with a marker file
    /// that cannot be read.
    /// </summary>
    [Fact]
    public void VerifyOnlyReportsWhatTheValidationFound()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            Device(home, server, true);
            ExternalCertificates(home, "Outside Root CA");
            string marker = home.Write("conf/security/" + UpdateId + "/externalRemintInProgress", "EXTERNAL_CERT_REGISTERED=false\n");
            home.Write("remint-repo/ca.pem", File.ReadAllText(home.PathOf("external", "ca.pem")));
            home.Write("remint-repo/server.pem", File.ReadAllText(home.PathOf("external", "server.pem")));
            File.Copy(home.PathOf("external", "key.der"), home.PathOf("remint-repo", "key.der"));
            string arguments = "-catype External -rmode manual -cn Outside@123#Root@123#CA -reminttype Server -caexpired false -checkCert";
            string log = null;
            WithMachineTrust(home.PathOf("external", "ca.pem"), () =>
            {
                // The first run has a matching key and a readable marker, so it reports pending
                // activation; only its log is checked for service stops.
                log = Activate(home, server, arguments);
                // A fresh RSA key that does not match the server certificate makes the second run
                // report KEY_PAIR_VALIDATION_FAILED.
                Run("openssl", "genpkey -algorithm RSA -outform DER -out " + home.PathOf("remint-repo", "key.der"));
                Activate(home, server, arguments);
                // A marker value other than true or false makes the third run report
                // ERROR_GENERIC.
                File.WriteAllText(marker, "EXTERNAL_CERT_REGISTERED=maybe\n");
                Activate(home, server, arguments);
            });

            Assert.Equal(new[] { "PENDING_CERTIFICATE_ACTIVATION PENDING_CERTIFICATE_ACTIVATION",
                "CERTIFICATE_VERIFICATION_FAILED KEY_PAIR_VALIDATION_FAILED", "CERTIFICATE_VERIFICATION_FAILED ERROR_GENERIC" }, Statuses(server));
            // Only the first, valid run uploads the certificate.
            Assert.Equal(new[] { "NEW_CERTIFICATE_UPLOADED" }, File.ReadAllLines(server.PathOf("ca", "op-status", DeviceId)));
            Assert.DoesNotContain("Stopping service", log);
            Assert.Equal("in use", File.ReadAllText(home.PathOf("conf", "security", "jetty.keystore")));
        }
    }

    /// <summary>
    /// The server lists the remint as cancelled: its schedule file and the security folders of the
    /// cancelled remints go. The server is found through the configuration-servers file once the
    /// server of the command line does not answer.
    /// </summary>
    [Fact]
    public void CancelledRemintIsCleanedUp()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            Device(home, server, false);
            // A second cancelled remint whose security folder must also go.
            string other = "5000000000fc50000000201401010000";
            server.Write("canceled-remints", UpdateId + " REMINT_CANCEL_SUCCESS\n" + other + " REMINT_CANCEL_SUCCESS\n");
            home.Write("conf/security/" + UpdateId + "/agentActivationCPR", "");
            // Writing any file creates the update's security folder; its content does not matter
            // here.
            home.Write("conf/security/" + other + "/server.csr", "");
            home.Write("logs/system-update/" + UpdateId + "/configuration-servers.txt",
                "Configuration servers\n---------------------\n" + new Uri(server.HttpsUrl).Authority + "\n");

            string output;
            Assert.Equal(0, home.Run("CertificateActivator.exe", "-s -g " + UpdateId + " -a srv.example[127.0.0.1:1] -catype Internal" +
                " -reminttype Zone -caexpired false -p PROXYNOTCONFIGURED", out output));

            Assert.False(File.Exists(home.PathOf("conf", "CertificateActivator.xml")));
            // conf/security must still exist, since GetDirectories would throw otherwise. The only
            // names left are the three service files, so both update folders are gone.
            Assert.Equal(new[] { "TalsarioAgentService", "TalsarioJettyService", "TalsarioRemoteManagementService" },
                Directory.GetDirectories(home.PathOf("conf", "security")).Concat(Directory.GetFiles(home.PathOf("services"))).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            // A cleaned-up cancel reports no status to the server.
            Assert.Empty(Statuses(server));
        }
    }

    /// <summary>
    /// A cancel in progress, a failed update and a verification event on a plain agent each leave
    /// the remint as it is.
    /// </summary>
    [Fact]
    public void StartedCancelFailedUpdateAndVerificationLeaveTheRemintAlone()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            Device(home, server, false);
            home.Write("conf/security/" + UpdateId + "/agentActivationCPR", "");
            // A cancel only in progress leaves the schedule and security folder in place.
            server.Write("canceled-remints", UpdateId + " REMINT_CANCEL_STARTED\n");
            string log = Activate(home, server, "-catype Internal -reminttype Zone -caexpired false");
            Assert.Contains("The remint cancel has been initiated and is in progress", log);

            // The update's status log ends with zenupdater's error.
            server.Write("canceled-remints", "");
            // The last line of the status log carries ERROR_DURING_INSTALL in its bracketed
            // fields, so this run is stopped with a failure message.
            home.Write("logs/system-update/" + UpdateId + "/system-update.log", "[ERROR] [12/01/2026 10:00:00.000] [42] [zenupdater] [] [root] " +
                "[SystemUpdate] [ERROR_DURING_INSTALL] [ERROR] [] [] [] [TalsaRio] \n");
            log = Activate(home, server, "-catype Internal -reminttype Zone -caexpired false");
            Assert.Contains("System Update failed with errors", log);

            File.Delete(home.PathOf("logs", "system-update", UpdateId, "system-update.log"));
            // -checkCert on a tree that is not a satellite: with no status log left, only the flag
            // is in play for this run.
            log = Activate(home, server, "-catype Internal -reminttype Zone -caexpired false -checkCert");

            Assert.True(File.Exists(home.PathOf("conf", "CertificateActivator.xml")));
            Assert.True(File.Exists(home.PathOf("conf", "security", UpdateId, "agentActivationCPR")));
            Assert.DoesNotContain("Stopping service", log);
        }
    }

    /// <summary>Runs the action with the CA in the machine's trust store, as IMPORTCA leaves it.</summary>
    private static void WithMachineTrust(string caFile, Action action)
    {
        X509Certificate2 ca = new X509Certificate2(caFile);
        // The LocalMachine root store is shared by processes on the machine, so the activator's
        // own runs see the CA added here.
        X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(ca);
        try
        {
            action();
        }
        finally
        {
            // Removed in finally so that later tests do not trust the outside CA, even when an
            // assertion inside the action fails.
            store.Remove(ca);
            store.Close();
        }
    }

    private static X509Certificate2[] CertificatesOf(string pemFile)
    {
        // Splits on the END marker and keeps only pieces holding a BEGIN; a trailing newline piece
        // is dropped. Each piece is decoded from the text after the 27-character BEGIN marker, and
        // Convert.FromBase64String skips the line breaks. A file with two certificates splits into
        // three pieces and gives two certificates.
        return File.ReadAllText(pemFile).Split(new[] { "-----END CERTIFICATE-----" }, StringSplitOptions.RemoveEmptyEntries)
            .Where(b => b.Contains("BEGIN")).Select(b => new X509Certificate2(Convert.FromBase64String(
                b.Substring(b.IndexOf("-----BEGIN CERTIFICATE-----") + 27)))).ToArray();
    }
}
