using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PCController;

/// <summary>
/// Records how the agent process ends (manual passcode exit, session end,
/// crash, or unknown kill) in last-exit.txt and the log.
/// </summary>
public static class AgentLifecycle
{
    public const string ReasonManualPasscode = "manual_passcode";
    public const string ReasonManualUnregistered = "manual_unregistered";
    public const string ReasonSingleInstance = "single_instance";
    public const string ReasonSessionEnding = "session_ending";
    public const string ReasonUnhandledException = "unhandled_exception";
    public const string ReasonApplicationExit = "application_exit";
    public const string ReasonProcessExit = "process_exit";

    private static readonly object Gate = new();
    private static string? _exitReason;
    private static string? _exitDetail;
    private static bool _hooksInstalled;
    private static int _recorded;

    public static string LastExitPath => AppPaths.LastExitTxt;

    public static void InstallHooks()
    {
        // Guards against double subscription, which would record exits twice.
        if (_hooksInstalled) return;
        _hooksInstalled = true;

        Application.ApplicationExit += (_, _) =>
        {
            RecordExit(_exitReason ?? ReasonApplicationExit, _exitDetail);
        };

        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Skips the write when ApplicationExit or another hook already recorded, so the marker
            // reflects the first reason.
            if (System.Threading.Volatile.Read(ref _recorded) == 0)
                RecordExit(_exitReason ?? ReasonProcessExit, _exitDetail);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var detail = e.ExceptionObject is Exception ex
                ? ex.GetType().Name + ": " + ex.Message
                : e.ExceptionObject?.ToString() ?? "unknown";
            // Sets the reason before recording so a later exit hook cannot replace it with a
            // generic one.
            SetExitReason(ReasonUnhandledException, detail);
            RecordExit(ReasonUnhandledException, detail);
            // Logged after RecordExit so the marker is written even if logging throws or the
            // process dies first.
            try { Logger.LogError("Application", "UnhandledException — process may terminate", e.ExceptionObject as Exception); } catch { }
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            try
            {
                Logger.LogWarning("Application", "UnobservedTaskException", e.Exception?.Message);
                // Marking the exception observed stops it from being escalated into a process
                // crash.
                e.SetObserved();
            }
            catch { }
        };

        try
        {
            // Subscribing can fail on systems without a message-pumping session, so failure is
            // only logged.
            SystemEvents.SessionEnding += (_, e) =>
            {
                var reason = e.Reason.ToString();
                SetExitReason(ReasonSessionEnding, reason);
                RecordExit(ReasonSessionEnding, reason);
            };
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Application", "Could not hook SessionEnding", ex.Message);
        }
    }

    /// <summary>Read last-exit.txt if present (prior session marker).</summary>
    public static void LogPreviousExitIfAny()
    {
        try
        {
            if (!File.Exists(LastExitPath)) return;
            var lines = File.ReadAllText(LastExitPath).Trim();
            if (string.IsNullOrEmpty(lines)) return;
            // The multi-line marker is flattened into a single log entry.
            Logger.LogInfo("Application", "Previous AGENT_EXIT", lines.Replace('\n', ' ').Replace('\r', ' '));
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Application", "Could not read last-exit.txt", ex.Message);
        }
    }

    public static void SetExitReason(string reason, string? detail = null)
    {
        lock (Gate)
        {
            // A specific reason overrides only the generic application_exit or process_exit; any
            // other reason already set wins.
            if (_exitReason != null && !string.Equals(_exitReason, ReasonApplicationExit, StringComparison.Ordinal)
                && !string.Equals(_exitReason, ReasonProcessExit, StringComparison.Ordinal))
                return;
            _exitReason = reason;
            _exitDetail = detail;
        }
    }

    public static void RecordExit(string reason, string? detail = null)
    {
        // Only the first caller writes the marker; later calls from other hooks (ProcessExit after
        // ApplicationExit, or SessionEnding then exit) return here.
        if (Interlocked.Exchange(ref _recorded, 1) != 0)
            return;

        lock (Gate)
        {
            // An earlier SetExitReason takes precedence over the reason passed in; detail is
            // replaced only when a non-empty one is given.
            _exitReason ??= reason;
            if (!string.IsNullOrEmpty(detail))
                _exitDetail = detail;
            reason = _exitReason ?? reason;
            detail = _exitDetail;
        }

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
        var pid = Process.GetCurrentProcess().Id;
        var utc = DateTime.UtcNow.ToString("O");
        var summary = $"reason={reason} utc={utc} pid={pid} version={version}"
            + (string.IsNullOrWhiteSpace(detail) ? "" : " detail=" + detail.Replace('\n', ' ').Replace('\r', ' '));

        try { Logger.LogInfo("Application", "AGENT_EXIT reason=" + reason, summary); } catch { }

        try
        {
            // Write errors are swallowed: a failed marker must not disrupt shutdown.
            Directory.CreateDirectory(AppPaths.RootDir);
            var path = LastExitPath;
            File.WriteAllText(path,
                $"reason={reason}\r\n" +
                $"utc={utc}\r\n" +
                $"pid={pid}\r\n" +
                $"version={version}\r\n" +
                $"detail={detail ?? ""}\r\n");
        }
        catch { }
    }
}
