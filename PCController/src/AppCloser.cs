/*
 * Runs the agent's reaction to Windows session lock and unlock. After a lock,
 * SchedulePostLockCloseAsync waits, closes windowed processes of the current session plus a list
 * of extra process names, and then either hibernates or broadcasts monitor-off. Two static
 * cancellation sources hold the shared state: _cts for the pending post-lock job, and _wakeCts for
 * a background wake sequence. That sequence nudges monitors awake with a power-on broadcast and
 * tiny mouse moves, then holds the display-required execution state. Starting either job first
 * cancels the previous one of the same kind, so only the latest schedule or wake stays active.
 */
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace PCController;

/// <summary>
/// ObneNia PC Agent — closes user apps and controls monitor power around session lock and unlock.
/// </summary>
public static class AppCloser
{
    /// <summary>
    /// Used with SC_MONITORPOWER, where the lParam picks the power state: 2 for off in
    /// TurnMonitorsOff, -1 for on in SendWakeNudge.
    /// </summary>
    private const int WM_SYSCOMMAND = 0x0112;
    /// <summary>Default delay after lock before apps are closed and monitors turned off (or hibernate).</summary>
    public const int PostLockCloseDelayMs = 300000;
    /// <summary>When set, hibernate after lock instead of turning the monitors off.</summary>
    public static volatile bool HibernateAfterLockEnabled;
    /// <summary>
    /// Source for the single pending post-lock job; replaced on every schedule and cleared by
    /// CancelPending.
    /// </summary>
    private static CancellationTokenSource? _cts;
    /// <summary>
    /// Names are compared without case and without the .exe suffix, as Process.ProcessName returns
    /// them. CloseInteractiveUserApps skips these even when they own a window or appear in the
    /// extra list. The set covers the agent folder name, its watchdog service, shell and session
    /// processes, and security software.
    /// </summary>
    private static readonly HashSet<string> NeverKill = new(StringComparer.OrdinalIgnoreCase)
    {
        AppPaths.AppFolderName,
        AppPaths.WatchdogServiceName,
        "GarvoVel",
        "explorer", "csrss", "winlogon", "services", "lsass", "svchost", "System", "Idle",
        "dwm", "fontdrvhost", "sihost", "taskhostw", "RuntimeBroker", "SearchHost",
        "StartMenuExperienceHost", "ShellExperienceHost", "TextInputHost", "ctfmon",
        "conhost", "dllhost", "smss", "wininit", "Registry", "Memory Compression",
        "SecurityHealthService", "MsMpEng", "NisSrv", "SecurityHealthSystray",
        "AvastUI", "avgui", "ekrn", "bdagent", "mbam"
    };

    /// <summary>
    /// The broadcast handle makes the posted message go to every top-level window.
    /// </summary>
    private static readonly IntPtr HWND_BROADCAST = new(0xFFFF);
    private static readonly IntPtr SC_MONITORPOWER = new(0xF170);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    /// <summary>
    /// ES_CONTINUOUS keeps the flags set for the calling thread until that thread's next call;
    /// calling it with ES_CONTINUOUS alone clears the display and system requirements again.
    /// </summary>
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;

    /// <summary>
    /// Mirrors the native INPUT layout. The explicit union puts the mouse and keyboard members at
    /// the same offset, so the size passed to SendInput as cbSize matches the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        /// <summary>
        /// Read as relative pixel offsets, because only MOUSEEVENTF_MOVE is set, without the
        /// absolute flag.
        /// </summary>
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    private const uint INPUT_MOUSE = 0;
    private const uint MOUSEEVENTF_MOVE = 0x0001;

