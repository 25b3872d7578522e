using System.IO;
using Xunit;

public class CertificateActivatorTests
{
    private const string UpdateId = "5000000000fc50000000201408261026";

    /// <summary>The schedule file that CREATESCHEDULE writes and the activator needs to start.</summary>
    private static void Schedule(AgentHome home, string extra = "")
    {
        home.Write("conf/CertificateActivator.xml", "<Remint><UpdateGUID>" + UpdateId + "</UpdateGUID>" + extra + "</Remint>");
    }

    [Fact]
    public void HelpPrintsTheUsage()
    {
        using (AgentHome home = new AgentHome())
        {
            Schedule(home);
            string output;
            Assert.Equal(0, home.Run("CertificateActivator.exe", "--help", out output, 60));
            Assert.Contains("Usage: CertificateActivator.exe (-g <certificate_update_guid>)", output);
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
            Assert.True(File.Exists(home.PathOf("conf", "CertificateActivator.xml")));
            Assert.False(Directory.Exists(home.PathOf("logs", "system-update")));
        }
    }
}
