/*
 * Shows a countdown window on each screen while a table countdown is in warning or critical status
 * and the session is set to stop when time runs out, and hides the windows otherwise. Apply and
 * Hide only make the decision and then post the work to the UI thread through UiSync. All shared
 * state is read and written under Gate. While the windows are visible, a one-second timer
 * refreshes the remaining time and a two-second timer keeps them on top; hiding disposes both
 * timers and all windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PCController.Models;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace PCController;

/// <summary>Session countdown warning on every display; blinks during the last 60s or when critical.</summary>
public static class WarningOverlayController
{
    private static readonly object Gate = new();

    public static bool IsVisible
    {
        get
        {
            lock (Gate) return _visible;
        }
    }
    private static List<SessionWarningForm>? _forms;
    private static WinFormsTimer? _tickTimer;
    private static WinFormsTimer? _keepAliveTimer;
    private static long _deadlineUtcMs;
    private static bool _critical;
    private static bool _visible;

    public static void Apply(PcCountdownPayload? payload)
    {
        if (payload == null) return;
        var status = (payload.Status ?? "").Trim().ToLowerInvariant();
        // The checks run in this order, so a cleared or ended status hides the overlay even when
        // StopSessionOnDue is true.
        if (status is "cleared" or "ended" or "expired" or "active")
        {
            Hide();
            return;
        }

        if (!payload.StopSessionOnDue)
        {
            Hide();
            return;
        }

        if (status is not ("warning" or "critical"))
        {
            Hide();
            return;
        }

        UiSync.BeginOnUi(() =>
        {
            lock (Gate)
            {
                _critical = status == "critical";
                // The deadline is rebuilt from the local clock plus the server's remaining
                // milliseconds, so each Apply resets it; a negative RemainingMs is treated as
                // zero.
                _deadlineUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Math.Max(0, payload.RemainingMs);
                ShowInternal();
                UpdateLabels();
            }
        });
    }

    public static void Hide()
    {
        UiSync.BeginOnUi(() =>
        {
            lock (Gate)
            {
                HideInternal();
            }
        });
    }

    private static void ShowInternal()
    {
        _forms ??= new List<SessionWarningForm>();
        // Windows are created only when the list is empty, so repeated Apply calls update the
        // existing windows instead of stacking new ones; screens added later are not covered until
        // after a Hide.
        if (_forms.Count == 0)
        {
            foreach (var screen in Screen.AllScreens)
            {
                var form = new SessionWarningForm(screen);
                form.Show();
                _forms.Add(form);
            }
        }

        _visible = true;
        _tickTimer ??= new WinFormsTimer { Interval = 1000 };
        // HideInternal disposes and nulls the timers, so each new timer gets its Tick handler
        // exactly once; a timer that is already running is left alone, which avoids adding a
        // second handler.
        if (!_tickTimer.Enabled)
        {
            _tickTimer.Tick += (_, _) =>
            {
                lock (Gate)
                {
                    if (!_visible)
                        return;
                    UpdateLabels();
                }
            };
            _tickTimer.Start();
        }

        _keepAliveTimer ??= new WinFormsTimer { Interval = 2000 };
        if (!_keepAliveTimer.Enabled)
        {
            _keepAliveTimer.Tick += (_, _) =>
            {
                lock (Gate)
                {
                    if (!_visible || _forms is null)
                        return;
                    foreach (var form in _forms.ToList())
                    {
                        try { form.KeepOnTop(); } catch { /* ignore */ }
                    }
                }
            };
            _keepAliveTimer.Start();
        }
    }

    private static void UpdateLabels()
    {
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Integer division truncates: 61,500 ms left gives 61 seconds and no blink, while 60,999
        // ms gives 60 and blinks. Past the deadline the value stays at 0.
        var remainingSec = (int)Math.Max(0, (_deadlineUtcMs - nowMs) / 1000);
        var blink = _critical || remainingSec <= 60;
        if (_forms is null)
            return;
        foreach (var form in _forms.ToList())
        {
            try
            {
                form.UpdateCountdown(remainingSec, blink);
            }
            catch { /* ignore */ }
        }
    }

    private static void HideInternal()
    {
        _visible = false;
        _tickTimer?.Stop();
        _tickTimer?.Dispose();
        _tickTimer = null;
        _keepAliveTimer?.Stop();
        _keepAliveTimer?.Dispose();
        _keepAliveTimer = null;
        if (_forms is null)
            return;
        foreach (var form in _forms.ToList())
        {
            try
            {
                form.Close();
                form.Dispose();
            }
            catch { /* ignore */ }
        }

        _forms.Clear();
    }
}
