using System;
using System.Threading;

namespace PCController;

/// <summary>
/// While the agent runs: process protection on, and the Task Manager policy re-asserted on a timer
/// while a lock has applied it.
/// </summary>
public static class RuntimePolicyGuard
{
    private const int ReassertIntervalMs = 5000;
    private static Timer? _reassertTimer;

    public static void Apply()
    {
        ProcessProtection.EnableProtection();
        _reassertTimer?.Dispose();
        _reassertTimer = new Timer(_ => TaskMgrPolicy.ReassertIfApplied(), null, ReassertIntervalMs, ReassertIntervalMs);
        Logger.LogInfo(nameof(RuntimePolicyGuard), "Runtime policy applied");
    }

    /// <summary>Before a chosen exit: stops the re-assert and puts the Task Manager policy back.</summary>
    public static void Restore()
    {
        _reassertTimer?.Dispose();
        _reassertTimer = null;
        TaskMgrPolicy.Restore();
        Logger.LogInfo(nameof(RuntimePolicyGuard), "Runtime policy restored");
    }
}
