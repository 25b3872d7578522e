using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Novell.Talsario.CAService;
using Novell.Talsario.SystemUpdate;
using Novell.Talsario.SystemUpdate.Utils;
using Xunit;

/// <summary>
/// The programs and the library's CA calls against the stand-in server. The CA calls run in this
/// process, with the device files of an AgentHome; the tests of this class run one at a time.
/// </summary>
public class ServerTests
{
    private const string DeviceId = "0123456789abcdef0123456789abcdef";
    private const string UpdateId = "C100D143446F4084983F7A1B722B7024";
    private const string RemintId = "5000000000000000000000000000ABCD";

    [Fact]
    public void ZenUpdaterStatusesAreKeptByTheServer()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            server.AddDevice(DeviceId, "device-password", home, UpdateId);
            string source = home.Write("data/a.txt", "a");
            string control = home.Write("update.xml", ZenUpdaterTests.ControlFile(
                ZenUpdaterTests.Command("FILE_MOVE", source + ";" + home.PathOf("data", "b.txt"))));
            string log = home.PathOf("status.log");

            string output;
            int exit = home.Run("zenupdater.exe", "-c " + control + " -f " + log + " -g " + DeviceId + " -w -u " +
                server.HttpsUrl + "talsario-systemupdate/", out output);

            Assert.True(exit == 0, output);
            // The first status goes out once more when the service is first reached.
            string[] logged = ZenUpdaterTests.StatusLines(log).Select(l => l[8] + "\t" + l[7] + "\t" + l[9]).ToArray();
            Assert.Equal(new[] { logged[0] }.Concat(logged), File.ReadAllLines(server.PathOf("statuses", DeviceId, UpdateId)));
            Assert.Equal("FINISHED", logged.Last().Split('\t')[0]);
        }
    }

    [Fact]
    public void ZenUpdaterFinishesWhenTheServerRefusesTheDevice()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            server.AddDevice(DeviceId, "device-password", home, UpdateId);
            server.AddDevice(DeviceId, "changed-password", null, UpdateId);
            string control = home.Write("update.xml", ZenUpdaterTests.ControlFile(
                ZenUpdaterTests.Command("FILE_DELETE", home.Write("data/a.txt", "a"))));
            string log = home.PathOf("status.log");

            string output;
            int exit = home.Run("zenupdater.exe", "-c " + control + " -f " + log + " -g " + DeviceId + " -w -u " +
                server.HttpUrl + "talsario-systemupdate/", out output);

            Assert.True(exit == 0, output);
            Assert.Equal("FINISHED", ZenUpdaterTests.StatusLines(log).Last()[8]);
            Assert.False(Directory.Exists(server.PathOf("statuses")));
        }
    }

    /// <summary>
    /// Runs the CA calls of the library as the device of a new install tree known to a new server.
    /// </summary>
    private static void WithCAService(Action<AgentHome, StubServer, string> test)
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            server.AddDevice(DeviceId, "device-password", home);
            SharedUtilities.DEVICE_GUID_FILE = home.PathOf("conf", "DeviceGuid");
            SoapUtil.DEVICE_DATA_FILE = home.PathOf("conf", "DeviceData");
            test(home, server, server.HttpUrl + "talsario-ca-service/");
        }
    }

    private static string MakeCSR(AgentHome home)
    {
        string csr = home.PathOf("server.csr");
        using (Process p = Process.Start(new ProcessStartInfo("openssl", "req -new -newkey rsa:2048 -nodes -keyout \"" +
            home.PathOf("server.key") + "\" -out \"" + csr + "\" -subj /CN=device.example/O=Talsario") { UseShellExecute = false, RedirectStandardError = true }))
        {
            p.StandardError.ReadToEnd();
            p.WaitForExit();
        }
        return csr;
    }

    [Fact]
    public void CSRIsSignedByTheServersCAOnceForAToken()
    {
        WithCAService((home, server, uri) =>
        {
            string csr = MakeCSR(home);
            string token = CertificateUtil.GetAuthToken(uri, null);
            Assert.False(string.IsNullOrEmpty(token));

            CSRResult result = CertificateUtil.SignCSR(csr, uri, token, true, "ca-server", RemintId, null);

            X509Certificate2 signed = new X509Certificate2(result.SignedCertFile);
            X509Certificate2 root = new X509Certificate2(result.RootCACertFile);
            Assert.Equal("device.example", signed.GetNameInfo(X509NameType.SimpleName, false));
            Assert.Equal(root.Subject, signed.Issuer);
            Assert.Equal(new X509Certificate2(server.PathOf("ca", "ca.cert")).RawData, root.RawData);
            Assert.Empty(result.IntermediateAuthorityCertFiles);
            // The token is used up.
            Assert.Null(CertificateUtil.SignCSR(csr, uri, token, true, "ca-server", RemintId, null));
        });
    }

    [Fact]
    public void CSRImportAndOperationStatusAreKept()
    {
        WithCAService((home, server, uri) =>
        {
            string csr = MakeCSR(home);
            Assert.Equal(3, CertificateUtil.ImportCSR(csr, uri, CertificateUtil.GetAuthToken(uri, null), null));
            Assert.NotEqual(3, CertificateUtil.ImportCSR(csr, uri, "not-a-token", null));
            Assert.Equal(0, CertificateUtil.UpdateCertificateOpStatus(uri, CertificateOpStatus.GENERATE_CSR_COMPLETE, null));

            Assert.True(File.Exists(server.PathOf("ca", "csr", DeviceId + ".csr")));
            Assert.Equal(new[] { "GENERATE_CSR_COMPLETE" }, File.ReadAllLines(server.PathOf("ca", "op-status", DeviceId)));
        });
    }

    [Fact]
    public void CancelledRemintIsListedAndNotSigned()
    {
        WithCAService((home, server, uri) =>
        {
            server.Write("canceled-remints", RemintId + " REMINT_CANCEL_SUCCESS\nFFFF0000FFFF0000FFFF0000FFFF0000 REMINT_CANCEL_STARTED\n");

            CanceledRemintObject[] cancelled = CertificateUtil.getCancelledGuids(uri, null);

            Assert.Equal(new[] { RemintId + " REMINT_CANCEL_SUCCESS", "FFFF0000FFFF0000FFFF0000FFFF0000 REMINT_CANCEL_STARTED" },
                cancelled.Select(c => c.GUID + " " + c.Status).ToArray());
            Assert.Null(CertificateUtil.SignCSR(MakeCSR(home), uri, CertificateUtil.GetAuthToken(uri, null), false, "ca-server", RemintId, null));
        });
    }

    [Fact]
    public void UnknownDeviceIsRefused()
    {
        WithCAService((home, server, uri) =>
        {
            File.Delete(server.PathOf("devices", DeviceId));

            WebException e = Assert.Throws<WebException>(() => CertificateUtil.GetAuthToken(uri, null));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
        });
    }
}
