// Stand-in for msiexec, the Windows Installer's program: /i <package> installs the product that
// the package names, /x <product code or package> removes it, and each is recorded where the
// msi.dll stand-in (stubs/Native/msi.c) reads the installed products: a file per product in the
// folder MSI_PRODUCT_DIR (else "products" beside the bin folder), the package's files (extracted
// with msitools' msiextract) in <product code>.files beside it, and the upgrade code in the
// registry key where Windows keeps it. msitools' msiinfo reads the package. Exit codes are the
// Windows Installer's: 0; 3010 when the package schedules a reboot (1641 without
// REBOOT=ReallySuppress; none is carried out); 1603 when a newer version of the product is
// installed; 1605 to remove a product that is not installed; 1619 for a package that cannot be read.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

static class Msiexec
{
    const string UpgradeCodes = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";

    static string Products
    {
        get
        {
            string folder = Environment.GetEnvironmentVariable("MSI_PRODUCT_DIR");
            return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(Msiexec).Assembly.Location)), "products") : folder;
        }
    }

    static int Main(string[] args)
    {
        string action = null, target = null, log = null;
        Dictionary<string, string> properties = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
        {
            string option = args[i].ToLowerInvariant();
            if ((option == "/i" || option == "-i" || option == "/x" || option == "-x") && i + 1 < args.Length)
            {
                action = option.Substring(1);
                target = args[++i];
            }
            else if ((option.StartsWith("/l") || option.StartsWith("-l")) && i + 1 < args.Length)
            {
                log = args[++i];
            }
            else if (option.Contains("="))
            {
                properties[args[i].Substring(0, option.IndexOf('=')).ToUpperInvariant()] = args[i].Substring(option.IndexOf('=') + 1);
            }
        }
        int result;
        string message;
        if (action == "i")
        {
            result = Install(target, properties, out message);
        }
        else if (action == "x")
        {
            result = Remove(File.Exists(target) ? Read(target, "Property").GetValueOrDefault("ProductCode", target) : target, out message);
        }
        else
        {
            result = 1639;
            message = "Invalid command line: " + string.Join(" ", args);
        }
        if (log != null)
        {
            File.AppendAllText(log, message + Environment.NewLine + "MainEngineThread is returning " + result + Environment.NewLine);
        }
        return result;
    }

    /// <summary>The rows of a table of the package, first column to second.</summary>
    static Dictionary<string, string> Read(string package, string table)
    {
        ProcessStartInfo psi = new ProcessStartInfo("msiinfo", "export \"" + package + "\" " + table);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using (Process p = Process.Start(psi))
        {
            string[] lines = p.StandardOutput.ReadToEnd().Split('\n');
            p.WaitForExit();
            return lines.Skip(3).Select(line => line.TrimEnd('\r').Split('\t')).Where(row => row.Length > 1)
                .GroupBy(row => row[0]).ToDictionary(row => row.Key, row => row.First()[1]);
        }
    }

    static int Install(string package, Dictionary<string, string> properties, out string message)
    {
        Dictionary<string, string> product = Read(package, "Property");
        string code, name, version, upgradeCode;
        if (!product.TryGetValue("ProductCode", out code) || !product.TryGetValue("ProductName", out name)
            || !product.TryGetValue("ProductVersion", out version) || !product.TryGetValue("UpgradeCode", out upgradeCode))
        {
            message = "Cannot open package " + package;
            return 1619;
        }
        code = code.ToUpperInvariant();
        upgradeCode = upgradeCode.ToUpperInvariant();
        foreach (string installed in Directory.Exists(Products) ? Directory.GetFiles(Products, "{*}") : new string[0])
        {
            Dictionary<string, string> info = File.ReadAllLines(installed).Select(line => line.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
            if (Path.GetFileName(installed) == code || info.GetValueOrDefault("UpgradeCode") == upgradeCode)
            {
                if (new Version(info["VersionString"]) > new Version(version))
                {
                    message = "A newer version of " + name + " is installed: " + info["VersionString"];
                    return 1603;
                }
                Remove(Path.GetFileName(installed), out message);
            }
        }
        string files = Path.Combine(Products, code + ".files");
        Directory.CreateDirectory(files);
        using (Process p = Process.Start(new ProcessStartInfo("msiextract", "-C \"" + files + "\" \"" + package + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }
        File.WriteAllLines(Path.Combine(Products, code), new[] { "InstalledProductName=" + name, "VersionString=" + version,
            "PackageName=" + Path.GetFileName(package), "UpgradeCode=" + upgradeCode });
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UpgradeCodes + "\\" + Packed(upgradeCode)))
        {
            key.SetValue(Packed(code), "");
        }
        message = "Installed " + name + " " + version + " " + code;
        Dictionary<string, string> sequence = Read(package, "InstallExecuteSequence");
        if (sequence.ContainsKey("ScheduleReboot") || sequence.ContainsKey("ForceReboot"))
        {
            return properties.GetValueOrDefault("REBOOT", "").Equals("ReallySuppress", StringComparison.OrdinalIgnoreCase) ? 3010 : 1641;
        }
        return 0;
    }

    static int Remove(string code, out string message)
    {
        code = code.ToUpperInvariant();
        string record = Path.Combine(Products, code);
        if (!File.Exists(record))
        {
            message = "Product " + code + " is not installed";
            return 1605;
        }
        string upgradeCode = File.ReadAllLines(record).First(line => line.StartsWith("UpgradeCode=")).Substring("UpgradeCode=".Length);
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UpgradeCodes + "\\" + Packed(upgradeCode), true))
        {
            if (key != null)
            {
                key.DeleteValue(Packed(code), false);
            }
        }
        if (Directory.Exists(record + ".files"))
        {
            Directory.Delete(record + ".files", true);
        }
        File.Delete(record);
        message = "Removed " + code;
        return 0;
    }

    /// <summary>A GUID as the registry keeps it: each of its first three groups and each byte of the
    /// rest with the hex digits reversed.</summary>
    static string Packed(string guid)
    {
        string digits = guid.Trim('{', '}').Replace("-", "");
        int start = 0;
        string packed = "";
        foreach (int length in new[] { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 })
        {
            packed += new string(digits.Substring(start, length).Reverse().ToArray());
            start += length;
        }
        return packed;
    }

    static string GetValueOrDefault(this Dictionary<string, string> values, string key, string defaultValue = null)
    {
        string value;
        return values.TryGetValue(key, out value) ? value : defaultValue;
    }
}
