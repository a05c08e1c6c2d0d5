/*
 * Puts full-screen blocking forms on every monitor and an input blocker in place while the PC is
 * locked, and removes them on unlock. Lock stores the title, body, QR hint and identity in static
 * fields. It then starts the input blocker, builds one BlockingScreenForm per screen through
 * UiSync, starts a one-second watchdog and subscribes to display changes; a second Lock while
 * blocked only redraws the existing forms. All state is static, so every instance shares one lock.
 * Unlock bumps an epoch counter, which lets queued UI work, display rebuilds and watchdog ticks
 * see a later unlock and back out instead of recreating forms.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading;
using System.Collections.Generic;

namespace PCController
{
    public class LockController
    {
        /// <summary>
        /// Holds the tracked forms, normally one per monitor. Unlock and
        /// DisposeOrphanBlockingScreens copy it and swap in a new empty list, while the display and
        /// create paths clear it in place.
        /// </summary>
        private static List<BlockingScreenForm> _blockingScreens = new List<BlockingScreenForm>();
        /// <summary>
        /// Remembered so display rebuilds and watchdog recreation can redraw the same identity
        /// without the caller passing it again; empty makes FormatIdentity fall back to the PC
        /// name.
        /// </summary>
        private static string _currentTableName = "";
        /// <summary>
        /// Null means forms show no QR code; UpdateBlockingScreens stores an empty string as null
        /// too.
        /// </summary>
        private static string _currentQrCodeBase64 = null;
        /// <summary>
        /// These three defaults hold until Lock receives non-blank values. Unlock does not reset
        /// them, so a later Lock with blank arguments reuses the last title, message and hint.
        /// </summary>
        private static string _currentLockTitle = "Time's up";
        private static string _currentLockMessage = "Extend your session at the counter";
        private static string _currentQrHint = "Scan to Start Session";
        /// <summary>When set, replaces the default lock message (e.g. server bodyOverride after pause).</summary>
        private static string _bodyOverride = null;
        /// <summary>
        /// Identity shown when no table name is given; changed only through SetPcName.
        /// </summary>
        private static string _pcName = Environment.MachineName;
        /// <summary>
        /// True from the start of Lock until Unlock. The watchdog thread and UI callbacks read it,
        /// mostly paired with the epoch through StillLocked.
        /// </summary>
        private static bool _isBlocked = false;
        /// <summary>Bumped on unlock so in-flight lock work does not recreate surfaces.</summary>
        private static int _lockEpoch = 0;
        /// <summary>
        /// Created fresh by each Lock that starts from the unlocked state, then stopped, disposed
        /// and nulled by Unlock.
        /// </summary>
        private static InputBlocker _inputBlocker;

        /// <summary>
        /// Fires on the UI thread when the agent-only admin key chord is pressed while locked (Ctrl+Shift+Alt+A).
        /// </summary>
        public event Action AdminChordRequested;
        
        /// <summary>
        /// Fires on a thread-pool thread rather than the UI thread; replaced or cleared only under
        /// _watchdogLock.
        /// </summary>
        private static System.Threading.Timer _watchdogTimer;
        private static readonly object _watchdogLock = new object();
        /// <summary>
        /// Taken only by Unlock, so the epoch bump, flag clear, watchdog stop and list swap happen
        /// as one step.
        /// </summary>
        private static readonly object _stateLock = new object();

        /// <summary>
        /// A non-blank name is trimmed and stored. A blank one keeps the current name and restores
        /// the machine name only if the stored name is itself blank. Forms already on screen are
        /// not redrawn here.
        /// </summary>
        public void SetPcName(string pcName)
        {
            if (!string.IsNullOrWhiteSpace(pcName))
            {
                _pcName = pcName.Trim();
                return;
            }

            if (string.IsNullOrWhiteSpace(_pcName))
            {
                _pcName = Environment.MachineName;
            }
        }

        /// <summary>
        /// The table name wins when present, otherwise "PC: " plus the PC name. For example, "  T4
        /// " gives "T4", and null with _pcName "BAR-01" gives "PC: BAR-01".
        /// </summary>
        private static string FormatIdentity(string tableName)
        {
            if (!string.IsNullOrWhiteSpace(tableName))
            {
                return tableName.Trim();
            }

            var pcName = string.IsNullOrWhiteSpace(_pcName) ? Environment.MachineName : _pcName;
            return $"PC: {pcName}";
        }

        /// <summary>
        /// A non-blank override from Lock replaces the standard message; a blank or null override
        /// shows _currentLockMessage.
        /// </summary>
        private static string FormatBody()
        {
            if (!string.IsNullOrWhiteSpace(_bodyOverride))
            {
                return _bodyOverride.Trim();
            }

            return _currentLockMessage;
        }
        
        // Windows API constants for SetWindowPos
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// RestoreForm and RecreateForms combine these flags so SetWindowPos only moves the window
        /// to the topmost z-order and shows it, keeping its position and size and not activating
        /// it.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_NOACTIVATE = 0x0010;
        
        // Windows API functions for monitoring window state (with explicit namespace)
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        
        /// <summary>
        /// The watchdog uses this and IsWindowVisible to check the native window directly, since
        /// the managed form object can outlive or disagree with it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);
        
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// True only if no Unlock has run since the epoch was captured. Example: Lock captures 3
        /// and Unlock bumps the epoch to 4, so queued work holding 3 sees false even if a newer
        /// Lock has set _isBlocked again.
        /// </summary>
        private static bool StillLocked(int epoch) => _isBlocked && Volatile.Read(ref _lockEpoch) == epoch;

        /// <summary>
        /// Pausing the hooks and suppressing topmost enforcement also makes the watchdog skip its
        /// checks, so each pause must be matched by ResumeInputHooks, which undoes the two steps in
        /// reverse order.
        /// </summary>
        public void PauseInputHooks()
        {
            _inputBlocker?.PauseHooks();
            BlockingScreenForm.SuppressTopMostEnforcement = true;
        }

        public void ResumeInputHooks()
        {
            BlockingScreenForm.SuppressTopMostEnforcement = false;
            _inputBlocker?.ResumeHooks();
        }

        // Display change handler - recreate blocking screens when monitors are added/removed
        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            // Does nothing unless locked. Otherwise it captures the epoch before handing the
            // rebuild to UiSync.BeginOnUi, so an Unlock between the event and the rebuild is
            // detected.
            if (!_isBlocked)
            {
                return;
            }

            var epochAtEvent = Volatile.Read(ref _lockEpoch);
            UiSync.BeginOnUi(() =>
            {
                try
                {
                    if (!StillLocked(epochAtEvent))
                    {
                        Logger.LogInfo("LockController", "Skip display recreate — unlocked after event");
                        return;
                    }

                    // Each form gets AllowClosing before Close and Dispose. Errors on one form are
                    // swallowed so the rest are still torn down.
                    foreach (var screen in (_blockingScreens ?? new List<BlockingScreenForm>()).ToList())
                    {
                        try
                        {
                            screen.AllowClosing();
                            screen.Close();
                            screen.Dispose();
                        }
                        catch
                        {
                        }
                    }

                    _blockingScreens?.Clear();

                    // Checked again after teardown: if Unlock ran meanwhile, the screens stay
                    // removed instead of being rebuilt.
                    if (!StillLocked(epochAtEvent))
                    {
                        Logger.LogInfo("LockController", "Skip display recreate — unlocked during teardown");
                        return;
                    }

                    // Screen.AllScreens is read now and the remembered table name and QR are
                    // reused, so added or removed monitors get matching forms.
                    CreateBlockingScreens(Screen.AllScreens, _currentTableName, _currentQrCodeBase64, epochAtEvent);
                }
                catch (Exception ex)
                {
                    Logger.LogError("LockController", "DisplaySettingsChanged recreate failed", ex);
                }
            });
        }

        /// <summary>
        /// Returns false only when an exception reaches the outer catch. Failures to start input
        /// blocking or to subscribe to display changes are logged or swallowed, and the call still
        /// returns true. Title, body and hint arguments take effect even when already locked.
        /// </summary>
        public bool Lock(string tableName = null, string qrCodeBase64 = null, string lockTitle = null, string lockMessage = null, string qrHint = null, string bodyOverride = null)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(lockTitle))
                {
                    _currentLockTitle = lockTitle.Trim();
                }

                // A non-null bodyOverride sets the override, or clears it if blank, and leaves the
                // stored message untouched. A null one clears the override and takes lockMessage
                // if non-blank. For example, bodyOverride "Paused" shows "Paused", and a later
                // Lock without an override shows the previous standard message again.
                if (bodyOverride != null)
                {
                    _bodyOverride = string.IsNullOrWhiteSpace(bodyOverride) ? null : bodyOverride.Trim();
                }
                else
                {
                    _bodyOverride = null;
                    if (!string.IsNullOrWhiteSpace(lockMessage))
                    {
                        _currentLockMessage = lockMessage.Trim();
                    }
                }

                if (!string.IsNullOrWhiteSpace(qrHint))
                {
                    _currentQrHint = qrHint.Trim();
                }

                // If already blocked, just update the message
                if (_isBlocked)
                {
                    // Already locked: only the existing forms are redrawn, and the input blocker,
                    // watchdog and epoch stay as they are. A null qrCodeBase64 here removes any QR
                    // code shown.
                    UpdateBlockingScreens(tableName, qrCodeBase64);
                    return true;
                }

                _currentTableName = tableName ?? "";
                _currentQrCodeBase64 = qrCodeBase64;
                // Set before any UI work so StillLocked holds when the forms are built and the
                // watchdog starts.
                _isBlocked = true;
                // Read, not incremented: only Unlock bumps the epoch, so this lock's queued work
                // stays valid until the next Unlock.
                var epochAtLock = Volatile.Read(ref _lockEpoch);

                try
                {
                    _inputBlocker = new InputBlocker();
                    // The chord callback is passed through UiSync.BeginOnUi before
                    // AdminChordRequested is raised.
                    _inputBlocker.AdminChordPressed += () => UiSync.BeginOnUi(() =>
                    {
                        AdminChordRequested?.Invoke();
                    });
                    _inputBlocker.StartBlocking();
                }
                catch (Exception ex)
                {
                    Logger.LogError("LockController", "Failed to start input blocking", ex);
                }

                // The epoch check inside skips form creation if Unlock ran before this UI callback
                // executes.
                UiSync.OnUi(() =>
                {
                    if (!StillLocked(epochAtLock))
                    {
                        Logger.LogInfo("LockController", "Skip CreateBlockingScreens — unlocked before UI create");
                        return;
                    }

                    CreateBlockingScreens(Screen.AllScreens, tableName, qrCodeBase64, epochAtLock);
                });
                // The first watchdog tick comes one second later, after the forms have had a
                // chance to be created.
                StartWatchdogTimer();
                
                // Enable display change monitoring
                try
                {
                    // Removing before adding keeps exactly one handler attached across repeated
                    // Lock and Unlock cycles.
                    SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
                    SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
                }
                catch { }
                
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("LockController", "Exception during block operation", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds and shows one form per given screen. The epoch is checked before the loop, before
        /// each screen and again after DoEvents, since DoEvents runs queued messages that may
        /// include an Unlock. On abort, all forms tracked so far are disposed. A failure on one
        /// screen is logged, and the remaining screens still get forms.
        /// </summary>
        private void CreateBlockingScreens(Screen[] screens, string tableName, string qrCodeBase64, int epoch)
        {
            if (!StillLocked(epoch))
            {
                Logger.LogInfo("LockController", "Skip CreateBlockingScreens — unlocked");
                return;
            }

            if (_blockingScreens == null)
            {
                _blockingScreens = new List<BlockingScreenForm>();
            }
            _blockingScreens.Clear();
            
            foreach (var screen in screens)
            {
                try
                {
                    if (!StillLocked(epoch))
                    {
                        Logger.LogInfo("LockController", "Abort CreateBlockingScreens mid-loop — unlocked");
                        DisposeOrphanBlockingScreens();
                        break;
                    }

                    var blockingForm = new BlockingScreenForm(screen);
                    // Text comes from the current static fields; the identity uses the tableName
                    // argument rather than _currentTableName.
                    blockingForm.UpdateMessage(_currentLockTitle, FormatIdentity(tableName), FormatBody(), _currentQrHint);
                    
                    // Update QR code if provided
                    if (!string.IsNullOrEmpty(qrCodeBase64))
                    {
                        blockingForm.UpdateQrCode(qrCodeBase64);
                    }

                    // The form is shown, repainted and given a DoEvents pass before it is tracked,
                    // so it is drawn at once instead of on a later message-loop turn.
                    blockingForm.Show();
                    blockingForm.BringToFront();
                    blockingForm.Invalidate(true);
                    blockingForm.Update();
                    blockingForm.Refresh();
                    System.Windows.Forms.Application.DoEvents();

                    // If Unlock ran during DoEvents, this form is not yet in the list, so it is
                    // closed here before the tracked ones are disposed.
                    if (!StillLocked(epoch))
                    {
                        Logger.LogInfo("LockController", "Abort CreateBlockingScreens after DoEvents — unlocked");
                        try
                        {
                            blockingForm.AllowClosing();
                            blockingForm.Close();
                            blockingForm.Dispose();
                        }
                        catch
                        {
                        }

                        DisposeOrphanBlockingScreens();
                        break;
                    }

                    blockingForm.Refresh();
                    // Added only after passing the post-DoEvents check.
                    _blockingScreens?.Add(blockingForm);
                }
                catch (Exception ex)
                {
                    Logger.LogError("LockController", $"Error creating blocking screen for {screen.DeviceName}", ex);
                }
            }
        }

        /// <summary>
        /// Swaps in an empty list before closing the old forms, so code reading _blockingScreens
        /// during the loop sees none. Each form is hidden before Close, and per-form errors are
        /// swallowed.
        /// </summary>
        private static void DisposeOrphanBlockingScreens()
        {
            var orphans = (_blockingScreens ?? new List<BlockingScreenForm>()).ToList();
            _blockingScreens = new List<BlockingScreenForm>();
            foreach (var screen in orphans)
            {
                try
                {
                    screen.AllowClosing();
                    screen.Visible = false;
                    screen.Close();
                    screen.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>Reload background image + logo from disk on the UI thread (lock already active).</summary>
        public void RefreshBrandingAssets()
        {
            // Does nothing when not locked. Otherwise each tracked form reloads its branding on
            // the UI thread, and a form that throws is skipped without logging.
            if (!_isBlocked)
            {
                return;
            }

            UiSync.BeginOnUi(() =>
            {
                try
                {
                    foreach (var screen in (_blockingScreens ?? new List<BlockingScreenForm>()).ToList())
                    {
                        try
                        {
                            screen.ReloadBranding();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("LockController", "RefreshBrandingAssets failed", ex.Message);
                }
            });
        }

        /// <summary>
        /// Bumps the epoch and clears the flag under _stateLock, so every step that captured the
        /// old epoch aborts. It takes the forms out of the list in the same step, then unsubscribes
        /// display changes, stops input blocking and closes the taken forms. Called while already
        /// unlocked, it just bumps the epoch and returns true.
        /// </summary>
        public bool Unlock()
        {
            try
            {
                List<BlockingScreenForm> screensToClose;
                lock (_stateLock)
                {
                    Interlocked.Increment(ref _lockEpoch);
                    _isBlocked = false;
                    // StopWatchdogTimer takes _watchdogLock inside _stateLock. Disposing a
                    // System.Threading.Timer does not wait for a tick already running, which is
                    // why WatchdogCallback rechecks the epoch.
                    StopWatchdogTimer();
                    screensToClose = (_blockingScreens ?? new List<BlockingScreenForm>()).ToList();
                    _blockingScreens = new List<BlockingScreenForm>();
                }

                try
                {
                    SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
                }
                catch { }

                try
                {
                    if (_inputBlocker != null)
                    {
                        _inputBlocker.StopBlocking();
                        _inputBlocker.Dispose();
                        _inputBlocker = null;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("LockController", "Error stopping input blocking", ex);
                }

                foreach (var screen in screensToClose)
                {
                    try
                    {
                        // Forms owned by another thread are closed through Invoke, which waits for
                        // that thread. Same-thread and already disposed forms take the direct
                        // path, where any exception is logged.
                        if (!screen.IsDisposed && screen.InvokeRequired)
                        {
                            screen.Invoke(new Action(() =>
                            {
                                try
                                {
                                    screen.AllowClosing();
                                    screen.Visible = false;
                                    screen.Close();
                                    screen.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogError("LockController", "Error closing blocking screen", ex);
                                    // If closing throws, Dispose is still attempted so the window
                                    // does not stay alive.
                                    try { screen.Dispose(); } catch { }
                                }
                            }));
                        }
                        else
                        {
                            try
                            {
                                screen.AllowClosing();
                                screen.Visible = false;
                                screen.Close();
                                screen.Dispose();
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError("LockController", "Error closing blocking screen", ex);
                                try { screen.Dispose(); } catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("LockController", "Error disposing blocking screen", ex);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("LockController", "Exception during unblock operation", ex);
                return false;
            }
        }

        /// <summary>
        /// Table name and QR are replaced unconditionally: null falls back to the PC identity, and
        /// a null or empty QR is cleared from every form. Disposed forms are skipped here and left
        /// for the watchdog to recreate.
        /// </summary>
        private void UpdateBlockingScreens(string tableName, string qrCodeBase64 = null)
        {
            if (_blockingScreens == null) return;

            _currentTableName = tableName ?? "";
            
            // Update QR code if provided
            if (!string.IsNullOrEmpty(qrCodeBase64))
            {
                _currentQrCodeBase64 = qrCodeBase64;
            }
            else
            {
                _currentQrCodeBase64 = null;
            }

            foreach (var screen in _blockingScreens)
            {
                if (!screen.IsDisposed)
                {
                    screen.UpdateMessage(_currentLockTitle, FormatIdentity(tableName), FormatBody(), _currentQrHint);
                    if (!string.IsNullOrEmpty(_currentQrCodeBase64))
                    {
                        screen.UpdateQrCode(_currentQrCodeBase64);
                    }
                    else
                    {
                        screen.ClearQrCode();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the shared static flag, so every instance reports the same state.
        /// </summary>
        public bool IsBlocked => _isBlocked;
        
        /// <summary>
        /// Start watchdog timer to monitor blocking screens and recreate destroyed forms
        /// </summary>
        private void StartWatchdogTimer()
        {
            // Replaces any running timer so repeated locks leave a single one ticking, first after
            // one second and then every second. The nested lock in StopWatchdogTimer is allowed
            // because Monitor is reentrant on the same thread.
            lock (_watchdogLock)
            {
                StopWatchdogTimer();
                _watchdogTimer = new System.Threading.Timer(WatchdogCallback, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
        }
        
        /// <summary>
        /// Stop watchdog timer
        /// </summary>
        private void StopWatchdogTimer()
        {
            lock (_watchdogLock)
            {
                if (_watchdogTimer != null)
                {
                    _watchdogTimer.Dispose();
                    _watchdogTimer = null;
                }
            }
        }
        
        /// <summary>
        /// Watchdog callback - monitors all blocking screens and restores/recreates destroyed forms
        /// </summary>
        private void WatchdogCallback(object state)
        {
            // Classifies every tracked form on a thread-pool thread. A disposed form or a dead
            // native window means recreate, while a live form that is hidden or not topmost means
            // restore. Restores run through Invoke at once, and recreations go to the UI thread.
            // The epoch read here is rechecked after classification, so a tick overlapping Unlock
            // does nothing.
            var epochAtTick = Volatile.Read(ref _lockEpoch);
            if (!_isBlocked || _blockingScreens == null || _blockingScreens.Count == 0)
            {
                return;
            }

            // Skip heavy watchdog work while Windows key / input blocker hooks are paused
            if (BlockingScreenForm.SuppressTopMostEnforcement
                || (_inputBlocker?.HooksPaused ?? false))
            {
                return;
            }
            
            try
            {
                var formsToRestore = new List<BlockingScreenForm>();
                var formsToRecreate = new List<(System.Windows.Forms.Screen screen, BlockingScreenForm oldForm)>();
                
                // Iterates a copy because the UI thread can change the list during the tick.
                foreach (var form in _blockingScreens.ToList())
                {
                    try
                    {
                        bool needsRestore = false;
                        bool needsRecreate = false;
                        
                        // Check if form is disposed or invalid
                        if (form.IsDisposed)
                        {
                            needsRecreate = true;
                        }
                        else
                        {
                            // Check if window handle is valid
                            IntPtr handle = IntPtr.Zero;
                            try
                            {
                                handle = form.Handle;
                            }
                            catch (ObjectDisposedException)
                            {
                                needsRecreate = true;
                            }
                            
                            // A zero handle, or one IsWindow rejects, means the native window is
                            // gone even though the managed form still exists.
                            if (!needsRecreate && (handle == IntPtr.Zero || !IsWindow(handle)))
                            {
                                needsRecreate = true;
                            }
                            
                            // Check if form is visible and TopMost (only if we have a valid handle)
                            if (!needsRecreate)
                            {
                                bool isVisible = false;
                                bool isTopMost = false;
                                
                                try
                                {
                                    // Use Invoke if needed for thread-safe access
                                    if (form.InvokeRequired)
                                    {
                                        form.Invoke(new Action(() =>
                                        {
                                            if (form.IsDisposed) return;
                                            isVisible = form.Visible;
                                            isTopMost = form.TopMost;
                                        }));
                                    }
                                    else
                                    {
                                        isVisible = form.Visible;
                                        isTopMost = form.TopMost;
                                    }
                                    
                                    // Any one failing check triggers a restore: managed Visible,
                                    // managed TopMost, or the native visible state.
                                    if (!isVisible || !isTopMost || !IsWindowVisible(handle))
                                    {
                                        needsRestore = true;
                                    }
                                }
                                catch (ObjectDisposedException)
                                {
                                    needsRecreate = true;
                                }
                            }
                        }
                        
                        // Categorize forms
                        if (needsRecreate)
                        {
                            // Finds the monitor the dead form covered by exact bounds, then by the
                            // screen holding its top-left corner, then the primary screen.
                            var screen = Screen.AllScreens.FirstOrDefault(s => s.Bounds == form.Bounds);
                            if (screen == null)
                            {
                                screen = Screen.FromPoint(form.Bounds.Location) ?? Screen.PrimaryScreen;
                            }
                            if (screen != null)
                            {
                                formsToRecreate.Add((screen, form));
                            }
                        }
                        else if (needsRestore)
                        {
                            formsToRestore.Add(form);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("LockController", "Error checking form in watchdog", ex);
                    }
                }
                
                // Unlock may have run while forms were being inspected; the stale results are
                // discarded.
                if (!_isBlocked || Volatile.Read(ref _lockEpoch) != epochAtTick)
                {
                    return;
                }

                // Restore forms that need it
                if (formsToRestore.Count > 0)
                {
                    // Runs from the timer thread; RestoreForms marshals each form through Invoke
                    // where needed.
                    RestoreForms(formsToRestore);
                }
                
                // Recreate forms that were destroyed
                if (formsToRecreate.Count > 0)
                {
                    // Checked once more right before the work is handed to the UI thread.
                    if (!_isBlocked || Volatile.Read(ref _lockEpoch) != epochAtTick)
                    {
                        return;
                    }

                    Logger.LogWarning("LockController", $"Watchdog: Recreating {formsToRecreate.Count} form(s)");
                    // Forms are made on the UI thread, whose message loop runs them.
                    UiSync.OnUi(() => RecreateForms(formsToRecreate));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("LockController", "Error in watchdog callback", ex);
            }
        }
        
        /// <summary>
        /// Restore visibility and TopMost of forms that are still valid but not visible
        /// </summary>
        private void RestoreForms(List<BlockingScreenForm> forms)
        {
            // Each form is restored through Invoke when it belongs to another thread, and one
            // failure does not stop the rest.
            foreach (var form in forms)
            {
                try
                {
                    // Use Invoke to ensure thread-safe access
                    if (form.InvokeRequired)
                    {
                        form.Invoke(new Action(() =>
                        {
                            RestoreForm(form);
                        }));
                    }
                    else
                    {
                        RestoreForm(form);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("LockController", "Error restoring form", ex);
                }
            }
        }
        
        /// <summary>
        /// Restore a single form's visibility and TopMost.
        /// Only called when a form lost its state — NOT used to enforce TopMost constantly.
        /// </summary>
        private void RestoreForm(BlockingScreenForm form)
        {
            // Managed Visible and TopMost are set first, then SetWindowPos puts the native window
            // at the top of the z-order without moving, resizing or activating it, and the form is
            // repainted.
            try
            {
                form.Visible = true;
                form.TopMost = true;
                form.BringToFront();
                form.Show();
                SetWindowPos(form.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW | SWP_NOACTIVATE);
                form.Invalidate(true);
                form.Update();
                form.Refresh();
            }
            catch (Exception ex)
            {
                Logger.LogError("LockController", "Error in RestoreForm", ex);
            }
        }
        
        /// <summary>
        /// Recreate forms that were destroyed
        /// </summary>
        private void RecreateForms(List<(Screen screen, BlockingScreenForm oldForm)> formsToRecreate)
        {
            // Runs on the UI thread. Every dead form is first removed from the list and disposed.
            // New forms are built only when Application.MessageLoop is true, one per recorded
            // screen, using the remembered text, table name and QR.
            var epochAtRecreate = Volatile.Read(ref _lockEpoch);
            if (!StillLocked(epochAtRecreate))
            {
                return;
            }

            // Close old forms first
            foreach (var (screen, oldForm) in formsToRecreate)
            {
                if (oldForm != null)
                {
                    try
                    {
                        // This runs on the UI thread, where the other code that changes
                        // _blockingScreens runs too.
                        _blockingScreens?.Remove(oldForm);
                        if (oldForm.InvokeRequired)
                        {
                            oldForm.Invoke(new Action(() =>
                            {
                                try { oldForm.Dispose(); } catch { }
                            }));
                        }
                        else
                        {
                            try { oldForm.Dispose(); } catch { }
                        }
                    }
                    catch { }
                }
            }
            
            // Check if message loop is running (required for creating forms)
            if (!Application.MessageLoop)
            {
                return;
            }
            
            // Create new forms
            foreach (var (screen, _) in formsToRecreate)
            {
                try
                {
                    // Rechecked before each new form so an Unlock between forms stops creation and
                    // disposes those already tracked.
                    if (!StillLocked(epochAtRecreate))
                    {
                        Logger.LogInfo("LockController", "Abort watchdog recreate — unlocked");
                        DisposeOrphanBlockingScreens();
                        break;
                    }

                    var blockingForm = new BlockingScreenForm(screen);
                    blockingForm.UpdateMessage(_currentLockTitle, FormatIdentity(_currentTableName), FormatBody(), _currentQrHint);
                    if (!string.IsNullOrEmpty(_currentQrCodeBase64))
                    {
                        blockingForm.UpdateQrCode(_currentQrCodeBase64);
                    }
                    blockingForm.Show();
                    blockingForm.BringToFront();
                    // Forces the new window topmost straight away instead of waiting for a later
                    // watchdog tick.
                    SetWindowPos(blockingForm.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW | SWP_NOACTIVATE);
                    blockingForm.Invalidate(true);
                    blockingForm.Update();
                    blockingForm.Refresh();
                    _blockingScreens?.Add(blockingForm);
                    Logger.LogInfo("LockController", $"Form recreated for monitor: {screen.DeviceName}");
                }
                catch (Exception ex)
                {
                    Logger.LogError("LockController", $"Error recreating form for {screen.DeviceName}", ex);
                }
            }
        }
    }
}