    /// <summary>
    /// Minimal ±1px mouse jiggle (move +1, then −1 to home). No drag/move across the screen.
    /// </summary>
    private static void SendWakeNudge()
    {
        // Resets the display and system idle timers before the nudge, so the panel is not allowed to
        // blank again straight away; without ES_CONTINUOUS nothing stays set on this pool thread.
        SetThreadExecutionState(ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED);
        // An lParam of -1 asks for monitors on; PostMessage returns at once without waiting for
        // windows to handle it.
        PostMessage(HWND_BROADCAST, WM_SYSCOMMAND, SC_MONITORPOWER, new IntPtr(-1));
        // Two relative moves, +1 then -1, leave the pointer where it started while still counting
        // as user input for the idle timers.
        var inputs = new[]
        {
            new INPUT
            {
                type = INPUT_MOUSE,
                u = new InputUnion
                {
                    mi = new MOUSEINPUT { dx = 1, dy = 0, dwFlags = MOUSEEVENTF_MOVE }
                }
            },
            new INPUT
            {
                type = INPUT_MOUSE,
                u = new InputUnion
                {
                    mi = new MOUSEINPUT { dx = -1, dy = 0, dwFlags = MOUSEEVENTF_MOVE }
                }
            }
        };
        // Both events go in one call, so they are injected back to back.
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    /// <summary>Wakes monitors only when the device is linked.</summary>
    public static void WakeMonitorsIfLinked(string? reason)
    {
        // Devices that are not linked skip the wake entirely and only log the reason.
        if (!AgentRuntimeConfig.TableLinked)
        {
            Logger.LogInfo("AppCloser",
                "Skip monitor wake — unlinked device",
                reason);
            return;
        }
        WakeMonitors(reason);
    }

    private static CancellationTokenSource? _wakeCts;

    /// <summary>Cancel any in-flight wake burst or hold timer.</summary>
    public static void CancelWakeMonitors()
    {
        // Any exception from Cancel is swallowed so callers never fail here, and the field is
        // cleared either way.
        try { _wakeCts?.Cancel(); }
        catch { }
        _wakeCts = null;
    }

    /// <summary>
    /// Keeps panels awake via DISPLAY_REQUIRED + ±1px jiggle bursts, then holds DISPLAY_REQUIRED ~150s.
    /// Monitor path is broadcast SC_MONITORPOWER; mouse stays ~1px side to side.
    /// </summary>
    public static void WakeMonitors(string? reason = null)
    {
        // Stops the previous sequence so two wakes never nudge and hold at once. The finally block
        // below clears _wakeCts only if it still holds this sequence's source, so an older run
        // ending late cannot erase the newer one.
        CancelWakeMonitors();
        var cts = new CancellationTokenSource();
        _wakeCts = cts;
        var token = cts.Token;
        var why = string.IsNullOrEmpty(reason) ? "(unspecified)" : reason;
        // Fire-and-forget: the caller returns at once. With the constants, the 10 burst nudges
        // have 9 gaps of 1.5 s (13.5 s), the 4 follow-ups add 4 × 5 s (20 s), and the hold adds
        // 150 s. That is about 183.5 s unless the sequence is cancelled.
        _ = Task.Run(async () =>
        {
            try
            {
                Logger.LogInfo("AppCloser",
                    "Monitors wake requested (power + ±1px mouse)",
                    $"reason={why} burst={WakeBurstCount}@{WakeBurstGapMs}ms followUp={WakeFollowUpCount}@{WakeFollowUpGapMs}ms holdMs={DisplayRequiredHoldMs}");

                // Phase 1: quick burst so panels actually come alive.
                for (var i = 0; i < WakeBurstCount; i++)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        SendWakeNudge();
                        Logger.LogInfo("AppCloser",
                            "Monitor wake nudge",
                            $"phase=burst i={i + 1}/{WakeBurstCount}");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("AppCloser", "Monitor wake nudge failed", ex.Message);
                    }
                    // No wait after the last burst nudge; the follow-up phase starts at once with
                    // its own 5 s delay.
                    if (i + 1 < WakeBurstCount)
                        await Task.Delay(WakeBurstGapMs, token).ConfigureAwait(false);
                }

                // Phase 2: follow-up nudges every 5s.
                for (var i = 0; i < WakeFollowUpCount; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // The wait comes before each follow-up nudge, so the first one lands 5 s after
                    // the burst ends.
                    await Task.Delay(WakeFollowUpGapMs, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        SendWakeNudge();
                        Logger.LogInfo("AppCloser",
                            "Monitor wake nudge",
                            $"phase=followUp i={i + 1}/{WakeFollowUpCount}");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("AppCloser", "Monitor wake nudge failed", ex.Message);
                    }
                }

                // Keep execution wake state ~150s (2.5 min).
                SetThreadExecutionState(ES_CONTINUOUS | ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED);
                // The state belongs to the thread that set it, so this thread waits out the hold and
                // releases it itself, also when the wake is cancelled (the replacing wake sets its own).
                token.WaitHandle.WaitOne(DisplayRequiredHoldMs);
                SetThreadExecutionState(ES_CONTINUOUS);
                // Checked only after the release, so a cancelled hold still clears its state and
                // is then logged as cancelled rather than released.
                token.ThrowIfCancellationRequested();
                Logger.LogInfo("AppCloser", "Monitor wake DISPLAY_REQUIRED released", null);
            }
            catch (OperationCanceledException)
            {
                // Also catches the TaskCanceledException thrown by Task.Delay, since it derives
                // from OperationCanceledException.
                Logger.LogInfo("AppCloser", "Monitor wake cancelled (replaced or shutdown)", null);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("AppCloser", "Monitor wake failed", ex.Message);
                // The failure may come after the continuous state was set, so that state is
                // cleared here too.
                try { SetThreadExecutionState(ES_CONTINUOUS); } catch { }
            }
            finally
            {
                if (ReferenceEquals(_wakeCts, cts))
                    _wakeCts = null;
            }
        }, token);
    }

    private const int WakeBurstCount = 10;
    private const int WakeBurstGapMs = 1500;
    private const int WakeFollowUpCount = 4;
    private const int WakeFollowUpGapMs = 5000;
    private const int DisplayRequiredHoldMs = 150000;

    /// <summary>
    /// Starts explorer.exe if no explorer process is running.
    /// </summary>
    public static void EnsureExplorerRunning()
    {
        try
        {
            // A running explorer in any session counts, and then nothing is started.
            if (Process.GetProcessesByName("explorer").Length > 0)
                return;
            // Uses the full path under the Windows folder instead of relying on a PATH lookup.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                UseShellExecute = true
            });
            Logger.LogInfo("AppCloser", "Restarted explorer.exe", null);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("AppCloser", "Explorer restart failed", ex.Message);
        }
    }

    /// <summary>After a delay, closes user apps, then hibernates or turns monitors off.</summary>
    public static async Task SchedulePostLockCloseAsync(int delayMs = PostLockCloseDelayMs)
    {
        // Only one schedule is live: a newer call cancels the older one, whose await then ends in
        // the cancelled branch.
        CancelPending();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Captured now, so the choice in force at lock time holds through the whole delay.
        var hibernate = HibernateAfterLockEnabled;

        Logger.LogInfo("AppCloser",
            hibernate ? "Post-lock hibernate scheduled" : "Post-lock monitor-off scheduled",
            $"delayMs={delayMs}");
        try
        {
            if (delayMs > 0)
                await Task.Delay(delayMs, token);
            token.ThrowIfCancellationRequested();
            CloseInteractiveUserApps();
            // CloseInteractiveUserApps ignores the token, so an unlock during the close pass still
            // lets apps close. This check then skips the hibernate or monitor-off step.
            token.ThrowIfCancellationRequested();
            if (hibernate)
                TryHibernate();
            else
                TurnMonitorsOff();
        }
        catch (OperationCanceledException)
        {
            // Reached when CancelPending or a newer schedule cancels this job; this is a normal
            // outcome, logged as info.
            Logger.LogInfo("AppCloser", "Post-lock close cancelled (unlock arrived)", null);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("AppCloser", "Post-lock close error", ex.Message);
        }
    }

    /// <summary>Turns displays off — mouse/keyboard wakes them.</summary>
    public static void TurnMonitorsOff()
    {
        try
        {
            // An lParam of 2 requests power off; mouse or keyboard input, or WakeMonitors, brings
            // the displays back.
            PostMessage(HWND_BROADCAST, WM_SYSCOMMAND, SC_MONITORPOWER, new IntPtr(2));
            Logger.LogInfo("AppCloser", "Monitors off requested", null);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("AppCloser", "Monitor off failed", ex.Message);
        }
    }

    public static void TryHibernate()
    {
        try
        {
            Logger.LogInfo("AppCloser", "Hibernate starting (shutdown /h)", null);
            // Process.Start returns once shutdown.exe is launched. Only a failure to start the
            // tool reaches the catch and its fallback, not a hibernate the system later refuses.
            Process.Start(new ProcessStartInfo
            {
                FileName = "shutdown.exe",
                Arguments = "/h",
                CreateNoWindow = true,
                UseShellExecute = false
            });
        }
        catch (Exception ex)
        {
            Logger.LogWarning("AppCloser", "Hibernate failed — falling back to monitors off", ex.Message);
            try { TurnMonitorsOff(); } catch { }
        }
    }

    /// <summary>Close windowed apps in this session plus any listed extra processes.</summary>
    public static void CloseInteractiveUserApps()
    {
        // Reloaded on every pass, so edits to the JSON file apply at the next close without a
        // restart.
        var extra = LoadExtraProcessList();
        int ownSessionId;
        // If the session id cannot be read, -1 turns off the session filter below, and processes
        // from every session become candidates.
        try { ownSessionId = Process.GetCurrentProcess().SessionId; }
        catch { ownSessionId = -1; }

        var closedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var proc in Process.GetProcesses())
        {
            try
            {
                // With a known session, processes in other sessions, such as services in session 0
                // or other users, are left alone.
                if (ownSessionId >= 0 && proc.SessionId != ownSessionId) continue;
                var name = proc.ProcessName;
                if (string.IsNullOrEmpty(name)) continue;
                if (NeverKill.Contains(name)) continue;
                // Guards the agent's own process even if its name is not in NeverKill.
                if (proc.Id == Environment.ProcessId) continue;

                bool hasWindow;
                // Reading MainWindowHandle can throw for processes the agent cannot query. Such
                // processes are treated as windowless and closed only if listed as extra.
                try { hasWindow = proc.MainWindowHandle != IntPtr.Zero; }
                catch { hasWindow = false; }

                var isExtra = extra.Contains(name);
                // Example: a windowless background process named in the extra list is still
                // closed, while a windowless one not in the list is skipped.
                if (!hasWindow && !isExtra) continue;

                try
                {
                    Logger.LogInfo("AppCloser", "Closing process", name);
                    // CloseMainWindow asks the main window to close and returns false when there
                    // is none, so windowless extras are killed at once with their child tree.
                    // Windowed apps get 2 s to exit; any still running, for example behind a save
                    // prompt, are killed with their tree.
                    if (!proc.CloseMainWindow())
                        proc.Kill(entireProcessTree: true);
                    else if (!proc.WaitForExit(2000) && !proc.HasExited)
                        proc.Kill(entireProcessTree: true);
                    // Counts distinct names, so several processes of one program count once in the
                    // final log line.
                    closedNames.Add(name);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("AppCloser", "Could not close " + name, ex.Message);
                }
            }
            catch { }
            finally
            {
                // Each Process from GetProcesses holds a handle; it is released here whether the
                // process was skipped, closed or failed.
                try { proc.Dispose(); } catch { }
            }
        }

        Logger.LogInfo("AppCloser", "Close pass finished", $"closed={closedNames.Count}");
    }

    private static HashSet<string> LoadExtraProcessList()
    {
        // Built-in names are always present; the file can only add names, not remove these.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "chrome", "msedge", "firefox", "opera", "brave",
            "steam", "steamwebhelper", "Discord", "epicgameslauncher",
            "GalaxyClient", "Battle.net", "RiotClientServices"
        };
        try
        {
            if (File.Exists(AppPaths.CloseAppsJson))
            {
                // Expects a JSON array of strings; any read or parse error leaves just the
                // built-in names.
                var fromFile = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(AppPaths.CloseAppsJson));
                if (fromFile != null)
                {
                    foreach (var n in fromFile)
                    {
                        // Blank entries are dropped and names are trimmed. Matching is against
                        // ProcessName, so an entry written with an .exe suffix never matches.
                        if (!string.IsNullOrWhiteSpace(n))
                            set.Add(n.Trim());
                    }
                }
            }
        }
        catch { }
        return set;
    }

    public static void CancelPending()
    {
        // Cancelling only signals the token, and the pending task finishes in its cancelled
        // branch. Clearing the field lets the next schedule start with a fresh source.
        try { _cts?.Cancel(); } catch { }
        _cts = null;
    }
}
