/*
 * Gathers the agent's file and folder paths, all rooted in one folder under the machine-wide
 * common application data directory. Reading RootDir creates that folder on demand. The first read
 * in a process also copies a few files over from the running user's roaming application data.
 * Every other path builds on RootDir, so any path access can trigger that one-time migration.
 * VaultDir likewise creates its subfolder on read, while file paths are only composed, never
 * created.
 */
namespace PCController;

/// <summary>
/// ObneNia PC Agent — file and folder locations.
/// </summary>
public static partial class AppPaths
{
    public const string ProductName = "ObneNia PC Agent";
    /// <summary>
    /// Used as the folder name under both data roots; AppCloser also lists it as a process name
    /// never to close.
    /// </summary>
    public const string AppFolderName = "SyteRa";
    public const string LegacyFolderName = "PCController";
    public const string AutostartRegistryName = "SyteRa";
    /// <summary>
    /// Also in AppCloser's never-close set, so the watchdog survives a close pass.
    /// </summary>
    public const string WatchdogServiceName = "SyteRaWatchdog";
    public const string SuppressRelaunchFileName = "suppress-relaunch";

    /// <summary>
    /// Set before migrating, so a failed migration is not retried within this process.
    /// </summary>
    private static bool _migrationAttempted;

    /// <summary>ProgramData\SyteRa</summary>
    public static string RootDir
    {
        get
        {
            // Recomputed on every access, with the migration check and folder creation run each
            // time.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppFolderName);
            EnsureMigrated(dir);
            // Does nothing when the folder already exists, so callers can always write into the
            // returned path.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Unlike RootDir and VaultDir, the Logs folder itself is not created here.
    /// </summary>
    public static string LogsDir => Path.Combine(RootDir, "Logs");
    /// <summary>ProgramData\SyteRa\vault</summary>
    public static string VaultDir
    {
        get
        {
            // Goes through RootDir, so reading this path leaves both folders in place.
            var dir = Path.Combine(RootDir, "vault");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string SecurityPolicyJson => Path.Combine(RootDir, "security-policy.json");

    public static string VaultDeviceDat => Path.Combine(VaultDir, "device.dat");
    public static string VaultConfigDat => Path.Combine(VaultDir, "config.dat");
    public static string VaultPolicyStateJson => Path.Combine(VaultDir, "policy-state.json");

    public static string DeviceJson => Path.Combine(RootDir, "device.json");
    public static string ConfigJson => Path.Combine(RootDir, "config.json");
    public static string LogoPng => Path.Combine(RootDir, "logo.png");

    /// <summary>Lock-screen backdrop image (JPEG).</summary>
    public static string LockWallpaperPath => Path.Combine(RootDir, "lock-wallpaper.jpg");
    /// <summary>Lock-screen backdrop image (PNG).</summary>
    public static string LockWallpaperPngPath => Path.Combine(RootDir, "lock-wallpaper.png");

    /// <summary>Existing lock-screen backdrop, JPEG preferred; null if none.</summary>
    public static string? ResolveLockWallpaperPath()
    {
        // The JPEG wins when both files exist.
        if (File.Exists(LockWallpaperPath)) return LockWallpaperPath;
        if (File.Exists(LockWallpaperPngPath)) return LockWallpaperPngPath;
        return null;
    }
    public static string LockStateJson => Path.Combine(RootDir, "lock-state.json");
    public static string LastExitTxt => Path.Combine(RootDir, "last-exit.txt");
    public static string CloseAppsJson => Path.Combine(RootDir, "close-apps.json");
    public static string WolNicJson => Path.Combine(RootDir, "wol-nic.json");

    /// <summary>Relaunch suppression marker in the vault; the root location is the legacy one.</summary>
    public static string SuppressRelaunchPath => Path.Combine(VaultDir, SuppressRelaunchFileName);
    /// <summary>
    /// Same file name directly under the root, kept as the older location of the marker.
    /// </summary>
    public static string LegacySuppressRelaunchPath => Path.Combine(RootDir, SuppressRelaunchFileName);

    /// <summary>
    /// Copies device.json, config.json, logo.png and lock-state.json from the AppData folders of
    /// the user running the agent. The SyteRa folder is checked before PCController, and
    /// CopyIfMissing never overwrites, so a file from the newer folder takes priority.
    /// </summary>
    private static void EnsureMigrated(string newRoot)
    {
        if (_migrationAttempted) return;
        _migrationAttempted = true;
        // Any I/O or permission error silently stops the remaining copies; RootDir still creates
        // the folder afterwards.
        try
        {
            Directory.CreateDirectory(newRoot);
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string[] oldFolders = { AppFolderName, LegacyFolderName };
            foreach (var oldName in oldFolders)
            {
                var old = Path.Combine(appData, oldName);
                // A user with neither old folder gets no copies, and the attempt still counts as
                // done.
                if (!Directory.Exists(old)) continue;
                CopyIfMissing(Path.Combine(old, "device.json"), Path.Combine(newRoot, "device.json"));
                CopyIfMissing(Path.Combine(old, "config.json"), Path.Combine(newRoot, "config.json"));
                CopyIfMissing(Path.Combine(old, "logo.png"), Path.Combine(newRoot, "logo.png"));
                CopyIfMissing(Path.Combine(old, "lock-state.json"), Path.Combine(newRoot, "lock-state.json"));
            }
        }
        catch { /* ignore */ }
    }

    private static void CopyIfMissing(string source, string dest)
    {
        // File.Copy without overwrite throws if the destination appears between check and copy;
        // the caller's catch absorbs that.
        if (File.Exists(source) && !File.Exists(dest))
            File.Copy(source, dest);
    }
}
