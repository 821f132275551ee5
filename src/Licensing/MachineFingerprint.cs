/*
 * Builds a per-machine identifier by hashing the registry MachineGuid joined with the machine
 * name. If the GUID can't be read, the machine name plus processor count is used instead. Get
 * hashes once and keeps the hex digest in a static field for later calls.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace JalvaLix.Licensing;

/// <summary>
/// Génère une empreinte stable de la machine (SHA256 de MachineGuid + nom machine).
/// </summary>
public static class MachineFingerprint
{
    private static string? _cached;

    public static string Get()
    {
        if (_cached is not null) return _cached;

        var raw = ReadMachineGuid() + "|" + SafeMachineName();
        using var sha = SHA256.Create();
        // SHA-256 gives 32 bytes, so the result is 64 uppercase hex characters.
        _cached = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)));
        return _cached;
    }

    public static string MachineInfo()
    {
        try
        {
            return $"{SafeMachineName()} / {Environment.OSVersion.VersionString}";
        }
        catch
        {
            return "Windows";
        }
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrWhiteSpace(guid)) return guid;
        }
        catch
        {
            // fall through : identifiant de secours
        }

        // On this path, a machine named "PC1" with 8 cores gives "PC1|8", so Get hashes
        // "PC1|8|PC1".
        return $"{SafeMachineName()}|{Environment.ProcessorCount}";
    }

    private static string SafeMachineName()
    {
        try { return Environment.MachineName; } catch { return "UNKNOWN"; }
    }
}
