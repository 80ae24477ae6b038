using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Crm.RemoteControl.Client;

/// <summary>What the trial and receiver requests tell the service about this PC.</summary>
public static class PcTrialIdentity
{
    private const string SecretFile = "trial.key";

    /// <summary>SHA-256 (lowercase hex) of the operating system's machine id, or of the machine
    /// name where there is none.</summary>
    public static string MachineHash()
    {
        string? id = null;
        if (OperatingSystem.IsWindows()) id = WindowsMachineGuid();
        else if (File.Exists("/etc/machine-id")) id = File.ReadAllText("/etc/machine-id").Trim();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id ?? Environment.MachineName)));
    }

    /// <summary>A proof that this is the PC seen before at this origin: HMAC-SHA256 of the origin under
    /// a random key made once and kept in a local file.</summary>
    public static string Secret(Uri origin)
    {
        var path = LocalStore.PathOf(SecretFile);
        byte[] key;
        if (File.Exists(path)) key = Convert.FromHexString(File.ReadAllText(path).Trim());
        else
        {
            key = RandomNumberGenerator.GetBytes(32);
            LocalStore.WriteText(SecretFile, Convert.ToHexString(key));
        }
        return Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(origin.ToString())));
    }

    [SupportedOSPlatform("windows")]
    private static string? WindowsMachineGuid()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return cryptography?.GetValue("MachineGuid") as string;
    }
}
