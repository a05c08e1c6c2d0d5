/*
 * Coordinates with the watchdog through a file in VaultDir that holds a marker line and a UTC
 * expiry time; while that time lies ahead, relaunch is suppressed. SuppressRelaunch writes the
 * file and removes the one at the legacy path. ClearSuppress deletes both. IsRelaunchSuppressed
 * checks the vault file first and then the legacy one.
 */
using System;
using System.IO;

namespace PCController;

/// <summary>Prevents watchdog from relaunching while launcher is intentionally closing.</summary>
public static class WatchdogIpc
{
    public const string SuppressMarker = "CueFlowSuppressRelaunch";

    public static void SuppressRelaunch(TimeSpan duration)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.VaultDir);
            // The round-trip "O" format keeps the UTC kind, so TryReadSuppress can parse it back
            // with RoundtripKind and compare it against UtcNow.
            var until = DateTime.UtcNow.Add(duration).ToString("O");
            File.WriteAllText(AppPaths.SuppressRelaunchPath, $"{SuppressMarker}\n{until}");
            try
            {
                if (File.Exists(AppPaths.LegacySuppressRelaunchPath))
                    File.Delete(AppPaths.LegacySuppressRelaunchPath);
            }
            catch { /* legacy cleanup */ }
            Logger.LogInfo(nameof(WatchdogIpc), "Suppress relaunch until", until);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(WatchdogIpc), "Could not write suppress file", ex.Message);
        }
    }

    public static void ClearSuppress()
    {
        try
        {
            if (File.Exists(AppPaths.SuppressRelaunchPath))
                File.Delete(AppPaths.SuppressRelaunchPath);
        }
        catch { /* ignore */ }

        try
        {
            if (File.Exists(AppPaths.LegacySuppressRelaunchPath))
                File.Delete(AppPaths.LegacySuppressRelaunchPath);
        }
        catch { /* ignore */ }
    }

    /// <summary>True when watchdog must not start a new launcher.</summary>
    public static bool IsRelaunchSuppressed()
    {
        if (TryReadSuppress(AppPaths.SuppressRelaunchPath, out var vaultSuppressed) && vaultSuppressed)
            return true;
        if (TryReadSuppress(AppPaths.LegacySuppressRelaunchPath, out var legacySuppressed) && legacySuppressed)
            return true;
        return false;
    }

    private static bool TryReadSuppress(string path, out bool suppressed)
    {
        suppressed = false;
        try
        {
            if (!File.Exists(path))
                return false;

            var raw = File.ReadAllText(path).Trim();
            string timestamp;
            var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Accepts both the two-line marker format and a file holding only a timestamp. An
            // empty file leaves the trimmed raw text, which then fails to parse.
            if (lines.Length >= 2 && lines[0].Equals(SuppressMarker, StringComparison.OrdinalIgnoreCase))
                timestamp = lines[1].Trim();
            else
                timestamp = lines.Length > 0 ? lines[0].Trim() : raw;

            if (DateTime.TryParse(timestamp, null, System.Globalization.DateTimeStyles.RoundtripKind, out var until))
            {
                // An expiry still in the future reports suppression. A parsed time that has passed
                // causes the stale file to be deleted, while an unparseable file is left in place
                // and read as not suppressed.
                if (DateTime.UtcNow < until)
                {
                    suppressed = true;
                    return true;
                }

                try
                {
                    File.Delete(path);
                }
                catch { /* ignore */ }
            }
        }
        catch { /* ignore */ }

        return false;
    }
}
