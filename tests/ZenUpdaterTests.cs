/*
 * Tests that run zenupdater.exe inside a disposable AgentHome, feed it control XML built by
 * ControlFile and Command, and then check the resulting files, the exit code and the bracketed
 * fields of the status log. Each test writes its inputs through home.Write, which returns the full
 * path. It builds the other paths with home.PathOf and passes them on the command line.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class ZenUpdaterTests
{
    /// <summary>
    /// Passed to the updater with -g.
    /// </summary>
    private const string DeviceId = "0123456789abcdef0123456789abcdef";
    private const string UpdateId = "C100D143446F4084983F7A1B722B7024";

    public static string ControlFile(params string[] commands)
    {
        // With no commands this yields an empty UpdateCommands element, which the sample test
        // relies on.
        return "<Update version=\"1.0\"><uid>" + UpdateId + "</uid><UpdateCommands>" + string.Concat(commands) + "</UpdateCommands></Update>";
    }

    public static string Command(string type, string command, string options = null)
    {
        // Only options is escaped, so characters such as < and & in it reach the updater as
        // element text rather than markup; command and type are inserted raw.
        return "<UpdateCommand><command>" + command + "</command>" +
            (options == null ? "" : "<options>" + System.Security.SecurityElement.Escape(options) + "</options>") +
            "<type>" + type + "</type></UpdateCommand>";
    }

    /// <summary>The status lines of a log, each as its 13 bracketed fields.</summary>
    public static string[][] StatusLines(string log)
    {
        // Blank lines are dropped. The lazy match ends each field at the first ']', so "[a][][b]"
        // yields "a", "", "b".
        return File.ReadAllLines(log).Where(l => l.Trim().Length > 0)
            .Select(l => Regex.Matches(l, @"\[(.*?)\]").Cast<Match>().Select(m => m.Groups[1].Value).ToArray()).ToArray();
    }

    [Fact]
    public void FileMoveAndDeleteRunToFinished()
    {
        using (AgentHome home = new AgentHome())
        {
            string source = home.Write("data/a.txt", "a");
            string gone = home.Write("data/b.txt", "b");
            string target = home.PathOf("data", "moved.txt");
            // A FILE_MOVE command joins source and target with ';'.
            string control = home.Write("update.xml", ControlFile(
                Command("FILE_MOVE", source + ";" + target), Command("FILE_DELETE", gone)));
            string log = home.PathOf("status.log");

            string output;
            int exit = home.Run("zenupdater.exe", "-c " + control + " -f " + log + " -g " + DeviceId + " -w", out output);

            Assert.True(exit == 0, output);
            Assert.Equal("a", File.ReadAllText(target));
            Assert.False(File.Exists(source));
            Assert.False(File.Exists(gone));
            string[][] lines = StatusLines(log);
            Assert.All(lines, l => Assert.Equal(13, l.Length));
            // Field 8 holds the status: one INSTALLING line per progress step, then FINISHED.
            Assert.Equal(new[] { "INSTALLING", "INSTALLING", "INSTALLING", "FINISHED" }, lines.Select(l => l[8]).ToArray());
            // Field 9 holds the progress; with two commands the test expects 0, 50 and 100, and an
            // empty field on the FINISHED line.
            Assert.Equal(new[] { "0", "50", "100", "" }, lines.Select(l => l[9]).ToArray());
        }
    }

    /// <summary>
    /// A move whose source is missing fails the update, and with DO_NOT_BACKUP the existing target
    /// stays as it was.
    /// </summary>
    [Fact]
    public void FileMoveWithoutItsSourceKeepsTheTarget()
    {
        using (AgentHome home = new AgentHome())
        {
            string target = home.Write("data/b.txt", "b");
            string control = home.Write("update.xml", ControlFile(Command("FILE_MOVE", home.PathOf("data", "a.txt") + ";" + target,
                ZenUpdaterJobTests.Options("<DO_NOT_BACKUP/>"))));
            string log = home.PathOf("status.log");

            string output;
            home.Run("zenupdater.exe", "-c " + control + " -f " + log + " -g " + DeviceId + " -w", out output);

            Assert.Equal("b", File.ReadAllText(target));
            // Field 7 holds the error code; the INSTALLING progress lines are filtered out before
            // comparing.
            Assert.Equal(new[] { "ERROR_MOVING_FILE", "ERROR_DURING_INSTALL" }, StatusLines(log).Where(l => l[8] != "INSTALLING").Select(l => l[7]).ToArray());
        }
    }

    [Fact]
    public void SampleControlFileIsWrittenAndAccepted()
    {
        using (AgentHome home = new AgentHome())
        {
            string control = home.Write("update.xml", ControlFile());
            string sample = home.PathOf("sample.xml");
            string output;
            // -x writes a sample control file to the given path; the run must exit 0.
            Assert.Equal(0, home.Run("zenupdater.exe", "-c " + control + " -x " + sample, out output));
            Assert.Contains("<type>MSI</type>", File.ReadAllText(sample));

            // The sample's package is not in the cache, so the run ends on the missing content.
            string log = home.PathOf("status.log");
            int exit = home.Run("zenupdater.exe", "-c " + sample + " -f " + log + " -w", out output);
            Assert.Equal(255, exit);
            // The first status line is skipped; the two lines after it must both carry
            // ERROR_MISSING_CONTENT.
            Assert.Equal(new[] { "ERROR_MISSING_CONTENT", "ERROR_MISSING_CONTENT" }, StatusLines(log).Skip(1).Select(l => l[7]).ToArray());
        }
    }

    [Fact]
    public void MissingControlFileEndsTheRun()
    {
        using (AgentHome home = new AgentHome())
        {
            string output;
            int exit = home.Run("zenupdater.exe", "-c " + home.PathOf("none.xml") + " -f " + home.PathOf("status.log"), out output, 60);
            // A control path that does not exist gives exit code 1, and the exception name appears
            // in the captured output.
            Assert.Equal(1, exit);
            Assert.Contains("FileNotFoundException", output);
        }
    }
}
