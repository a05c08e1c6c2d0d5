using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PCController;

/// <summary>
/// Start with Windows: the machine-wide Run value, written by an elevated copy of this exe.
/// </summary>
public static class AutostartHelper
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string RunCommand => "\"" + Application.ExecutablePath + "\"";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RunKeyPath);
            return key?.GetValue(AppPaths.AutostartRegistryName) != null;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(AutostartHelper), "Could not read the Run value", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Starts this exe elevated with --elevated-autostart=1|0 and waits; true when it exited 0 and
    /// the Run value now matches.
    /// </summary>
    public static bool SetEnabledElevated(bool desired)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = "--elevated-autostart=" + (desired ? "1" : "0"),
                Verb = "runas",
                UseShellExecute = true
            });
            if (process == null)
                return false;
            process.WaitForExit();
            return process.ExitCode == 0 && IsEnabled() == desired;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(AutostartHelper), "Elevated autostart switch failed", ex.Message);
            return false;
        }
    }

    /// <summary>The elevated half: writes or deletes the machine Run value; 0 on success.</summary>
    public static int RunElevatedAutostartSwitch(bool enable)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RunKeyPath);
            if (enable)
                key.SetValue(AppPaths.AutostartRegistryName, RunCommand);
            else
                key.DeleteValue(AppPaths.AutostartRegistryName, throwOnMissingValue: false);
            Logger.LogInfo(nameof(AutostartHelper), enable ? "Machine Run value written" : "Machine Run value deleted", RunCommand);
            return 0;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(AutostartHelper), "Could not change the machine Run value", ex.Message);
            return 1;
        }
    }

    /// <summary>Deletes the per-user Run value of the same name when the machine one exists.</summary>
    public static void MigrateAwayFromCurrentUserRunIfMachineEnabled()
    {
        if (!IsEnabled())
            return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key?.GetValue(AppPaths.AutostartRegistryName) == null)
                return;
            key.DeleteValue(AppPaths.AutostartRegistryName, throwOnMissingValue: false);
            Logger.LogInfo(nameof(AutostartHelper), "Per-user Run value removed (machine Run value in use)");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(AutostartHelper), "Could not remove the per-user Run value", ex.Message);
        }
    }
}
