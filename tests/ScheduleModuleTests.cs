/*
 * Runs CertificateScheduleModule.dll inside AgentHost.exe in a fresh AgentHome, then checks the
 * host's printed output and the files left in the tree. Most tests first write the schedule files
 * the module reads under conf (CertificateActivator.xml, PostRemintCleanUp.xml), and some also
 * mark a ZENServer service as running or set up a StubServer. Each test runs the host once and
 * then checks which events were scheduled or fired, and what the activator, the configure command
 * or the cleanup left behind. Schedule and RemintFile build the XML that the tests write, and
 * RunHost fails the test on a non-zero exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

public class ScheduleModuleTests
{
    /// <summary>
    /// UpdateId goes into UpdateGUID and also names the activator's log folder under
    /// logs/system-update. DeviceId is only used to register the device with StubServer.
    /// </summary>
    private const string UpdateId = "5000000000F4084983F7A1B722B70240";
    private const string DeviceId = "0123456789abcdef0123456789abcdef";

    /// <summary>A schedule of the agent's scheduler stand-in, due at the given time.</summary>
    public static string Schedule(string uniqueId, string startTime)
    {
        // The StartTime decides when the event runs. Tests with 2099 expect nothing to fire during
        // the run, while tests with 2020 expect the events to run within the same host run.
        return "<Schedule xmlns=\"http://www.novell.com/TalsaRio/v1.0\"><UniqueID>" + uniqueId + "</UniqueID><StartTime>" + startTime + "</StartTime></Schedule>";
    }

    /// <summary>CertificateActivator.xml as CREATESCHEDULE writes it: the options under a Remint root.</summary>
    public static string RemintFile(params string[] elements)
    {
        // Elements are joined exactly as given, with no namespace, so callers must pass whole,
        // well-formed element strings.
        return "<Remint>" + string.Concat(elements) + "</Remint>";
    }

    /// <summary>
    /// The optional seconds text is appended after the module name. It is empty by default, and
    /// only the refresh test passes "0". A non-zero exit fails the test, with the whole output as
    /// the message.
    /// </summary>
    private static string RunHost(AgentHome home, string seconds = "")
    {
        string output;
        Assert.True(home.Run("AgentHost.exe", "CertificateScheduleModule.dll " + seconds, out output) == 0, output);
        return output;
    }

    [Fact]
    public void StartRegistersAndStopUnregisters()
    {
        using (AgentHome home = new AgentHome())
        {
            // No conf file exists here, so the refresh finds no schedule file and still reports
            // Success. AuthSatelliteRefreshHandler is a dependency because there is no ZENServer
            // service file; compare the primary server test.
            string output = RunHost(home);
            Assert.Contains("Registered refresh handler CertificateSchedulerRefreshHandler for GeneralRefresh", output);
            Assert.Contains("Refreshing CertificateSchedulerRefreshHandler, dependencies: AuthSatelliteRefreshHandler", output);
            Assert.Contains("There is no schedule file", output);
            Assert.Contains("Refresh CertificateSchedulerRefreshHandler: Success", output);
            Assert.Contains("Unregistered refresh handler CertificateSchedulerRefreshHandler", output);
            // Each of the three event ids must be registered when the module starts and
            // unregistered when it stops.
            foreach (string id in new[] { "ActivateCertificateEvent", "VerifyCertificateEvent", "PostRemintCleanUpEvent" })
            {
                Assert.Contains("Registered callback for " + id, output);
                Assert.Contains("Unregistered callback for " + id, output);
            }
            Assert.Contains("Stop: Stopped", output);
        }
    }

    [Fact]
    public void RefreshSchedulesActivationAndVerificationFromTheRemintFile()
    {
        using (AgentHome home = new AgentHome())
        {
            // Every option is present, so every KEY=value pair appears in the scheduled data
            // below.
            home.Write("conf/CertificateActivator.xml", RemintFile(
                "<UpdateGUID>" + UpdateId + "</UpdateGUID><AltHostNames>127.0.0.1[localhost]</AltHostNames>",
                "<CAType>External</CAType><RemintType>ZONE</RemintType><ZoneCAExpired>false</ZoneCAExpired>",
                "<RemintMode>SERVER</RemintMode><CommonName>Zone CA</CommonName>",
                "<CertActivationSchedule>" + Schedule("ACTIVATE", "2099-01-01T02:00:00") + "</CertActivationSchedule>",
                "<CertVerificationSchedule>" + Schedule("VERIFY", "2099-01-02T02:00:00") + "</CertVerificationSchedule>"));
            // The remint file wins: the cleanup file is read only without it.
            home.Write("conf/PostRemintCleanUp.xml", "<PostRemint><OldCACertificate>x</OldCACertificate><CertCleanUpSchedule>" +
                Schedule("CLEANUP", "2099-01-03T02:00:00") + "</CertCleanUpSchedule></PostRemint>");

            string output = RunHost(home, "0");
            // The data is the remint elements in file order, with names mapped: UpdateGUID becomes
            // SYSTEM_UPDATE_GUID, AltHostNames becomes ALT_HOST_NAMES, CAType becomes CA_TYPE, and
            // so on.
            string data = " with SYSTEM_UPDATE_GUID=" + UpdateId + ", ALT_HOST_NAMES=127.0.0.1[localhost], CA_TYPE=External, REMINT_TYPE=ZONE, " +
                "ZONE_CA_EXPIRED=false, REMINT_MODE=SERVER, COMMON_NAME=Zone CA";
            // Events are numbered in the order they are scheduled: activation is #1 and
            // verification is #2.
            Assert.Contains("Scheduled ActivateCertificateEvent #1 at 2099-01-01T02:00:00" + data, output);
            Assert.Contains("Scheduled VerifyCertificateEvent #2 at 2099-01-02T02:00:00" + data, output);
            // Only the StartTime of the schedule may appear in the output, never its XML.
            Assert.DoesNotContain("<UniqueID>ACTIVATE</UniqueID>", output);
            Assert.DoesNotContain("Scheduled PostRemintCleanUpEvent", output);
            // Both start times are in 2099, so nothing may fire during the run.
            Assert.DoesNotContain("Firing", output);
            Assert.Contains("Refresh CertificateSchedulerRefreshHandler: Success", output);
        }
    }

    [Fact]
    public void UnreadableRemintFileFailsTheRefresh()
    {
        using (AgentHome home = new AgentHome())
        {
            // The document is cut short and cannot be parsed. The refresh must report Failure and
            // schedule nothing, yet the host still exits with 0, as RunHost requires.
            home.Write("conf/CertificateActivator.xml", "<Remint><UpdateGUID>");
            string output = RunHost(home);
            Assert.Contains("Error adding Activation/Verification schedule to agent scheduler", output);
            Assert.Contains("Refresh CertificateSchedulerRefreshHandler: Failure", output);
            Assert.DoesNotContain("Scheduled", output);
        }
    }

    /// <summary>
    /// Both events start the activator with the schedule's values and wait for it; the server
    /// says a cancel of the remint is in progress, so each run ends there.
    /// </summary>
    [Fact]
    public void ActivationAndVerificationEventsRunTheActivator()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            // The device is registered for UpdateId, a cancel of that remint is recorded in the
            // server's canceled-remints file, and the tree is made to trust the server.
            server.AddDevice(DeviceId, "device-password", home, UpdateId);
            server.Write("canceled-remints", UpdateId + " REMINT_CANCEL_STARTED\n");
            server.TrustedBy(home);
            home.Write("cache/zmd/settings/SystemUpdate.xml", "<SystemUpdate><CertificateActivatorLogLevel>0</CertificateActivatorLogLevel></SystemUpdate>");
            // The alternative host name is srv.example followed by the server's HTTPS host and
            // port in brackets.
            string servers = "srv.example[" + new Uri(server.HttpsUrl).Authority + "]";
            home.Write("conf/CertificateActivator.xml", RemintFile(
                "<UpdateGUID>" + UpdateId + "</UpdateGUID><AltHostNames>" + servers + "</AltHostNames>",
                "<CAType>Internal</CAType><RemintType>Zone</RemintType><ZoneCAExpired>false</ZoneCAExpired>",
                "<CertActivationSchedule>" + Schedule("ACTIVATE", "2020-01-01T02:00:00") + "</CertActivationSchedule>",
                "<CertVerificationSchedule>" + Schedule("VERIFY", "2020-01-02T02:00:00") + "</CertVerificationSchedule>"));

            string output = RunHost(home);
            // Each switch comes from one remint element: -g from UpdateGUID, -a from AltHostNames,
            // then -catype, -reminttype and -caexpired. -s and -p PROXYNOTCONFIGURED are added
            // with no element. The trailing newline stops the first check from matching the
            // verification line, which adds -checkCert.
            string arguments = "Arguments : -s -g " + UpdateId + " -a " + servers + " -catype Internal -reminttype Zone -caexpired false -p PROXYNOTCONFIGURED";
            Assert.Contains(arguments + "\n", output);
            Assert.Contains(arguments + " -checkCert\n", output);
            // Splitting gives one more piece than there are matches, so the result 2 means the
            // cancel message was logged exactly twice, once for each event.
            string log = File.ReadAllText(home.PathOf("logs", "system-update", UpdateId, "certificate-activator.log"));
            Assert.Equal(2, log.Split(new[] { "The remint cancel has been initiated and is in progress" }, StringSplitOptions.None).Length - 1);
        }
    }

    /// <summary>
    /// A value missing from the schedule file leaves its switch out; without the alternative host
    /// names the activator has no server to ask and ends there.
    /// </summary>
    [Fact]
    public void MissingAltHostNamesLeaveTheActivatorWithoutAServer()
    {
        using (AgentHome home = new AgentHome())
        {
            home.Write("conf/CertificateActivator.xml", RemintFile("<UpdateGUID>" + UpdateId + "</UpdateGUID><CAType>Internal</CAType>",
                "<CertActivationSchedule>" + Schedule("ACTIVATE", "2020-01-01T02:00:00") + "</CertActivationSchedule>"));

            string output = RunHost(home);
            // The switches of missing elements are left out: there is no -a, -reminttype or
            // -caexpired, and -s, -g and -p remain.
            Assert.Contains("Arguments : -s -g " + UpdateId + " -catype Internal -p PROXYNOTCONFIGURED\n", output);
            // Without a server, the activator writes to an init log directly under logs rather
            // than to the per-update folder.
            Assert.Contains("Unable to parse commandline arguments to retrieve server uri", File.ReadAllText(home.PathOf("logs", "certificate-activator-init.log")));
            // The failed run leaves the schedule file in place.
            Assert.True(File.Exists(home.PathOf("conf", "CertificateActivator.xml")));
        }
    }

    [Fact]
    public void OnAPrimaryServerTheEventsRunTheConfigureCommand()
    {
        using (AgentHome home = new AgentHome())
        {
            // A running ZENServer service empties the refresh's dependency list and makes both
            // events run the configure command instead of the activator.
            home.Write("services/ZENServer", "Status=Running");
            home.Write("conf/CertificateActivator.xml", RemintFile(
                "<UpdateGUID>" + UpdateId + "</UpdateGUID><CAType>Internal</CAType><RemintType>ZONE</RemintType><ZoneCAExpired>false</ZoneCAExpired>",
                "<CertActivationSchedule>" + Schedule("ACTIVATE", "2020-01-01T02:00:00") + "</CertActivationSchedule>",
                "<CertVerificationSchedule>" + Schedule("VERIFY", "2020-01-02T02:00:00") + "</CertVerificationSchedule>"));

            string output = RunHost(home);
            Assert.Contains("Refreshing CertificateSchedulerRefreshHandler, dependencies: \n", output);
            // Each configure run leaves one line. The first line is activation; the second is
            // verification, which adds -DcheckCert=true.
            string[] runs = File.ReadAllLines(home.PathOf("logs", "novell-talsario-configure.log"));
            // Elements map to -D settings: UpdateGUID to -Dsuguid, CAType to -DcaType, RemintType
            // to -DremintType, and ZoneCAExpired to -DcaExpired.
            string settings = "-c ActivateCertificate -Dsuguid=" + UpdateId + " -DcaType=Internal -DremintType=ZONE -DcaExpired=false";
            Assert.Equal(2, runs.Length);
            Assert.EndsWith(settings, runs[0]);
            Assert.EndsWith(settings + " -DcheckCert=true", runs[1]);
        }
    }

    private static string Keytool(string arguments)
    {
        // It reads all of stdout before waiting, so a full pipe cannot stall keytool. A non-zero
        // exit fails the test, with the command and its output as the message.
        ProcessStartInfo psi = new ProcessStartInfo("keytool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, "keytool " + arguments + "\n" + output);
            return output;
        }
    }

    [Fact]
    public void CleanupRemovesTheOldCACertificateFromTheKeystoresAndTheMachineStore()
    {
        using (AgentHome home = new AgentHome())
        using (X509Store root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
        {
            home.Write("services/ZENServer", "Status=Running");
            string der = home.PathOf("old.der");
            // Makes a self-signed certificate, valid for two days, in DER form. Only the
            // certificate is used afterwards.
            Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout " + home.PathOf("old.key") +
                " -subj \"/CN=Old Zone CA\" -days 2 -outform DER -out " + der) { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            X509Certificate2 old = new X509Certificate2(der);
            string zenStore = home.PathOf("conf", "security", "zenCaCertStore");
            string zeusStore = home.PathOf("ZeUS", "conf", "security", "zeustruststore");
            home.Write("conf/security/zenCacertPassphrase.txt", "zen store pass\n");
            Directory.CreateDirectory(Path.GetDirectoryName(zeusStore));
            // The certificate is stored twice in the zen store, under zenca_0 and zenca_<serial>.
            // The later count of 0 entries shows that the cleanup removed both.
            foreach (string alias in new[] { "zenca_0", "zenca_" + old.SerialNumber })
            {
                Keytool("-importcert -noprompt -storetype jks -keystore " + zenStore + " -storepass zenstorepass -alias " + alias + " -file " + der);
            }
            // The ZeUS alias is "zeus", the subject CN, "__", the issuer CN, "__" and the serial.
            // Both CNs are "Old Zone CA" because the certificate is self-signed.
            Keytool("-importcert -noprompt -storetype jks -keystore " + zeusStore + " -storepass \"<zeus-truststore-password>\" -alias \"zeusOld Zone CA__Old Zone CA__" +
                old.SerialNumber + "\" -file " + der);
            // The certificate is added to the local machine Root store, which outlives the
            // temporary tree, so the finally block removes it whatever the outcome.
            root.Open(OpenFlags.ReadWrite);
            root.Add(old);
            // The old certificate is written as PEM, that is, the DER in Base64 with line breaks
            // between the BEGIN and END lines. No CertificateActivator.xml exists, so this file is
            // read, and its past start time fires the cleanup during the run.
            home.Write("conf/PostRemintCleanUp.xml", "<PostRemint><OldCACertificate>-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(old.RawData, Base64FormattingOptions.InsertLineBreaks) +
                "\n-----END CERTIFICATE-----</OldCACertificate><CertCleanUpSchedule>" + Schedule("CLEANUP", "2020-01-01T00:00:00") + "</CertCleanUpSchedule></PostRemint>");
            try
            {
                string output = RunHost(home);
                Assert.Contains("Firing PostRemintCleanUpEvent to 1 callback(s)", output);
                // Any exception text in the output fails the test, even if it was only logged.
                Assert.DoesNotContain("Exception", output);
                Assert.Contains("zenCACertStore Cert Deletion call Exit Code: 0", output);
                Assert.Contains("ZEUScaTrustStore Cert Deletion call Exit Code: 0", output);
                Assert.Contains("Your keystore contains 0 entries", Keytool("-list -keystore " + zenStore + " -storepass zenstorepass"));
                Assert.Contains("Your keystore contains 0 entries", Keytool("-list -keystore " + zeusStore + " -storepass \"<zeus-truststore-password>\""));
                using (X509Store after = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    after.Open(OpenFlags.ReadOnly);
                    Assert.Empty(after.Certificates.Find(X509FindType.FindByThumbprint, old.Thumbprint, false));
                }
                // A finished cleanup deletes its schedule file.
                Assert.False(File.Exists(home.PathOf("conf", "PostRemintCleanUp.xml")));
            }
            finally
            {
                // The certificate is removed from the machine store even when an assertion above
                // has failed.
                root.Remove(old);
            }
        }
    }
}
