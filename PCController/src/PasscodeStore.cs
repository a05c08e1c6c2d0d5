using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PCController.Models;

namespace PCController;

/// <summary>
/// The exit passcode hash the server synced, kept in passcode-sync.json so the agent and the
/// uninstall gate can check a passcode while the server is out of reach.
/// </summary>
public static class PasscodeStore
{
    public static string SyncPath => Path.Combine(AppPaths.RootDir, "passcode-sync.json");

    public static void Save(PasscodeSyncPayload sync)
    {
        try
        {
            File.WriteAllText(SyncPath, JsonConvert.SerializeObject(sync));
            Logger.LogInfo(nameof(PasscodeStore), "Passcode sync saved", "version=" + sync.Version);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(PasscodeStore), "Could not save passcode sync", ex.Message);
        }
    }

    /// <summary>
    /// True when the lowercase hex SHA-256 of UTF-8 salt + "\0" + passcode equals the synced hash,
    /// the rule the uninstall gate uses too.
    /// </summary>
    public static bool VerifyLocal(string passcode)
    {
        var sync = Load();
        if (sync == null)
            return false;
        using var sha = SHA256.Create();
        var hex = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sync.Salt + "\0" + passcode))).ToLowerInvariant();
        return string.Equals(hex, sync.PasscodeHash, StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasLocal() => Load() != null;

    /// <summary>Null when no sync with both a salt and a hash is stored.</summary>
    private static PasscodeSyncPayload? Load()
    {
        try
        {
            if (!File.Exists(SyncPath))
                return null;
            var sync = JsonConvert.DeserializeObject<PasscodeSyncPayload>(File.ReadAllText(SyncPath));
            if (sync == null || string.IsNullOrEmpty(sync.Salt) || string.IsNullOrEmpty(sync.PasscodeHash))
                return null;
            return sync;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(PasscodeStore), "Could not read passcode sync", ex.Message);
            return null;
        }
    }
}
