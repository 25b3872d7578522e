using System;
using System.Diagnostics;
using System.IO;
using Novell.Talsario;

/// <summary>
/// The stand-in SOAP server (stubs/Server/soapserver.py) on free ports of 127.0.0.1, with a data
/// folder of its own; stopped and its folder removed on Dispose.
/// </summary>
public sealed class StubServer : IDisposable
{
    public static readonly string Script = Path.GetFullPath(Path.Combine(AgentHome.BuildBin, "..", "..", "stubs", "Server", "soapserver.py"));

    public readonly string Data;
    /// <summary>"http://127.0.0.1:port/" and "https://127.0.0.1:port/".</summary>
    public readonly string HttpUrl;
    public readonly string HttpsUrl;
    private readonly Process process;

    /// <param name="prepare">Fills the data folder before the server starts, e.g. with ca/ files of its own.</param>
    public StubServer(Action<string> prepare = null)
    {
        Data = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Data);
        if (prepare != null)
        {
            prepare(Data);
        }
        ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Script + "\" --data \"" + Data + "\"");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        process = Process.Start(psi);
        string[] urls = (process.StandardOutput.ReadLine() ?? "").Split(' ');
        if (urls.Length != 2)
        {
            Dispose();
            throw new InvalidOperationException("The stand-in server did not start");
        }
        HttpUrl = urls[0] + "/";
        HttpsUrl = urls[1] + "/";
    }

    public string PathOf(params string[] parts)
    {
        return Path.Combine(Data, Path.Combine(parts));
    }

    public string Write(string relativePath, string text)
    {
        string path = PathOf(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Makes a device known to the server, with its password and the updates assigned to it, and,
    /// when home is given, the device of that install tree (conf/DeviceGuid and conf/DeviceData,
    /// the password as the agent keeps it).
    /// </summary>
    public void AddDevice(string guid, string password, AgentHome home, params string[] updates)
    {
        Write(Path.Combine("devices", guid), password + "\n" + string.Join("\n", updates) + "\n");
        if (home != null)
        {
            home.Write(Path.Combine("conf", "DeviceGuid"), guid);
            home.Write(Path.Combine("conf", "DeviceData"), EncryptionUtil.AESEncrypt(password));
        }
    }

    /// <summary>
    /// Makes the user of the install tree trust the server's CA, as a device trusts its zone's, and
    /// gives the HTTPS base URL by the name its certificate passes under (Mono matches no IP address).
    /// </summary>
    public string TrustedBy(AgentHome home)
    {
        ProcessStartInfo sync = new ProcessStartInfo("cert-sync", "--user " + PathOf("ca", "ca.cert")) { UseShellExecute = false, RedirectStandardOutput = true };
        sync.EnvironmentVariables["HOME"] = home.PathOf("home");
        Process.Start(sync).WaitForExit();
        return HttpsUrl.Replace("127.0.0.1", "localhost");
    }

    public void Dispose()
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            Directory.Delete(Data, true);
        }
        catch (Exception)
        {
        }
    }
}
