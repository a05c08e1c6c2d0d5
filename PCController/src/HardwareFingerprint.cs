using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PCController;

/// <summary>A stable per-machine string: a SHA-256 of machine-level facts, computed once.</summary>
public static class HardwareFingerprint
{
    /// <summary>
    /// Computed once per process, so a rename or an OS update shows up only after a restart.
    /// </summary>
    private static readonly Lazy<string> Value = new(Compute);

    public static string Get() => Value.Value;

    private static string Compute()
    {
        string? machineGuid = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // When the value is missing or unreadable, the fingerprint is still built, using an
            // empty GUID.
            machineGuid = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(HardwareFingerprint), "MachineGuid not readable", ex.Message);
        }

        // Every fact is part of the hash, so changing the machine name, core count or OS version
        // string changes the fingerprint.
        var facts = string.Join("|", Environment.MachineName, Environment.ProcessorCount,
            Environment.OSVersion.VersionString, Environment.Is64BitOperatingSystem, machineGuid ?? "");
        using var sha = SHA256.Create();
        // Always 64 lowercase hex characters.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(facts))).ToLowerInvariant();
    }
}
