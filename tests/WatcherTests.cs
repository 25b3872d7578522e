/*
 * Runs the update watcher, and once zenupdater, as real processes on a private X display, and
 * checks what they write and record. WatcherDisplay starts Xvfb and a trayer notification area
 * once; xUnit hands that one instance to every WatcherTests through the "Watcher" collection,
 * which runs these tests one at a time. Each test builds an AgentHome whose programs use that
 * display. It seeds a status log with a line in zenupdater's format and starts ZENUpdateWatcher on
 * it. It then appends statuses or drives the prompts and tray menu with xdotool. Finally it polls
 * the watcher log, the status log, Mono's user registry or the reboot record until the expected
 * text appears, and most tests kill the watcher in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>
/// An X display of its own (Xvfb on a display it finds free) with a notification area (trayer at
/// the top left), shared by the watcher tests, which run one after another on it.
/// </summary>
public sealed class WatcherDisplay : IDisposable
{
    /// <summary>
    /// ":" plus the display number Xvfb reported; every child process gets it as DISPLAY.
    /// </summary>
    public readonly string Name;
    private readonly Process xvfb;
    private readonly Process tray;

    public WatcherDisplay()
    {
        // -displayfd 1 lets Xvfb choose a free display and print its number on standard output,
        // which the next line reads.
        xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp")
            { UseShellExecute = false, RedirectStandardOutput = true });
        Name = ":" + xvfb.StandardOutput.ReadLine().Trim();
        // A 64x24 pixel tray strip at the top left; TrayMenu's right-click at 12,12 depends on the
        // watcher's icon sitting inside this strip.
        ProcessStartInfo psi = new ProcessStartInfo("trayer", "--edge top --align left --widthtype pixel --width 64 --heighttype pixel --height 24")
            { UseShellExecute = false };
        psi.EnvironmentVariables["DISPLAY"] = Name;
        tray = Process.Start(psi);
        // Gives trayer a second to map its window; nothing checks that it is ready.
        Thread.Sleep(1000);
    }

    /// <summary>Runs xdotool on this display.</summary>
    public void Xdotool(string arguments)
    {
        ProcessStartInfo psi = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false };
        psi.EnvironmentVariables["DISPLAY"] = Name;
        using (Process p = Process.Start(psi))
        {
            p.WaitForExit();
        }
    }

    /// <summary>Whether a window shows the text (Mono names the X window of a text box by its text).</summary>
    public bool Shows(string text, int windows = 1)
    {
        ProcessStartInfo psi = new ProcessStartInfo("xdotool", "search --name \"" + text + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.EnvironmentVariables["DISPLAY"] = Name;
        using (Process p = Process.Start(psi))
        {
            string found = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Counts the matching window ids, one per output line; windows is 2 for the reboot
            // prompt, whose message box shares its title with a hidden window.
            return found.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length >= windows;
        }
    }

    public void Dispose()
    {
        // Kills both processes without waiting for them to exit.
        tray.Kill();
        xvfb.Kill();
    }
}

/// <summary>
/// The watcher tests run alone: zenupdater takes any running watcher for its own (isWatcherRunning),
/// so other tests must not meet theirs.
/// </summary>
[CollectionDefinition("Watcher", DisableParallelization = true)]
public class WatcherCollection : ICollectionFixture<WatcherDisplay>
{
}

/// <summary>
/// Membership in the collection makes xUnit build WatcherDisplay once and pass it to the
/// constructor below, and keeps these tests from running in parallel with each other.
/// </summary>
[Collection("Watcher")]
public class WatcherTests
{
    /// <summary>
    /// Tray menu geometry in pixels: item n is clicked at x 60, y 25 + n * 22, so item 0 is at y 25
    /// and item 1 (Exit) at y 47.
    /// </summary>
    private const int MenuX = 60, MenuFirstItemY = 25, MenuItemHeight = 22;
    private readonly WatcherDisplay display;

    public WatcherTests(WatcherDisplay display)
    {
        this.display = display;
    }

    /// <summary>An install tree whose programs show their windows on the test display, in en-US.</summary>
    private AgentHome Home(string settings = "")
    {
        // Env is applied to the programs started from this tree, so windows open on the test
        // display and texts are in English.
        AgentHome home = new AgentHome();
        home.Env["DISPLAY"] = display.Name;
        home.Env["LANG"] = "en_US.UTF-8";
        // settings is the inner XML of SystemUpdate.xml, e.g. a zero PermissionPromptTimeout;
        // empty gives an empty element.
        home.Write("cache/zmd/settings/SystemUpdate.xml", "<SystemUpdate>" + settings + "</SystemUpdate>");
        return home;
    }

    /// <summary>Appends a status line as zenupdater writes it.</summary>
    private static void Status(string log, string key, string status, string parameters = "")
    {
        // Split into bracketed fields, index 0 is the level, 3 the component, 7 the key, 8 the
        // status and 9 the parameters; the other helpers read these indexes.
        File.AppendAllText(log, "[INFO] [01/01/2025 10:00:00.000] [1] [zenupdater] [] [root] [SystemUpdate] [" + key + "] [" + status + "] [" + parameters + "] [] [] [TalsaRio] \n");
    }

    /// <summary>Starts the watcher on a new status log holding the given line, as the launchers do.</summary>
    private Process Watch(AgentHome home, string key, string status, string parameters = "", string switches = "")
    {
        // Every test uses the update folder u1, so StatusLog and WatcherLog find the files beside
        // this log.
        string log = home.PathOf("logs", "system-update", "u1", "system-update.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        Status(log, key, status, parameters);
        // The switches follow -f and its log, e.g. "-t 1 -n 1" for the reboot tests.
        return home.Start("ZENUpdateWatcher.exe", "-f " + log + " " + switches);
    }

    private static string StatusLog(AgentHome home)
    {
        return home.PathOf("logs", "system-update", "u1", "system-update.log");
    }

    private static string WatcherLog(AgentHome home)
    {
        string log = home.PathOf("logs", "system-update", "u1", "system-update-watcher.log");
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    private static void WaitFor(Func<bool> condition, string what, int seconds = 60, Func<string> detail = null)
    {
        // Checks every 200 ms for up to seconds * 5 tries, e.g. 300 tries for 60 s, then checks
        // once more in the assert so a success on the last wait still passes.
        for (int i = 0; i < seconds * 5 && !condition(); i++)
        {
            Thread.Sleep(200);
        }
        // detail, when given, adds text such as the watcher log to the failure message.
        Assert.True(condition(), "not reached: " + what + (detail == null ? "" : "\n" + detail()));
    }

    private static int Count(string text, string part)
    {
        // Escape makes part match literally; non-overlapping matches are counted, e.g. 2 when a
        // status text was logged twice.
        return Regex.Matches(text, Regex.Escape(part)).Count;
    }

    /// <summary>The statuses (field #8) the watcher added to the status log.</summary>
    private static string[] WatcherStatuses(AgentHome home)
    {
        // Only lines whose component is ZENUpdateWatcher, which keeps the watcher's answers apart
        // from the lines the test wrote as zenupdater.
        return ZenUpdaterTests.StatusLines(StatusLog(home)).Where(l => l[3] == "ZENUpdateWatcher").Select(l => l[8]).ToArray();
    }

    /// <summary>A value of the user's registry as Mono keeps it (HOME/.mono/registry).</summary>
    private static string UserRegistryValue(AgentHome home, string key, string name)
    {
        string file = home.PathOf("home", ".mono", "registry", "CurrentUser", key, "values.xml");
        // Takes the text between the value element's > and <; null means no file or no such value,
        // which one test checks to see the value removed.
        Match m = Regex.Match(File.Exists(file) ? File.ReadAllText(file) : "", "name=\"" + name + "\"[^>]*>([^<]*)<");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Answers the prompt in the middle of the screen with a key.</summary>
    private void Answer(string key)
    {
        // Moves the pointer to the centre of the 1024x768 screen, where the prompt opens, then
        // sends the key, e.g. "Escape" or "shift+Tab space".
        display.Xdotool("mousemove 512 384 sleep 0.3 key " + key);
    }

    /// <summary>Opens the watcher's menu in the notification area and clicks its item at the index.</summary>
    private void TrayMenu(int item)
    {
        // Right-clicks (button 3) the tray icon, waits a second for the menu, then left-clicks the
        // item at the computed position.
        display.Xdotool("mousemove 12 12 click 3 sleep 1 mousemove " + MenuX + " " + (MenuFirstItemY + item * MenuItemHeight) + " click 1");
    }

    /// <summary>The watchers running in the tree (Mono shows them as mono-sgen; the command line names them).</summary>
    private static Process[] WatchersOf(AgentHome home)
    {
        // Reads each mono-sgen process's /proc command line, which is Linux-only, and keeps only
        // watchers started from this tree's prefix.
        return Process.GetProcessesByName("mono-sgen").Where(p => File.Exists("/proc/" + p.Id + "/cmdline") &&
            File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("ZENUpdateWatcher.exe") &&
            File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(home.Prefix)).ToArray();
    }

    private static void Stop(Process watcher)
    {
        // A watcher that already ended is left alone; otherwise it is killed and waited on for at
        // most 10 seconds.
        if (!watcher.HasExited)
        {
            watcher.Kill();
            watcher.WaitForExit(10000);
        }
    }

    [Fact]
    public void ProgressIsShownAndFinishedEndsTheWatcher()
    {
        using (AgentHome home = Home())
        {
            Process watcher = Watch(home, "INSTALLING_PERCENTAGE", "INSTALLING", "0");
            WaitFor(() => WatcherLog(home).Contains("Update is 0 percent complete"), "first progress");
            // Appending to the log the watcher follows makes it report the new percentage.
            Status(StatusLog(home), "INSTALLING_PERCENTAGE", "INSTALLING", "50");
            WaitFor(() => WatcherLog(home).Contains("Update is 50 percent complete"), "second progress");
            Status(StatusLog(home), "FINISHED", "FINISHED");
            // FINISHED ends the watcher by itself with exit code 0.
            Assert.True(watcher.WaitForExit(20000), "the watcher did not end on FINISHED");
            Assert.Equal(0, watcher.ExitCode);
            Assert.Contains("statusString : System Update has finished.", WatcherLog(home));
        }
    }

    [Fact]
    public void AbortedEndsTheWatcherWhilePrompting()
    {
        using (AgentHome home = Home())
        {
            Process watcher = Watch(home, "AWAITING_PERMISSION", "AWAITING_PERMISSION");
            try
            {
                WaitFor(() => WatcherLog(home).Contains("Asking for permission"), "the permission prompt");
                Status(StatusLog(home), "USER_PERMISSION_DENIED", "ABORTED");
                Assert.True(watcher.WaitForExit(15000), "the watcher did not end on ABORTED\n" + WatcherLog(home));
                Assert.Equal(0, watcher.ExitCode);
                // The watcher ends on ABORTED without writing any status of its own.
                Assert.Empty(WatcherStatuses(home));
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    [Fact]
    public void UpdateNowGrantsPermission()
    {
        using (AgentHome home = Home())
        {
            Process watcher = Watch(home, "AWAITING_PERMISSION", "AWAITING_PERMISSION");
            try
            {
                WaitFor(() => WatcherLog(home).Contains("Asking for permission"), "the permission prompt");
                // The prompt's remaining-cancels text is matched as a window name, as Shows does;
                // 5 is the count before any postpone.
                WaitFor(() => display.Shows("You have 5 remaining cancels."), "the postpones in the prompt", 60, () => WatcherLog(home));
                // --sync waits for a visible "Update Now" window; %1 is the first window found,
                // clicked at 40,12 inside it.
                display.Xdotool("search --sync --onlyvisible --name \"Update Now\" sleep 0.5 mousemove --window %1 40 12 click 1");
                WaitFor(() => WatcherStatuses(home).Length > 0, "the answer");
                Assert.Equal(new[] { "PERMISSION_GRANTED" }, WatcherStatuses(home));
                // The watcher's grant ends the log with key USER_PERMISSION_GRANTED in field 7.
                Assert.Equal("USER_PERMISSION_GRANTED", ZenUpdaterTests.StatusLines(StatusLog(home)).Last()[7]);
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    [Fact]
    public void CancelPostponesAndCountsThePostpones()
    {
        using (AgentHome home = Home())
        {
            Process watcher = Watch(home, "AWAITING_PERMISSION", "AWAITING_PERMISSION");
            try
            {
                WaitFor(() => WatcherLog(home).Contains("Asking for permission"), "the permission prompt");
                // Lets the prompt take focus before Escape is sent.
                Thread.Sleep(1000);
                Answer("Escape");
                WaitFor(() => WatcherLog(home).Contains("Update postponed"), "the postpone");
                // Escape postpones, and the watcher keeps the number of postpones in the user's
                // registry: 1 after the first.
                WaitFor(() => UserRegistryValue(home, @"software\novell\zcm\systemupdate", "UsedPostponePermissionPrompts") == "1", "the count");
                Assert.Empty(WatcherStatuses(home));
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    [Fact]
    public void UnansweredPermissionPromptGrantsAtTheTimeout()
    {
        // A zero PermissionPromptTimeout makes the watcher grant without any input.
        using (AgentHome home = Home("<PermissionPromptTimeout>0</PermissionPromptTimeout>"))
        {
            Process watcher = Watch(home, "AWAITING_PERMISSION", "AWAITING_PERMISSION");
            try
            {
                WaitFor(() => WatcherStatuses(home).Length > 0, "the grant");
                Assert.Equal(new[] { "PERMISSION_GRANTED" }, WatcherStatuses(home));
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    [Fact]
    public void TrayShowStatusShowsTheLastStatusAgain()
    {
        using (AgentHome home = Home())
        {
            Process watcher = Watch(home, "ERROR_DELETING_FILE", "ERROR", "old.txt");
            try
            {
                // The parameter old.txt from the seeded line is filled into the shown text.
                string shown = "statusString : System Update failed because it could not delete the file: old.txt";
                WaitFor(() => WatcherLog(home).Contains(shown), "the status at start");
                TrayMenu(0);
                // Show status logs the same text a second time, so the count goes from 1 to 2.
                WaitFor(() => Count(WatcherLog(home), shown) == 2, "the status again");
                Assert.Contains("Show status tool strip menu item clicked", WatcherLog(home));
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    [Fact]
    public void TrayResumeUpdateAsksAgainAtOnce()
    {
        using (AgentHome home = Home())
        {
            Process watcher = Watch(home, "AWAITING_PERMISSION", "AWAITING_PERMISSION");
            try
            {
                WaitFor(() => display.Shows("You have 5 remaining cancels."), "the first prompt", 60, () => WatcherLog(home));
                Answer("Escape");
                WaitFor(() => WatcherLog(home).Contains("Update postponed"), "the postpone");
                TrayMenu(0);
                // After one postpone the prompt counts 4 remaining cancels instead of 5.
                WaitFor(() => display.Shows("You have 4 remaining cancels."), "the prompt again");
                // space presses the focused button, which grants permission here.
                Answer("space");
                WaitFor(() => WatcherStatuses(home).Length > 0, "the answer");
                Assert.Equal(new[] { "PERMISSION_GRANTED" }, WatcherStatuses(home));
                // Mono writes its registry to disk a moment after the change.
                WaitFor(() => UserRegistryValue(home, @"software\novell\zcm\systemupdate", "UsedPostponePermissionPrompts") == null, "the postpones cleared");
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    [Fact]
    public void TrayExitEndsTheWatcher()
    {
        using (AgentHome home = Home())
        {
            Process watcher = Watch(home, "INSTALLING_PERCENTAGE", "INSTALLING", "50");
            WaitFor(() => WatcherLog(home).Contains("percent complete"), "the status at start");
            // Item 1 of the tray menu is Exit.
            TrayMenu(1);
            Assert.True(watcher.WaitForExit(15000), "the watcher did not end on Exit");
            Assert.Equal(0, watcher.ExitCode);
            Assert.Contains("Exit tool strip menu item clicked", WatcherLog(home));
        }
    }

    [Fact]
    public void RebootCancelIsReportedAndNagsAfterTheNagTime()
    {
        using (AgentHome home = Home())
        {
            // With -n 1 the log later reports a 60-second wait before the next nag.
            Process watcher = Watch(home, "AWAITING_REBOOT", "AWAITING_REBOOT", "", "-t 1 -n 1");
            try
            {
                // The message box comes up over a hidden window of the same title.
                WaitFor(() => display.Shows("System Update Reboot", 2), "the reboot prompt");
                Answer("Escape");
                WaitFor(() => WatcherStatuses(home).Length > 0, "the answer");
                Assert.Equal(new[] { "REBOOT_CANCELLED" }, WatcherStatuses(home));
                WaitFor(() => WatcherLog(home).Contains("Waiting for 60 seconds."), "the nag");
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    [Fact]
    public void CultureSwitchShowsTheLanguagePack()
    {
        using (AgentHome home = Home())
        {
            // A language pack as the agent ships them: lang/ZENUpdateWatcher_<language>.dll with one resource.
            Directory.CreateDirectory(home.PathOf("lang"));
            // Save access writes the dynamic assembly into lang/, where the watcher looks for
            // language packs.
            AssemblyBuilder pack = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ZENUpdateWatcher_de"), AssemblyBuilderAccess.Save, home.PathOf("lang"));
            IResourceWriter texts = pack.DefineDynamicModule("ZENUpdateWatcher_de.dll", "ZENUpdateWatcher_de.dll")
                .DefineResource("ZENUpdateWatcher.de.resources", "texts", ResourceAttributes.Public);
            // The resource key is the status key, and {0} takes the status parameter, so 50 gives
            // "50 Prozent".
            texts.AddResource("INSTALLING_PERCENTAGE", "Talsario Agent wird aktualisiert: {0} Prozent");
            pack.Save("ZENUpdateWatcher_de.dll");

            // The German text in the log shows the watcher took lang/ZENUpdateWatcher_de.dll for
            // culture de-DE.
            Process watcher = Watch(home, "INSTALLING_PERCENTAGE", "INSTALLING", "50", "-@ de-DE");
            try
            {
                WaitFor(() => WatcherLog(home).Contains("statusString : Talsario Agent wird aktualisiert: 50 Prozent"), "the German text");
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    [Fact]
    public void ZenUpdaterRunsTheUpdateOnceUpdateNowIsClicked()
    {
        // ShowPermissionPrompt makes zenupdater wait for permission through a watcher it starts
        // itself.
        using (AgentHome home = Home("<ShowPermissionPrompt>true</ShowPermissionPrompt>"))
        {
            string source = home.Write("data/a.txt", "a");
            string target = home.PathOf("data", "moved.txt");
            string control = home.Write("update.xml", ZenUpdaterTests.ControlFile(ZenUpdaterTests.Command("FILE_MOVE", source + ";" + target)));
            // Without -f, as the agent starts it: the status log is logs/system-update/<update>/system-update.log.
            string log = home.PathOf("logs", "system-update", "C100D143446F4084983F7A1B722B7024", "system-update.log");
            // -g gives the device GUID; the run goes on in the background while the test answers
            // the prompt.
            Process updater = home.Start("zenupdater.exe", "-c " + control + " -g 0123456789abcdef0123456789abcdef");
            try
            {
                WaitFor(() => display.Shows("You have 5 remaining cancels."), "the permission prompt");
                // Nothing is moved before permission is granted.
                Assert.False(File.Exists(target));
                Answer("space");
                Assert.True(updater.WaitForExit(60000), "zenupdater did not end");
                Assert.Equal(0, updater.ExitCode);
                Assert.Equal("a", File.ReadAllText(target));
                string[] statuses = ZenUpdaterTests.StatusLines(log).Select(l => l[8]).Where(st => st != "DEBUG").ToArray();
                // The first two statuses other than DEBUG show the wait for permission and the
                // grant.
                Assert.Equal(new[] { "AWAITING_PERMISSION", "PERMISSION_GRANTED" }, statuses.Take(2).ToArray());
                Assert.Equal("FINISHED", statuses.Last());
                // The watcher zenupdater started must end by itself after FINISHED.
                WaitFor(() => WatchersOf(home).Length == 0, "the end of the watcher that zenupdater started");
            }
            finally
            {
                Stop(updater);
                // Kills any of this tree's watchers still running, so later tests on the shared
                // display do not meet them.
                Array.ForEach(WatchersOf(home), Stop);
            }
        }
    }

    /// <summary>The reboot and shutdown requests the Windows stand-in recorded.</summary>
    private static string Reboots(AgentHome home)
    {
        string record = home.PathOf("reboot-requests.log");
        return File.Exists(record) ? File.ReadAllText(record) : "";
    }

    [Fact]
    public void RebootOkRestartsTheDevice()
    {
        using (AgentHome home = Home())
        {
            Process watcher = Watch(home, "AWAITING_REBOOT", "AWAITING_REBOOT", "", "-t 1");
            try
            {
                WaitFor(() => display.Shows("System Update Reboot", 2), "the reboot prompt");
                // shift+Tab moves focus back to the OK button, and space presses it.
                Answer("shift+Tab space");
                WaitFor(() => Reboots(home).Length > 0, "the reboot");
                // The exact record of an immediate, forced restart; any change in timeout, flags
                // or message fails the test.
                Assert.Equal("InitiateSystemShutdownEx restart=1 timeout=0 force=1 reason=0x84020004 message=System Update needs to restart this device\n", Reboots(home));
                Assert.Empty(WatcherStatuses(home));
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    [Fact]
    public void UnansweredRebootPromptRestartsWithGraceAtTheTimeout()
    {
        using (AgentHome home = Home())
        {
            // -t 0 with -g: no prompt wait, and the restart gets a 120-second grace timeout.
            Process watcher = Watch(home, "AWAITING_REBOOT", "AWAITING_REBOOT", "", "-t 0 -g");
            try
            {
                WaitFor(() => Reboots(home).Length > 0, "the reboot");
                Assert.StartsWith("InitiateSystemShutdownEx restart=1 timeout=120 ", Reboots(home));
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    [Fact]
    public void ForcedRebootRestartsWithoutAsking()
    {
        using (AgentHome home = Home())
        {
            // -r restarts without showing the reboot prompt, also with a 120-second timeout.
            Process watcher = Watch(home, "AWAITING_REBOOT", "AWAITING_REBOOT", "", "-r");
            try
            {
                WaitFor(() => Reboots(home).Length > 0, "the reboot");
                Assert.StartsWith("InitiateSystemShutdownEx restart=1 timeout=120 ", Reboots(home));
                Assert.Contains("Reboot is being forced", WatcherLog(home));
                Assert.DoesNotContain("asking user if we should reboot", WatcherLog(home));
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    /// <summary>Suppressed by -s, or by the marker zenupdater leaves beside the status log.</summary>
    [Theory]
    [InlineData("-s -t 0", false)]
    [InlineData("-t 0", true)]
    public void SuppressedRebootNagsAndCountsWithoutRestarting(string switches, bool marker)
    {
        // No reboot postpones are allowed, so the nag ends at once with the reboot suppressed.
        using (AgentHome home = Home("<RebootPromptMaxPostpone>0</RebootPromptMaxPostpone>"))
        {
            if (marker)
            {
                // The marker file beside the status log suppresses the reboot, just as -s does in
                // the other case.
                home.Write("logs/system-update/u1/reboot_needed_but_suppressed", "");
            }
            Process watcher = Watch(home, "AWAITING_REBOOT", "AWAITING_REBOOT", "", switches);
            try
            {
                WaitFor(() => WatcherLog(home).Contains("Reboot is suppressed. Hence do not initiate a reboot."), "the end of the nag", 60, () => WatcherLog(home));
                WaitFor(() => UserRegistryValue(home, @"software\novell\zcm\systemupdate\reboot", "UsedPostponeRebootPrompts") == "1", "the count");
                Assert.Equal("", Reboots(home));
            }
            finally
            {
                Stop(watcher);
            }
        }
    }

    [Fact]
    public void CancelSwitchAbortsThePendingShutdownAndEnds()
    {
        using (AgentHome home = Home())
        {
            string log = home.Write("logs/system-update/u1/system-update.log", "");
            Status(log, "AWAITING_REBOOT", "AWAITING_REBOOT");
            string output;
            // -c cancels a pending shutdown and exits with code 0; the test waits for it to
            // finish.
            Assert.Equal(0, home.Run("ZENUpdateWatcher.exe", "-f " + log + " -c", out output, 30));
            Assert.Equal("AbortSystemShutdown\n", Reboots(home));
        }
    }
}
