/*
 * Builds the absolute paths the agent reads and writes: a machine-wide folder under the common
 * application-data directory for logs and older files, and VaultDir for tokens, keys, cached
 * policy, roster and registration data. Each property recomputes its path on every access. Nothing
 * is cached and no directory is created here, so callers create folders before writing, as
 * WatchdogIpc does for VaultDir.
 */
using System;
using System.IO;

namespace PCController;

public static partial class AppPaths
{
    public static string ProgramDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CueFlow", "PCAgent");

    public static string LogFilePath => Path.Combine(ProgramDataDir, "app.log");

    public static string LogDir => Path.Combine(ProgramDataDir, "logs");

    /// <summary>
    /// TokenStorePath, CachedTokenHandoffPath and PendingTokenPath resolve to the same file name in
    /// VaultDir, so all three name one file on disk.
    /// </summary>
    public static string TokenStorePath => Path.Combine(VaultDir, "pc-kiosk-token.dat");

    public static string CachedTokenHandoffPath => Path.Combine(VaultDir, "pc-kiosk-token.dat");

    public static string CachedPolicyPath => Path.Combine(VaultDir, "table-policy.json");

    public static string CachedSignedRosterPath => Path.Combine(VaultDir, "signed_roster.json");

    public static string CachedRosterSignaturesPath => Path.Combine(VaultDir, "roster_signatures.json");

    public static string LegacyHandoffPath => Path.Combine(ProgramDataDir, "pc-kiosk-handoff.dat");

    public static string LegacyHandoffPath2 => Path.Combine(VaultDir, "pc-kiosk-handoff.dat");

    public static string PendingTokenPath => Path.Combine(VaultDir, "pc-kiosk-token.dat");

    /// <summary>
    /// Standalone AES-GCM key sealed under <c>LocalMachine</c> scope, used by
    /// <see cref="TokenStore"/> when the token had to be written to disk because
    /// the CredentialManager service was unavailable (e.g. before first user logon).
    /// Once Credential Manager is reachable, the token is migrated back into it.
    /// </summary>
    public static string PendingTokenKeyPath => Path.Combine(VaultDir, "pc-kiosk-token.key");

    public static string RegistrationPath => Path.Combine(VaultDir, "registration.txt");

    public static string KeyPath => Path.Combine(VaultDir, "key.txt");

    public static string LegacyKeyPath => Path.Combine(ProgramDataDir, "key.txt");

    public static string MachineKeyPath => Path.Combine(VaultDir, "machine.key");

    public static string LegacyMachineKeyPath => Path.Combine(ProgramDataDir, "machine.key");

    /// <summary>
    /// Resolves to the same file as LogFilePath.
    /// </summary>
    public static string LogFilePathVault => Path.Combine(ProgramDataDir, "app.log");

    public static string CrashLogPath => Path.Combine(LogDir, "crash.log");

    /// <summary>
    /// Tries Environment.ProcessPath first, then the main module's file name, and yields an empty
    /// string when neither is available.
    /// </summary>
    public static string CurrentExePath => Environment.ProcessPath
        ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
        ?? string.Empty;

    /// <summary>
    /// When no directory can be taken from CurrentExePath, as with the empty fallback, the
    /// application base directory is used instead.
    /// </summary>
    public static string CurrentExeDir => Path.GetDirectoryName(CurrentExePath) ?? AppContext.BaseDirectory;
}
