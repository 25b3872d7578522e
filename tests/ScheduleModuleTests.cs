using System.IO;
using Xunit;

public class ScheduleModuleTests
{
    private const string UpdateId = "5000000000F4084983F7A1B722B70240";

    /// <summary>A schedule of the agent's scheduler stand-in, due at the given time.</summary>
    public static string Schedule(string uniqueId, string startTime)
    {
        return "<Schedule xmlns=\"http://www.novell.com/TalsaRio/v1.0\"><UniqueID>" + uniqueId + "</UniqueID><StartTime>" + startTime + "</StartTime></Schedule>";
    }

    /// <summary>CertificateActivator.xml as CREATESCHEDULE writes it: the options under a Remint root.</summary>
    public static string RemintFile(params string[] elements)
    {
        return "<Remint>" + string.Concat(elements) + "</Remint>";
    }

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
            string output = RunHost(home);
            Assert.Contains("Registered refresh handler CertificateSchedulerRefreshHandler for GeneralRefresh", output);
            Assert.Contains("Refreshing CertificateSchedulerRefreshHandler, dependencies: AuthSatelliteRefreshHandler", output);
            Assert.Contains("There is no schedule file", output);
            Assert.Contains("Refresh CertificateSchedulerRefreshHandler: Success", output);
            Assert.Contains("Unregistered refresh handler CertificateSchedulerRefreshHandler", output);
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
            string data = " with SYSTEM_UPDATE_GUID=" + UpdateId + ", ALT_HOST_NAMES=127.0.0.1[localhost], CA_TYPE=External, REMINT_TYPE=ZONE, " +
                "ZONE_CA_EXPIRED=false, REMINT_MODE=SERVER, COMMON_NAME=Zone CA";
            Assert.Contains("Scheduled ActivateCertificateEvent #1 at 2099-01-01T02:00:00" + data, output);
            Assert.Contains("Scheduled VerifyCertificateEvent #2 at 2099-01-02T02:00:00" + data, output);
            Assert.DoesNotContain("<UniqueID>ACTIVATE</UniqueID>", output);
            Assert.DoesNotContain("Scheduled PostRemintCleanUpEvent", output);
            Assert.DoesNotContain("Firing", output);
            Assert.Contains("Refresh CertificateSchedulerRefreshHandler: Success", output);
        }
    }

    [Fact]
    public void UnreadableRemintFileFailsTheRefresh()
    {
        using (AgentHome home = new AgentHome())
        {
            home.Write("conf/CertificateActivator.xml", "<Remint><UpdateGUID>");
            string output = RunHost(home);
            Assert.Contains("Error adding Activation/Verification schedule to agent scheduler", output);
            Assert.Contains("Refresh CertificateSchedulerRefreshHandler: Failure", output);
            Assert.DoesNotContain("Scheduled", output);
        }
    }
}
