/*
 * Runs zenupdater.exe from a fresh AgentHome against a StubServer, then compares the statuses it
 * logs locally with what the server keeps. One test gives it the HTTPS URL the tree trusts. The
 * other re-registers the device with a password the tree doesn't hold and gives it the plain HTTP
 * URL.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// zenupdater against the stand-in server.
/// </summary>
public class ServerTests
{
    private const string DeviceId = "0123456789abcdef0123456789abcdef";
    private const string UpdateId = "C100D143446F4084983F7A1B722B7024";

    [Fact]
    public void ZenUpdaterStatusesAreKeptByTheServer()
    {
        using (AgentHome home = new AgentHome())
        using (StubServer server = new StubServer())
        {
            server.AddDevice(DeviceId, "device-password", home, UpdateId);
            // TrustedBy returns the base URL, and the talsario-systemupdate/ path is appended to
            // it.
            string url = server.TrustedBy(home);
            string source = home.Write("data/a.txt", "a");
            string control = home.Write("update.xml", ZenUpdaterTests.ControlFile(
                ZenUpdaterTests.Command("FILE_MOVE", source + ";" + home.PathOf("data", "b.txt"))));
            string log = home.PathOf("status.log");

            string output;
            int exit = home.Run("zenupdater.exe", "-c " + control + " -f " + log + " -g " + DeviceId + " -w -u " +
                url + "talsario-systemupdate/", out output);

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
            // The second registration gives the device a password that the tree doesn't hold.
            server.AddDevice(DeviceId, "changed-password", null, UpdateId);
            string control = home.Write("update.xml", ZenUpdaterTests.ControlFile(
                ZenUpdaterTests.Command("FILE_DELETE", home.Write("data/a.txt", "a"))));
            string log = home.PathOf("status.log");

            string output;
            int exit = home.Run("zenupdater.exe", "-c " + control + " -f " + log + " -g " + DeviceId + " -w -u " +
                server.HttpUrl + "talsario-systemupdate/", out output);

            Assert.True(exit == 0, output);
            Assert.Equal("FINISHED", ZenUpdaterTests.StatusLines(log).Last()[8]);
            // zenupdater still exits with 0 and logs FINISHED, but the server must never have
            // created its statuses folder.
            Assert.False(Directory.Exists(server.PathOf("statuses")));
        }
    }
}
