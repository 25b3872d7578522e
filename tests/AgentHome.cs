using System;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// An agent install tree of its own for a test: a temporary folder whose bin holds links to the
/// build output, with its own registry and service states. Programs start from its bin folder,
/// as the README starts them, so the tree is the agent's install path.
/// </summary>
public sealed class AgentHome : IDisposable
{
    public static readonly string BuildBin = Path.GetFullPath(Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "..", "..", "build", "bin"));

    public readonly string Prefix;
    public readonly string Bin;

    public AgentHome()
    {
        Prefix = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"));
        Bin = Path.Combine(Prefix, "bin");
        Directory.CreateDirectory(Bin);
        foreach (string file in Directory.GetFiles(BuildBin))
        {
            Link(file, Path.Combine(Bin, Path.GetFileName(file)));
        }
        Directory.CreateDirectory(Path.Combine(Prefix, "services"));
        Link(Path.Combine(BuildBin, "..", "share"), Path.Combine(Prefix, "share"));
    }

    /// <summary>More environment for the programs this tree starts (e.g. DISPLAY).</summary>
    public readonly System.Collections.Generic.Dictionary<string, string> Env = new System.Collections.Generic.Dictionary<string, string>();

    public string PathOf(params string[] parts)
    {
        return Path.Combine(Prefix, Path.Combine(parts));
    }

    public string Write(string relativePath, string text)
    {
        string path = PathOf(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Runs a program of the bin folder with mono and waits for it; the output is stdout and
    /// stderr together.
    /// </summary>
    public int Run(string exe, string arguments, out string output, int timeoutSeconds = 120)
    {
        ProcessStartInfo psi = StartInfo(exe, arguments);
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        StringBuilder sb = new StringBuilder();
        using (Process p = new Process())
        {
            p.StartInfo = psi;
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(timeoutSeconds * 1000))
            {
                p.Kill();
                throw new TimeoutException(exe + " " + arguments + " did not end:\n" + sb);
            }
            p.WaitForExit();
            output = sb.ToString();
            return p.ExitCode;
        }
    }

    /// <summary>Starts a program of the bin folder with the environment Run gives, without waiting for it.</summary>
    public Process Start(string exe, string arguments)
    {
        return Process.Start(StartInfo(exe, arguments));
    }

    /// <summary>
    /// mono on a program of the bin folder, started there, with this tree's registry, service
    /// states, products, sessions and reboot record.
    /// </summary>
    private ProcessStartInfo StartInfo(string exe, string arguments)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(Bin, exe) + "\" " + arguments);
        psi.WorkingDirectory = Bin;
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = PathOf("registry");
        psi.EnvironmentVariables["HOME"] = PathOf("home");
        psi.EnvironmentVariables["SERVICE_STATE_DIR"] = PathOf("services");
        psi.EnvironmentVariables["MSI_PRODUCT_DIR"] = PathOf("products");
        psi.EnvironmentVariables["WTS_SESSION_DIR"] = PathOf("sessions");
        psi.EnvironmentVariables["REBOOT_RECORD"] = PathOf("reboot-requests.log");
        psi.EnvironmentVariables["WINDIR"] = PathOf("windows");
        foreach (var pair in Env) psi.EnvironmentVariables[pair.Key] = pair.Value;
        return psi;
    }

    private static void Link(string target, string link)
    {
        using (Process p = Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"") { UseShellExecute = false }))
        {
            p.WaitForExit();
        }
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Prefix, true);
        }
        catch (Exception)
        {
        }
    }
}
