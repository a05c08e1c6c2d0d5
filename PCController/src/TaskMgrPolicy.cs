/*
 * Sets the per-user DisableTaskMgr policy value to 1 while the PC is locked, and later puts back
 * whatever value was there before. The first ApplyCore call records the prior value in static
 * fields. ReassertIfApplied writes 1 again without touching that record. Restore writes the
 * recorded value back or deletes the value, then clears all state so the next lock captures the
 * value afresh.
 */
using System;
using Microsoft.Win32;

namespace PCController;

/// <summary>Blocks Task Manager (DisableTaskMgr policy) while the PC is locked.</summary>
public static class TaskMgrPolicy
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
    /// <summary>
    /// The value found before the first application. _hadPrevious tells an existing value from an
    /// absent one, and _applied marks that the policy is in force.
    /// </summary>
    private static object? _previousValue;
    private static bool _hadPrevious;
    private static bool _applied;

    public static void ApplyWhileLocked()
    {
        ApplyCore(log: true);
    }

    /// <summary>Re-assert DisableTaskMgr if it was applied and something overwrote it.</summary>
    public static void ReassertIfApplied()
    {
        if (!_applied) return;
        ApplyCore(log: false);
    }

    private static void ApplyCore(bool log)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (key == null) return;
            // Capture only once, so a reassert after the policy is set does not record 1 as the
            // original value.
            if (!_applied)
            {
                _previousValue = key.GetValue("DisableTaskMgr");
                _hadPrevious = _previousValue != null;
                _applied = true;
            }

            key.SetValue("DisableTaskMgr", 1, RegistryValueKind.DWord);
            if (log)
                Logger.LogInfo(nameof(TaskMgrPolicy), "DisableTaskMgr=1 applied");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(TaskMgrPolicy), "Could not set DisableTaskMgr", ex.Message);
        }
    }

    public static void Restore()
    {
        if (!_applied) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (key == null) return;
            if (_hadPrevious && _previousValue != null)
                key.SetValue("DisableTaskMgr", _previousValue);
            else
                key.DeleteValue("DisableTaskMgr", throwOnMissingValue: false);
            Logger.LogInfo(nameof(TaskMgrPolicy), "DisableTaskMgr restored");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(TaskMgrPolicy), "Could not restore DisableTaskMgr", ex.Message);
        }
        finally
        {
            // Reset in finally, so that even a failed registry write leaves the class ready for
            // the next apply.
            _applied = false;
            _hadPrevious = false;
            _previousValue = null;
        }
    }
}
