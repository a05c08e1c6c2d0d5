/*
 * Runs a Windows tray agent that locks or unlocks this PC's screen on server commands and can
 * relay wake-on-LAN, reboot, shut down or hibernate. Main allows only one instance through a named
 * mutex, creates a hidden form that UiSync uses to reach the UI thread, loads the API URL from the
 * environment or the config file, and then either shows registration or applies a fail-closed lock
 * before connecting. Commands arrive over a WebSocket, with a polling loop and a 10-second
 * reconnect timer as fallbacks, plus a heartbeat every 20 seconds. Every path feeds
 * ProcessCommand, which drops stale commands and queues the rest to the UI thread. Static fields
 * such as _baseUrl, _apiClient, _webSocketClient, _isPollingActive and _currentRegistration are
 * shared by the UI thread, timer callbacks and pool tasks. On a registered device, exit,
 * re-registration, autostart and branding changes need a passcode, checked online first and then
 * against a local cache.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PCController.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PCController
{
    static class Program
    {
        /// <summary>
        /// Name of the single-instance mutex. It is tried first, and the Local name is used only
        /// when creating this one throws.
        /// </summary>
        private const string MutexGlobalName = "Global\\SyteRa_SingleInstance";
        private const string MutexLocalName = "Local\\SyteRa_SingleInstance";
        /// <summary>
        /// Owned from startup until the message loop ends. ReleaseSingleInstanceMutex then releases
        /// it on the same thread that created it. It stays null when no mutex was taken.
        /// </summary>
        private static System.Threading.Mutex? _singleInstanceMutex;
        /// <summary>
        /// Set when either mutex name already existed. Only the check after the Global attempt
        /// reads it, and it then refuses start instead of falling back to the Local name.
        /// </summary>
        private static bool _singleInstanceHeldElsewhere;
        /// <summary>
        /// Default base URL. PC_CONTROLLER_API_URL, the config ApiUrl or ApplyServerConfig replace
        /// it, each with trailing slashes trimmed so paths can be appended.
        /// </summary>
        private static string _baseUrl = "http://localhost:3000";
        private static NotifyIcon? _notifyIcon;
        private static DeviceManager? _deviceManager;
        private static ApiClient? _apiClient;
        private static LockController? _lockController;
        /// <summary>
        /// Token source of the running polling loop. StopPolling and StopConnections cancel and
        /// null it. The loop compares its own token with this field to tell whether a newer loop
        /// has started.
        /// </summary>
        private static CancellationTokenSource? _cancellationTokenSource;
        private static WebSocketClient? _webSocketClient;
        /// <summary>
        /// Stops StartPolling from starting a second loop. It is read and written from pool tasks,
        /// timer callbacks and the UI thread.
        /// </summary>
        private static bool _isPollingActive = false;
        /// <summary>
        /// Text shown on the Connection line of the Status dialog. It holds Offline, Polling,
        /// Connected (WebSocket) or a raw status string from the WebSocket client.
        /// </summary>
        private static string _connectionStatus = "Offline";
        /// <summary>
        /// Registration used by the reconnect timer, resume handling and fallback polling.
        /// StartWebSocketConnection sets it, and StopConnections leaves it in place.
        /// </summary>
        private static DeviceRegistration? _currentRegistration;
        /// <summary>
        /// Reconnect timer. Its first tick comes after firstDelaySeconds and later ticks every 10
        /// seconds, until a connection succeeds or no registration is left.
        /// </summary>
        private static System.Threading.Timer? _reconnectTimer;
        private static Form? _uiHost;
        /// <summary>
        /// Heartbeat timer. It is replaced each time a connection is started for a registration.
        /// </summary>
        private static System.Threading.Timer? _heartbeatTimer;
        /// <summary>
        /// Last error message from the WebSocket client or a failed command. It appears in the
        /// Status dialog and is never cleared.
        /// </summary>
        private static string? _lastError;
        /// <summary>
        /// API key from PC_CONTROLLER_API_KEY or ApplyServerConfig. ReloadApiClientFromConfig never
        /// reads a key from the config file.
        /// </summary>
        private static string? _apiKey;
        /// <summary>Set at start when PC_CONTROLLER_API_URL gave the URL; config reloads then keep it.</summary>
        private static bool _apiUrlFromEnvironment;
        /// <summary>
        /// Incremented once per lock or unlock command on the thread that receives it. The UI
        /// handler skips any command whose number is no longer the latest, so when a burst is
        /// queued only the newest takes effect.
        /// </summary>
        private static int _lockCommandSeq;
        /// <summary>Unlock or resume — reject hibernate commands created before this time.</summary>
        private static long _ignoreStalePowerCmdsBeforeUtcTicks;
        /// <summary>
        /// Ensures the power-event handler is subscribed only once.
        /// </summary>
        private static bool _powerEventsHooked;
        /// <summary>True until power-resume waits for LAN — blocks reconnect/poll storms.</summary>
        private static volatile bool _resumeAwaitingLan;
        /// <summary>
        /// UTC tick deadline two minutes after the last resume. Until then polling retries after
        /// 1.5 or 2 seconds instead of 5. Zero means no resume has happened yet.
        /// </summary>
        private static long _resumeFastRetryUntilUtcTicks;

        /// <summary>
        /// WinForms, the tray icon and modal dialogs need a single-threaded apartment on the main
        /// thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Elevated helper mode. When relaunched with one of these switches, the process only
            // changes autostart, sets the exit code and returns before taking the mutex or
            // creating any UI. A null args array is treated as empty.
            foreach (var arg in args ?? Array.Empty<string>())
            {
                if (arg.Equals("--elevated-autostart=1", StringComparison.OrdinalIgnoreCase))
                {
                    Environment.ExitCode = AutostartHelper.RunElevatedAutostartSwitch(true);
                    return;
                }

                if (arg.Equals("--elevated-autostart=0", StringComparison.OrdinalIgnoreCase))
                {
                    Environment.ExitCode = AutostartHelper.RunElevatedAutostartSwitch(false);
                    return;
                }
            }

            // A second copy records why it exits and returns without any UI. Failures while
            // logging are swallowed, so the refusal still happens.
            if (!TryAcquireSingleInstanceMutex())
            {
                try
                {
                    Logger.LogWarning("Application", "Another ObneNia PC Agent is already running — exiting");
                    AgentLifecycle.SetExitReason(AgentLifecycle.ReasonSingleInstance);
                    AgentLifecycle.RecordExit(AgentLifecycle.ReasonSingleInstance, null);
                }
                catch { }
                return;
            }

            Logger.LogInfo("Application", "ObneNia PC Agent starting", $"Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
            Logger.LogInfo("Application", "Log file location", Logger.GetLogFilePath());
            AgentLifecycle.LogPreviousExitIfAny();

            // Visual-style settings must be applied before any form is created. CatchException
            // sends UI-thread exceptions to OnUiThreadException, so the agent keeps running
            // instead of ending.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += OnUiThreadException;

            AgentLifecycle.InstallHooks();

            // Minimal hidden WinForms host so UiSync can marshal to a stable UI thread.
            _uiHost = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                Opacity = 0,
                Size = new System.Drawing.Size(1, 1),
                StartPosition = FormStartPosition.Manual,
                Location = new System.Drawing.Point(-32000, -32000)
            };
            // Show creates the window handle on the main thread before UiSync.Initialize receives
            // the form. The zero opacity and off-screen location keep the form out of sight.
            _uiHost.Show();
            UiSync.Initialize(_uiHost);
            // Hooked after UiSync is initialised, because the resume handler queues work through
            // UiSync.BeginOnUi.
            HookPowerEvents();

            Logger.LogInfo("Application", "Initializing components", null);
            CredentialVault.MigrateFromPlaintextIfNeeded();
            
            // Initialize managers
            _deviceManager = new DeviceManager();
            _lockController = new LockController();
            _lockController.SetPcName(Environment.MachineName);
            // The handler is queued on the UI thread because HandleAdminChord shows modal dialogs.
            _lockController.AdminChordRequested += () => UiSync.BeginOnUi(HandleAdminChord);
            WatchdogIpc.ClearSuppress();
            RuntimePolicyGuard.Apply();
            
            // Load API config
            var envApiUrl = Environment.GetEnvironmentVariable("PC_CONTROLLER_API_URL");
            // Remembered so the reloads in ConfirmPasscodeAsync and ShowStatus keep the
            // environment URL. Reloads done for registration pass false and let the config file
            // win.
            _apiUrlFromEnvironment = !string.IsNullOrEmpty(envApiUrl);
            _apiKey = Environment.GetEnvironmentVariable("PC_CONTROLLER_API_KEY");
            if (!string.IsNullOrEmpty(envApiUrl))
            {
                _baseUrl = envApiUrl.TrimEnd('/');
                Logger.LogInfo("Application", "Using API URL from environment", _baseUrl);
            }
            // With an environment URL, a config ApiUrl cannot overwrite _baseUrl here. The client
            // is still rebuilt from _baseUrl and _apiKey.
            ReloadApiClientFromConfig(preferEnvOverConfig: !string.IsNullOrEmpty(envApiUrl));
            Logger.LogInfo("Application", "API Base URL", _baseUrl);
            Logger.LogInfo("Application", "API Key", _apiKey != null ? "Configured" : "Not configured");
            
            // The reload returns without creating a client when the config file deserializes to
            // null, so a client is created here in that case.
            if (_apiClient == null)
            {
                _apiClient = new ApiClient(_baseUrl, _apiKey);
            }
            
            // Setup system tray icon
            SetupNotifyIcon();
            AutostartHelper.MigrateAwayFromCurrentUserRunIfMachineEnabled();
            
            // Check if device is registered
            var registration = _deviceManager.GetDeviceRegistration();
            // Without a registration, no lock is applied and nothing connects yet. The modal
            // dialog runs before the message loop starts, and a successful registration inside it
            // starts the WebSocket and the heartbeat itself.
            if (registration == null)
            {
            Logger.LogInfo("Application", "No device registration found", "Unlocked setup — showing registration dialog");
            ShowRegistrationDialog();
            }
            else
            {
                _lockController.SetPcName(registration.DeviceName);
                // A TableId marks a device tied to a table. Without one, the device acts only as a
                // wake relay and is left unlocked.
                bool linked = !string.IsNullOrWhiteSpace(registration.TableId);
                AgentRuntimeConfig.TableLinked = linked;
                if (linked)
                {
                    try
                    {
                        // Fail-closed: the screen is locked before any contact with the server, so
                        // a restart while offline cannot leave it open. The remembered payload
                        // lets the verify timer lock again with the same texts if the lock is
                        // lost.
                        _lockController.Lock(null, null, "Time's up", null, "Scan to Start Session", "Waiting for server…");
                        LockStateStore.MarkLocked("boot");
                        LockVerifyHelper.RememberLockPayload(null, null, "Time's up", "Extend your session at the counter", "Scan to Start Session");
                        LockVerifyHelper.ScheduleVerify(
                            () => _lockController?.IsBlocked == true,
                            ReapplyLockFromVerify);
                        Logger.LogInfo("Application", "Fail-closed lock applied on startup (registered device)", null);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Application", "Fail-closed lock failed", ex);
                    }
                }
                else
                {
                    Logger.LogInfo("Application", "Skip fail-closed lock — unlinked device (wake relay)", null);
                    LockStateStore.MarkUnlocked("boot-relay");
                }

                Logger.LogInfo("Application", "Device registration found", $"Device: {registration.DeviceName}, Code: {registration.DeviceCode}");
                
                // Start WebSocket connection (primary method)
                try
                {
                    // StartWebSocketConnection connects on a pool task and falls back to polling
                    // on its own. This catch only covers exceptions thrown while setting up, and
                    // it starts polling instead.
                    StartWebSocketConnection(registration);
                    StartHeartbeat(registration);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Application", "Failed to start WebSocket connection", ex);
                    // Fallback to polling if WebSocket fails
                    Logger.LogWarning("Application", "Falling back to polling");
                    StartPolling(registration);
                    StartHeartbeat(registration);
                }
            }

            // Run message loop
            Application.AddMessageFilter(new TerminationMessageFilter());
            // Run without a form keeps the loop going until Application.Exit. Closing the hidden
            // host form does not end it.
            Application.Run();

            // This runs only after the message loop ends, meaning after Application.Exit.
            // The tray icon is removed with the process; left to the finalizer it can hold the exit.
            _notifyIcon?.Dispose();
            ProcessProtection.DisableProtection();
            // Released last. Only the creating thread, which is this one, can release an owned
            // mutex.
            ReleaseSingleInstanceMutex();
        }

        private static bool TryAcquireSingleInstanceMutex()
        {
            // The Global name is tried first and the Local name second. Creating the Global mutex
            // can throw, for example without the needed rights; only then is the Local name tried.
            // A Global mutex that another agent holds refuses this start.
            if (TryCreateMutex(MutexGlobalName))
                return true;
            // The Global mutex already exists, so another agent holds it. Start is refused without
            // trying the Local name.
            if (_singleInstanceHeldElsewhere)
                return false;
            if (TryCreateMutex(MutexLocalName))
                return true;
            return false;
        }

        private static bool TryCreateMutex(string name)
        {
            try
            {
                // Requests initial ownership. When createdNew is false, another process created
                // the mutex first, this handle does not own it, and it is disposed.
                var mutex = new System.Threading.Mutex(true, name, out var createdNew);
                if (!createdNew)
                {
                    _singleInstanceHeldElsewhere = true;
                    try { mutex.Dispose(); } catch { }
                    return false;
                }
                _singleInstanceMutex = mutex;
                return true;
            }
            catch
            {
                // A creation failure, for example missing rights on the Global name, returns false
                // without setting _singleInstanceHeldElsewhere. That lets the caller try the Local
                // name.
                return false;
            }
        }

        private static void ReleaseSingleInstanceMutex()
        {
            // Each step swallows its own exception. ReleaseMutex throws when the calling thread
            // does not own the mutex, and Dispose must still run after that.
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            try { _singleInstanceMutex?.Dispose(); } catch { }
            _singleInstanceMutex = null;
        }

        private static void OnUiThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Reached only for exceptions raised on the UI thread through
            // Application.ThreadException. The agent logs and keeps running, and the message box
            // is best effort.
            Logger.LogError("Application", "UI thread exception — agent will keep running", e.Exception);
            try
            {
                MessageBox.Show(
                    "Something went wrong. ObneNia PC Agent will keep running.\n\n" + e.Exception.Message,
                    "ObneNia PC Agent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch { }
        }

        /// <summary>
        /// async void because it runs as a queued UI action. Input hooks are paused while the
        /// passcode prompt is open, and afterwards are resumed only if the screen is still blocked,
        /// whether the exit was confirmed, cancelled or failed.
        /// </summary>
        private static async void HandleAdminChord()
        {
            Logger.LogInfo("Application", "Admin chord pressed (Ctrl+Shift+Alt+A)");
            try
            {
                _lockController?.PauseInputHooks();
                await HandleExitAsync();
            }
            finally
            {
                if (_lockController?.IsBlocked == true)
                    _lockController.ResumeInputHooks();
            }
        }

        /// <summary>
        /// Returns true only for an accepted passcode. Cancel or an empty entry returns false at
        /// once. The server is asked next, and the local cache is consulted only when the server
        /// call throws or its error looks like a network failure. Any other server rejection shows
        /// an error and returns false without checking locally.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> ConfirmPasscodeAsync(string message, string title)
        {
            string enteredPasscode;
            using (var passcodeForm = new ExitPasscodeForm("", title, message))
            {
                if (passcodeForm.ShowDialog() != DialogResult.OK)
                    return false;

                enteredPasscode = passcodeForm.GetEnteredPasscode();
                if (string.IsNullOrEmpty(enteredPasscode))
                    return false;
            }

            // If there is no registration or no client, the online check is skipped and only the
            // local cache decides.
            var registration = _deviceManager?.GetDeviceRegistration();
            // The config is reloaded so the check uses the current URL from the config file,
            // unless one from the environment wins, as at start.
            ReloadApiClientFromConfig(preferEnvOverConfig: _apiUrlFromEnvironment);
            if (_apiClient != null && registration != null)
            {
                try
                {
                    var result = await _apiClient.ValidateExitPasscodeAsync(registration.DeviceCode, registration.DeviceIdentity, enteredPasscode);
                    if (result.Success)
                        return true;

                    var error = result.Error ?? "";
                    // The offline decision is a case-insensitive substring match. For example, an
                    // error containing "timeout" falls through to the local cache, while an error
                    // without any of these four words is treated as a wrong passcode.
                    var looksOffline = error.Contains("Cannot reach", StringComparison.OrdinalIgnoreCase)
                        || error.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                        || error.Contains("Network", StringComparison.OrdinalIgnoreCase)
                        || error.Contains("refused", StringComparison.OrdinalIgnoreCase);
                    if (!looksOffline)
                    {
                        // An empty error shows the fallback invalid-passcode text. An error with
                        // connection wording outside the four offline words, such as "localhost",
                        // still shows the connection dialog here but returns false.
                        ShowPasscodeOrConnectionError(error, "Invalid passcode. Please try again.");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Application", "Online passcode check failed, trying local", ex.Message);
                }
            }

            if (PasscodeStore.VerifyLocal(enteredPasscode))
            {
                Logger.LogInfo("Application", "Passcode accepted via local cache (offline)");
                return true;
            }

            // With no local passcode stored, the user is told an online sync is needed. Otherwise
            // the entry was simply wrong against the cache.
            if (!PasscodeStore.HasLocal())
            {
                MessageBox.Show(
                    "Cannot verify passcode offline until this PC has synced once while online.",
                    "ObneNia PC Agent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            else
            {
                MessageBox.Show("Invalid passcode.", "ObneNia PC Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }

        public static void ApplyServerConfig(string? apiUrl, string? apiKey)
        {
            // A null URL becomes an empty base URL, and a blank key becomes null. The new client
            // is built from both after the old one is disposed.
            _baseUrl = (apiUrl ?? "").Trim().TrimEnd('/');
            _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
            // The key is kept in memory and in the new client. Any copy in the config file is
            // shredded.
            CredentialVault.ShredApiKeyFromConfig();
            try { _apiClient?.Dispose(); } catch { }
            // An open WebSocket keeps the URL it was created with until its next (re)connect.
            // Polling and the heartbeat read _apiClient on each pass and use the new client.
            _apiClient = new ApiClient(_baseUrl, _apiKey);
            Logger.LogInfo("Application", "ApplyServerConfig", $"API URL now: {_baseUrl}");
        }

        /// <summary>
        /// Reads the config file as a flat string map and takes ApiUrl from it unless
        /// preferEnvOverConfig is set. Any legacy ApiKey entry is shredded, the vault key is
        /// cleared, and the client is rebuilt from _baseUrl and the in-memory _apiKey. A missing
        /// file or a read or parse error keeps the existing client, and a client is created only
        /// when none exists.
        /// </summary>
        public static void ReloadApiClientFromConfig(bool preferEnvOverConfig = false)
        {
            try
            {
                if (!File.Exists(AppPaths.ConfigJson))
                {
                    if (_apiClient == null)
                        _apiClient = new ApiClient(_baseUrl, _apiKey);
                    return;
                }

                var configJson = File.ReadAllText(AppPaths.ConfigJson);
                // A value such as a nested object or array cannot become a string, so
                // deserialization throws and the catch keeps the current client.
                var config = JsonConvert.DeserializeObject<Dictionary<string, string>>(configJson);
                // A file holding only JSON null returns here without building a client. That is
                // why Main checks _apiClient for null afterwards.
                if (config == null) return;

                if (!preferEnvOverConfig && config.TryGetValue("ApiUrl", out var url) && !string.IsNullOrWhiteSpace(url))
                {
                    _baseUrl = url.Trim().TrimEnd('/');
                    Logger.LogInfo("Application", "Reloaded API URL from config", _baseUrl);
                }

                // Plain-JSON keys are a migration artifact only (stolen laptops can read user-readable JSON).
                if (config.ContainsKey("ApiKey"))
                {
                    Logger.LogInfo("Application", "Legacy ApiKey in config — shredding from disk");
                    CredentialVault.ShredApiKeyFromConfig();
                }

                CredentialVault.ClearApiKey();

                _apiClient = new ApiClient(_baseUrl, _apiKey);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Application", "Failed to reload config", ex.Message);
                if (_apiClient == null)
                    _apiClient = new ApiClient(_baseUrl, _apiKey);
            }
        }

        /// <summary>
        /// Tears down the WebSocket, the polling loop and the reconnect timer. The heartbeat and
        /// _currentRegistration are left as they are. It is used before the registration dialog so
        /// the old connection stops delivering commands while the dialog is open.
        /// </summary>
        private static void StopConnections()
        {
            if (_webSocketClient != null)
            {
                _webSocketClient.Dispose();
                _webSocketClient = null;
            }
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource = null;
            }
            _isPollingActive = false;
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
        }

        /// <summary>
        /// Decides which dialog ShowPasscodeOrConnectionError shows. Its word list overlaps the
        /// offline test in ConfirmPasscodeAsync but is not the same: "Network" appears only there,
        /// while "could not be made", "No connection" and "localhost" appear only here.
        /// </summary>
        private static bool IsConnectionFailureMessage(string? message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            return message.Contains("refused", StringComparison.OrdinalIgnoreCase)
                || message.Contains("could not be made", StringComparison.OrdinalIgnoreCase)
                || message.Contains("No connection", StringComparison.OrdinalIgnoreCase)
                || message.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                || message.Contains("localhost", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Cannot reach", StringComparison.OrdinalIgnoreCase)
                || message.Contains("actively refused", StringComparison.OrdinalIgnoreCase);
        }

        private static void ShowPasscodeOrConnectionError(string? errorOrException, string fallbackInvalidMessage)
        {
            // Blank text falls back to the invalid-passcode message. That message contains none of
            // the connection words, so it is shown as an invalid passcode.
            var text = string.IsNullOrWhiteSpace(errorOrException) ? fallbackInvalidMessage : errorOrException;
            if (IsConnectionFailureMessage(text))
            {
                MessageBox.Show(
                    $"Cannot reach the Obnenia server.\n\n{text}\n\n" +
                    $"Current API URL:\n{_baseUrl}\n\n" +
                    "Open Register/Re-register and set your venue URL (e.g. https://venue.example), then Register again.",
                    "ObneNia PC Agent — Connection Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            else
            {
                MessageBox.Show(text, "ObneNia PC Agent — Invalid Passcode", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Creates the tray icon and its menu on the UI thread. Status and the first registration
        /// open directly. Autostart, branding, exit and re-registration of a registered device go
        /// through ConfirmPasscodeAsync.
        /// </summary>
        private static void SetupNotifyIcon()
        {
            // Create system tray icon
            _notifyIcon = new NotifyIcon
            {
                Icon = BrandTheme.LoadTrayIcon() ?? System.Drawing.SystemIcons.Application,
                Text = "ObneNia PC Agent",
                Visible = true
            };

            // Create context menu
            var contextMenu = new ContextMenuStrip();
            contextMenu.BackColor = BrandTheme.Card;
            contextMenu.ForeColor = BrandTheme.Text;
            
            contextMenu.Items.Add("Register/Re-register Device", null, (s, e) => 
            {
                Logger.LogInfo("Application", "Registration menu item clicked");
                ShowRegistrationDialog();
            });
            contextMenu.Items.Add("Status", null, (s, e) => ShowStatus());
            var autostartItem = new ToolStripMenuItem("Start with Windows")
            {
                Checked = AutostartHelper.IsEnabled(),
                CheckOnClick = true
            };
            // CheckOnClick has already flipped Checked before this handler runs, so Checked is the
            // wanted state and its inverse is the old one. For example, clicking an unchecked box
            // gives desired true and previous false, and a cancelled passcode unticks it again. On
            // every path the box ends up matching the real setting.
            autostartItem.Click += async (s, e) =>
            {
                var desired = autostartItem.Checked;
                var previous = !desired;
                try
                {
                    if (!await ConfirmPasscodeAsync(
                        "Enter passcode to change Start with Windows:",
                        "ObneNia PC Agent — Start with Windows"))
                    {
                        autostartItem.Checked = previous;
                        return;
                    }

                    // If the elevated change fails, the box is re-read from
                    // AutostartHelper.IsEnabled instead of assuming the old value.
                    if (!AutostartHelper.SetEnabledElevated(desired))
                    {
                        autostartItem.Checked = AutostartHelper.IsEnabled();
                        MessageBox.Show(
                            "Could not update Start with Windows (admin approval required for all users).",
                            "ObneNia PC Agent",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    autostartItem.Checked = AutostartHelper.IsEnabled();
                    Logger.LogInfo("Application", $"Start with Windows {(desired ? "enabled" : "disabled")}");
                }
                catch (Exception ex)
                {
                    Logger.LogError("Application", "Failed to update Start with Windows", ex);
                    autostartItem.Checked = AutostartHelper.IsEnabled();
                    MessageBox.Show(
                        "Could not update Start with Windows setting.\n\n" + ex.Message,
                        "ObneNia PC Agent",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            };
            contextMenu.Items.Add(autostartItem);
            contextMenu.Items.Add("Lock screen branding…", null, async (s, e) => await HandleLockBrandingAsync());
            contextMenu.Items.Add("Exit", null, async (s, e) => await HandleExitAsync());
            
            _notifyIcon.ContextMenuStrip = contextMenu;
            _notifyIcon.DoubleClick += (s, e) => ShowStatus();

            try
            {
                // The balloon is shown for up to 8 seconds.
                _notifyIcon.ShowBalloonTip(
                    8000,
                    "ObneNia PC Agent",
                    "Running in the system tray. Open hidden icons (^) near the clock if you do not see the ObneNia icon.",
                    ToolTipIcon.Info);
            }
            catch { /* tray tip is best-effort */ }
        }

        /// <summary>
        /// Registered devices go through the passcode path, and unregistered ones open the form
        /// directly. When called off the thread that owns the first open form, the call is
        /// marshalled there with Invoke.
        /// </summary>
        private static void ShowRegistrationDialog()
        {
            // Check if device is already registered - if so, require passcode
            var existingRegistration = _deviceManager.GetDeviceRegistration();
            if (existingRegistration != null)
            {
                Logger.LogInfo("Application", "Device already registered, requiring passcode for registration access");
                ShowRegistrationDialogWithPasscode();
                return;
            }

            // No existing registration, show dialog directly
            if (Application.OpenForms.Count > 0)
            {
                var mainForm = Application.OpenForms[0];
                if (mainForm != null && mainForm.InvokeRequired)
                {
                    mainForm.Invoke(new MethodInvoker(() => ShowRegistrationDialogInternal()));
                    return;
                }
            }
            
            // Show on current thread
            ShowRegistrationDialogInternal();
        }

        /// <summary>
        /// async void. The passcode prompt is awaited and the method continues afterwards. It
        /// re-reads the registration first, and if none exists it opens the form without asking for
        /// a passcode.
        /// </summary>
        private static async void ShowRegistrationDialogWithPasscode()
        {
            Logger.LogInfo("Application", "Registration requested - validating passcode");
            var registration = _deviceManager.GetDeviceRegistration();
            if (registration == null)
            {
                // No registration exists, allow registration without passcode
                Logger.LogWarning("Application", "No device registration found in passcode check, allowing registration");
                ShowRegistrationDialogInternal();
                return;
            }
            
            // Show passcode input dialog (entered passcode is validated; connection errors reported clearly)
            if (!await ConfirmPasscodeAsync(
                "Enter passcode to open registration form:",
                "ObneNia PC Agent Registration - Passcode Required"))
            {
                return;
            }
            
            Logger.LogInfo("Application", "Passcode validated successfully, opening registration dialog");
            
            // Passcode is correct, now show registration dialog
            if (Application.OpenForms.Count > 0)
            {
                var mainForm = Application.OpenForms[0];
                if (mainForm != null && mainForm.InvokeRequired)
                {
                    mainForm.Invoke(new MethodInvoker(() => ShowRegistrationDialogInternal()));
                    return;
                }
            }
            
            // Show on current thread
            ShowRegistrationDialogInternal();
        }

        /// <summary>
        /// Reloads with the config file preferred over an environment URL and stops every
        /// connection before the modal form opens. OK with a registration restarts the WebSocket
        /// and heartbeat with it. Any other result restarts them with the stored registration, if
        /// there is one.
        /// </summary>
        private static void ShowRegistrationDialogInternal()
        {
            Logger.LogInfo("Application", "Opening registration dialog");
            ReloadApiClientFromConfig(preferEnvOverConfig: false);

            // Stop existing connection during registration
            StopConnections();

            try
            {
                Logger.LogInfo("Application", "Creating registration form");
                using var form = new RegistrationForm(_deviceManager!, _apiClient);
                Logger.LogInfo("Application", "Registration form created, showing dialog");
                
                // Ensure form is visible and bring to front
                form.TopMost = true;
                form.BringToFront();
                
                var result = form.ShowDialog();
                Logger.LogInfo("Application", "Registration dialog closed", $"Result: {result}");
                
                if (result == DialogResult.OK)
                {
                    // Reloaded again so a URL the form saved is used by the new connection.
                    ReloadApiClientFromConfig(preferEnvOverConfig: false);
                    // Falls back to the registration stored on disk when the form returns none.
                    var registration = form.GetRegistration() ?? _deviceManager!.GetDeviceRegistration();
                    Logger.LogInfo("Application", "Getting registration from form", registration != null ? $"Found: {registration.DeviceCode}" : "null");
                    
                    if (registration != null)
                    {
                        Logger.LogInfo("Application", "Registration successful", $"Device: {registration.DeviceName}, Code: {registration.DeviceCode}, API: {_baseUrl}");
                        _lockController?.SetPcName(registration.DeviceName);
                        _notifyIcon!.Text = $"ObneNia PC Agent - {registration.DeviceName}";
                        // A fresh registration clears any relaunch suppression set by an earlier
                        // exit.
                        WatchdogIpc.ClearSuppress();
                        
                        // Restart connection with new registration
                        StartWebSocketConnection(registration);
                        StartHeartbeat(registration);
                    }
                    else
                    {
                        Logger.LogWarning("Application", "Registration dialog closed with OK but no registration returned");
                    }
                }
                else
                {
                    Logger.LogInfo("Application", "Registration dialog cancelled or closed without OK", $"Result: {result}");
                    // If cancelled, restart connection with existing registration
                    var registration = _deviceManager!.GetDeviceRegistration();
                    if (registration != null)
                    {
                        Logger.LogInfo("Application", "Restarting WebSocket connection with existing registration after dialog cancellation");
                        StartWebSocketConnection(registration);
                        StartHeartbeat(registration);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Application", "Error showing registration dialog", ex);
                MessageBox.Show($"Error opening registration dialog: {ex.Message}\n\nPlease try again.", "ObneNia PC Agent Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void ShowStatus()
        {
            Logger.LogInfo("Application", "Showing status dialog");
            // Reloads first so the API line reflects the config file, while still respecting an
            // environment URL.
            ReloadApiClientFromConfig(preferEnvOverConfig: _apiUrlFromEnvironment);
            var registration = _deviceManager!.GetDeviceRegistration();
            var state = LockStateStore.Load();
            // The Screen line reports the controller's live blocked flag. Desired state and last
            // action come from LockStateStore and can differ from it.
            var screen = _lockController?.IsBlocked == true ? "Locked" : "Unlocked";
            if (registration != null)
            {
                var logPath = Logger.GetLogFilePath();
                MessageBox.Show(
                    $"Device: {registration.DeviceName}\n" +
                    $"Code: {registration.DeviceCode}\n" +
                    $"Table ID: {registration.TableId ?? "Not assigned"}\n" +
                    $"Connection: {_connectionStatus}\n" +
                    $"Screen: {screen} (desired: {state.Desired})\n" +
                    $"Last action: {state.LastAppliedAction ?? "n/a"}\n" +
                    $"API: {_baseUrl}\n" +
                    $"Last error: {_lastError ?? "none"}\n\n" +
                    $"Admin unlock chord: Ctrl+Shift+Alt+A\n\n" +
                    $"Log File: {logPath}",
                    "ObneNia PC Agent Status",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(
                    $"Device not registered. Please register first.\n" +
                    $"Connection: {_connectionStatus}\n" +
                    $"API: {_baseUrl}\n\n" +
                    $"Log File: {Logger.GetLogFilePath()}",
                    "ObneNia PC Agent Status",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// An unregistered device exits at once, and a registered one needs the passcode first.
        /// Both exit paths restore runtime policy, suppress watchdog relaunch for 12 hours and
        /// record the reason before Application.Exit. That ends Run in Main, so its cleanup runs.
        /// </summary>
        private static async System.Threading.Tasks.Task HandleExitAsync()
        {
            Logger.LogInfo("Application", "Exit requested");
            
            // Check if device is registered - if not, allow exit without passcode
            var registration = _deviceManager!.GetDeviceRegistration();
            if (registration == null)
            {
                Logger.LogWarning("Application", "No device registration found, allowing exit without passcode");
                RuntimePolicyGuard.Restore();
                WatchdogIpc.SuppressRelaunch(TimeSpan.FromHours(12));
                AgentLifecycle.SetExitReason(AgentLifecycle.ReasonManualUnregistered);
                Application.Exit();
                return;
            }
            
            // Show exit passcode dialog
            if (!await ConfirmPasscodeAsync(
                "Enter exit passcode to close the application:",
                "ObneNia PC Agent — Exit"))
            {
                return;
            }
            
            // Passcode validated, exit application
            Logger.LogInfo("Application", "Exit passcode validated, closing application");
            RuntimePolicyGuard.Restore();
            WatchdogIpc.SuppressRelaunch(TimeSpan.FromHours(12));
            AgentLifecycle.SetExitReason(AgentLifecycle.ReasonManualPasscode);
            Application.Exit();
        }

        /// <summary>
        /// Input hooks stay paused from before the passcode prompt until the branding dialog
        /// closes. The finally block resumes them on every path, even when the screen is not
        /// blocked, which differs from HandleAdminChord.
        /// </summary>
        private static async System.Threading.Tasks.Task HandleLockBrandingAsync()
        {
            try
            {
                _lockController?.PauseInputHooks();
                if (!await ConfirmPasscodeAsync(
                    "Enter passcode to change lock screen branding:",
                    "ObneNia PC Agent — Lock branding"))
                {
                    return;
                }

                using var brandingForm = new LockBrandingForm();
                brandingForm.ShowDialog();
                // Only a change made in the form makes the lock controller reload its branding
                // assets.
                if (brandingForm.BrandingChanged)
                {
                    _lockController?.RefreshBrandingAssets();
                    Logger.LogInfo("Application", "Lock branding updated");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Application", "Lock branding dialog failed", ex);
                MessageBox.Show(
                    "Could not open lock branding.\n\n" + ex.Message,
                    "ObneNia PC Agent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                _lockController?.ResumeInputHooks();
            }
        }

        /// <summary>
        /// Replaces any earlier client and reconnect timer, then wires new handlers that capture
        /// this registration object. The connection runs on a pool task, and a failed attempt
        /// starts polling and the reconnect timer. On Connected, the pending queue is drained once
        /// and polling stops. On Disconnected, polling and reconnect start, unless a resume is
        /// still waiting for LAN.
        /// </summary>
        private static void StartWebSocketConnection(DeviceRegistration registration)
        {
            Logger.LogInfo("Application", "Starting WebSocket connection", $"Device Code: {registration.DeviceCode}");
            
            // Stored so the reconnect timer, resume handling and fallback polling use the
            // registration of the latest connection.
            _currentRegistration = registration;
            
            // Stop any existing reconnection timer
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
            
            // Stop existing WebSocket client if any
            _webSocketClient?.Dispose();
            
            // Create WebSocket client
            _webSocketClient = new WebSocketClient(_baseUrl, registration.DeviceCode, registration.DeviceIdentity);
            
            // Subscribe to command events
            _webSocketClient.CommandReceived += (sender, command) =>
            {
                Logger.LogInfo("WebSocket", "Command received event triggered");
                Logger.LogInfo("WebSocket", "Command Source", "WebSocket (Real-time)");
                ProcessCommand(command);
            };
            
            _webSocketClient.PcCountdownReceived += (sender, countdown) =>
                HandlePcCountdown(countdown);

            _webSocketClient.PasscodeSyncReceived += (sender, sync) =>
            {
                PasscodeStore.Save(sync);
            };

            // Subscribe to device info updates (TableId updates)
            _webSocketClient.DeviceInfoReceived += (sender, deviceInfo) =>
            {
                // A server-side table change updates this object, the linked flag and the saved
                // registration. The linked flag decides whether unlock shows UI and whether
                // hibernate is obeyed.
                if (registration.TableId != deviceInfo.TableId)
                {
                    Logger.LogInfo("WebSocket", "Table ID updated", $"Old: {registration.TableId ?? "null"}, New: {deviceInfo.TableId ?? "null"}");
                    registration.TableId = deviceInfo.TableId;
                    AgentRuntimeConfig.TableLinked = !string.IsNullOrWhiteSpace(deviceInfo.TableId);
                    _deviceManager.SaveDeviceRegistration(registration);
                }
            };
            
            // Subscribe to connection status changes
            _webSocketClient.ConnectionStatusChanged += (sender, status) =>
            {
                Logger.LogInfo("WebSocket", $"Connection status: {status}");
                _connectionStatus = status == "Connected" ? "Connected (WebSocket)" : status;
                
                if (status == "Connected")
                {
                    // Drain queued commands, then stop polling if it was running; stop reconnection timer
                    Task.Run(async () =>
                    {
                        try
                        {
                            await DrainPendingCommandsOnceAsync("websocket-connected");
                        }
                        finally
                        {
                            if (_isPollingActive)
                            {
                                Logger.LogInfo("WebSocket", "WebSocket reconnected, stopping polling");
                                StopPolling();
                            }
                        }
                    });
                    
                    // Connected also ends any pending reconnect attempts.
                    _reconnectTimer?.Dispose();
                    _reconnectTimer = null;
                }
                else if (status == "Disconnected")
                {
                    // Connection lost - start polling as fallback and retry reconnection
                    // BUT: Preserve lock state - if PC is locked, keep it locked during reconnection attempts
                    if (LockStateStore.ShouldStayUnlockedWhileOffline())
                        Logger.LogInfo("WebSocket", "Disconnected mid-session — staying unlocked until reconnect sync");
                    // While a resume is waiting for LAN, neither polling nor reconnect starts
                    // here. OnPowerResume starts both once the wait ends.
                    if (_resumeAwaitingLan)
                        Logger.LogInfo("WebSocket", "Disconnected during resume — deferring poll until LAN ready");
                    else if (!_isPollingActive && _currentRegistration != null)
                    {
                        Logger.LogInfo("WebSocket", "WebSocket disconnected, starting polling fallback");
                        StartPolling(_currentRegistration);
                        // This overwrites the status set above so the tray status shows polling.
                        _connectionStatus = "Polling";
                    }
                    
                    if (!_resumeAwaitingLan)
                        ScheduleReconnection();
                    // Note: Lock state is preserved - locked screen remains until:
                    // 1. WebSocket reconnects and receives lock/unlock command from server
                    // 2. Polling receives lock/unlock command from server
                    // 3. Manual intervention (restart app)
                }
            };
            
            // Subscribe to errors
            _webSocketClient.ErrorOccurred += (sender, error) =>
            {
                _lastError = error;
                Logger.LogError("WebSocket", "WebSocket error", null, error);
            };
            
            // Connect asynchronously
            Task.Run(async () =>
            {
                // ConnectAsync returns false on failure. StartPolling ignores the call if polling
                // is already active.
                var connected = await _webSocketClient.ConnectAsync();
                if (!connected)
                {
                    Logger.LogWarning("WebSocket", "WebSocket connection failed, falling back to polling");
                    // Fallback to polling if WebSocket connection fails
                    if (_currentRegistration != null)
                    {
                        StartPolling(_currentRegistration);
                        // Also schedule reconnection to try WebSocket again
                        ScheduleReconnection();
                    }
                }
            });
        }
        
        /// <summary>
        /// Replaces any earlier timer. The first tick waits firstDelaySeconds, clamped at zero, and
        /// later ticks come every 10 seconds. Each tick defers while a resume waits for LAN, stops
        /// the timer when already connected or no registration is left, or otherwise disposes the
        /// current client and builds a new one. The new client gets the same handlers as in
        /// StartWebSocketConnection, but they read _currentRegistration instead of a captured
        /// object.
        /// </summary>
        private static void ScheduleReconnection(int firstDelaySeconds = 10)
        {
            // Stop any existing reconnection timer
            _reconnectTimer?.Dispose();
            
            _reconnectTimer = new System.Threading.Timer(async _ =>
            {
                if (_currentRegistration == null)
                {
                    _reconnectTimer?.Dispose();
                    _reconnectTimer = null;
                    return;
                }

                // Don't attempt reconnection while waiting for LAN or when WebSocket is already connected.
                // Note: Lock state is preserved during reconnection attempts
                if (_resumeAwaitingLan)
                {
                    // The timer keeps its 10-second period, so the next tick checks again.
                    Logger.LogInfo("WebSocket", "Reconnection deferred — still waiting for LAN");
                }
                else if (_webSocketClient != null && _webSocketClient.IsConnected)
                {
                    Logger.LogInfo("WebSocket", "Already reconnected, stopping reconnection timer");
                    _reconnectTimer?.Dispose();
                    _reconnectTimer = null;
                    return;
                }
                else
                {
                    Logger.LogInfo("WebSocket", "Attempting automatic reconnection...");

                    try
                    {
                        // Create new WebSocket client
                        if (_currentRegistration != null)
                        {
                            _webSocketClient?.Dispose();
                            // Built from the current _baseUrl, so a URL changed by a reload takes
                            // effect on the next attempt.
                            _webSocketClient = new WebSocketClient(_baseUrl, _currentRegistration.DeviceCode, _currentRegistration.DeviceIdentity);
                    
                    // Re-subscribe to events
                    _webSocketClient.CommandReceived += (sender, command) =>
                    {
                        Logger.LogInfo("WebSocket", $"Command received: {command.Action}");
                        ProcessCommand(command);
                    };
                    
                    _webSocketClient.PcCountdownReceived += (sender, countdown) =>
                        HandlePcCountdown(countdown);

                    _webSocketClient.PasscodeSyncReceived += (sender, sync) =>
                    {
                        PasscodeStore.Save(sync);
                    };

                    _webSocketClient.DeviceInfoReceived += (sender, deviceInfo) =>
                    {
                        // Reads _currentRegistration at event time rather than a captured object.
                        // It skips the update if no registration is set.
                        if (_currentRegistration != null && _currentRegistration.TableId != deviceInfo.TableId)
                        {
                            Logger.LogInfo("WebSocket", "Table ID updated", $"Old: {_currentRegistration.TableId ?? "null"}, New: {deviceInfo.TableId ?? "null"}");
                            _currentRegistration.TableId = deviceInfo.TableId;
                            AgentRuntimeConfig.TableLinked = !string.IsNullOrWhiteSpace(deviceInfo.TableId);
                            _deviceManager.SaveDeviceRegistration(_currentRegistration);
                        }
                    };
                    
                    _webSocketClient.ConnectionStatusChanged += (sender, status) =>
                    {
                        Logger.LogInfo("WebSocket", $"Connection status: {status}");
                        _connectionStatus = status == "Connected" ? "Connected (WebSocket)" : status;
                        
                        if (status == "Connected")
                        {
                            // Drain queued commands, stop polling if it was running, and stop reconnection timer
                            _ = Task.Run(() => DrainPendingCommandsOnceAsync("websocket-reconnected"));
                            if (_isPollingActive)
                            {
                                Logger.LogInfo("WebSocket", "WebSocket reconnected, stopping polling");
                                StopPolling();
                            }
                            
                            _reconnectTimer?.Dispose();
                            _reconnectTimer = null;
                        }
                        else if (status == "Disconnected")
                        {
                            // Connection lost again - restart polling and reconnection
                            if (_resumeAwaitingLan)
                            {
                                Logger.LogInfo("WebSocket", "Disconnected during resume — deferring poll until LAN ready");
                            }
                            else if (!_isPollingActive && _currentRegistration != null)
                            {
                                Logger.LogInfo("WebSocket", "WebSocket disconnected, starting polling fallback");
                                StartPolling(_currentRegistration);
                            }
                            
                            // Rescheduling replaces _reconnectTimer, including the timer whose
                            // tick created this client.
                            if (!_resumeAwaitingLan)
                                ScheduleReconnection();
                        }
                    };
                    
                    _webSocketClient.ErrorOccurred += (sender, error) =>
                    {
                        _lastError = error;
                        Logger.LogError("WebSocket", "WebSocket error", null, error);
                    };
                    
                    var connected = await _webSocketClient.ConnectAsync();
                    
                    // Success disposes the timer here, and the Connected handler may already have
                    // done so.
                    if (connected)
                    {
                        Logger.LogInfo("WebSocket", "✓ Automatic reconnection successful");
                        _reconnectTimer?.Dispose();
                        _reconnectTimer = null;
                    }
                    else
                    {
                        Logger.LogInfo("WebSocket", "Reconnection attempt failed, will retry in 10 seconds");
                        // Timer will continue and retry in 10 seconds
                    }
                }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("WebSocket", "Reconnection attempt error", ex);
                        // Timer will continue and retry in 10 seconds
                    }
                }
            }, null, TimeSpan.FromSeconds(Math.Max(0, firstDelaySeconds)), TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Drops countdowns aimed at another table. A payload or device without a TableId always
        /// passes. The comparison ignores case, so a payload for "T2" reaches a device on "t2",
        /// while one for "T3" is dropped.
        /// </summary>
        private static void HandlePcCountdown(PcCountdownPayload countdown)
        {
            try
            {
                // Uses the live registration first and falls back to the stored one.
                var reg = _currentRegistration ?? _deviceManager?.GetDeviceRegistration();
                var myTable = reg?.TableId;
                if (!string.IsNullOrEmpty(countdown.TableId)
                    && !string.IsNullOrEmpty(myTable)
                    && !string.Equals(countdown.TableId, myTable, StringComparison.OrdinalIgnoreCase))
                    return;
                WarningOverlayController.Apply(countdown);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Application", "PC countdown handle failed", ex.Message);
            }
        }

        /// <summary>
        /// Passed to LockVerifyHelper.ScheduleVerify together with an is-blocked check. It locks
        /// again with the last remembered payload only while the stored desired state is "locked",
        /// so an unlock recorded in the meantime takes priority.
        /// </summary>
        private static void ReapplyLockFromVerify()
        {
            var desired = LockStateStore.Load().Desired;
            if (!string.Equals(desired, "locked", StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogInfo("Application", "Lock verify skipped — desired not locked", desired);
                return;
            }
            LockVerifyHelper.GetLastPayload(out var tn, out var qr, out var title, out var msg, out var hint, out var kind);
            if (_lockController!.Lock(tn, qr, title, msg, hint))
            {
                LockStateStore.MarkLocked("lock-verify");
                Logger.LogInfo("Application", "Lock verify re-applied", LockVerifyHelper.IsPauseLockKind(kind) ? "lockKind=pause" : "lockKind=end");
                // The delay is 5 minutes. Pause-kind locks never schedule the post-lock app close.
                if (!LockVerifyHelper.IsPauseLockKind(kind))
                    AppCloser.SchedulePostLockCloseAsync(AppCloser.PostLockCloseDelayMs);
            }
            else
                Logger.LogWarning("Application", "Lock verify re-apply returned false");
        }

        /// <summary>
        /// After unlock or resume, ignore wake queue commands created before this moment
        /// (e.g. stale "hibernate" after Secure Access unlock).
        /// </summary>
        private static void NoteUnlockOrResume(string reason)
        {
            var now = DateTime.UtcNow;
            // Interlocked keeps the 64-bit write whole, because the reader may run on another
            // thread.
            System.Threading.Interlocked.Exchange(ref _ignoreStalePowerCmdsBeforeUtcTicks, now.Ticks);
            Logger.LogInfo("Application", "Hibernate stale cutoff after unlock/resume", $"{reason} ignoreBefore={now:o}");
        }

        /// <summary>
        /// True if command was queued before the last unlock/resume cutoff.
        /// Missing or unparseable timestamp is treated as stale.
        /// </summary>
        private static bool IsStalePowerCommand(Models.Command command)
        {
            var cutoff = System.Threading.Interlocked.Read(ref _ignoreStalePowerCmdsBeforeUtcTicks);
            // There is no cutoff until the first unlock or resume, so before then every command
            // passes.
            if (cutoff <= 0)
                return false;

            if (!TryParseCommandUtc(command.Timestamp, out var cmdUtc))
            {
                Logger.LogWarning("Application", "Power command missing/unparseable timestamp — treating as stale");
                return true;
            }

            // For example, a hibernate stamped two seconds before the last unlock is stale, and
            // one stamped after it runs.
            return cmdUtc.Ticks < cutoff;
        }

        private static bool TryParseCommandUtc(string? raw, out DateTime utc)
        {
            utc = default;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            // RoundtripKind keeps a Z or offset suffix. Such values become UTC through
            // ToUniversalTime, while a timestamp without a zone is taken as UTC rather than local
            // time.
            if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                return false;

            utc = parsed.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : parsed.ToUniversalTime();
            return true;
        }

        private static void HookPowerEvents()
        {
            if (_powerEventsHooked)
                return;
            // Set before the try, so a failed subscription is not retried by a later call.
            _powerEventsHooked = true;
            try
            {
                SystemEvents.PowerModeChanged += (_, e) =>
                {
                    // Only Resume matters. Suspend and status changes are ignored.
                    if (e.Mode != PowerModes.Resume)
                        return;
                    Logger.LogInfo("Application", "Power resume detected");
                    NoteUnlockOrResume("power-resume");
                    OnPowerResume();
                };
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Application", "PowerModeChanged hook failed", ex.Message);
            }
        }

        /// <summary>
        /// Sets the awaiting-LAN flag and a two-minute fast-retry window, and updates the lock text
        /// if the screen is blocked. A pool task then checks the Ethernet link once a second for
        /// about 45 seconds at most. Afterwards it clears the flag, starts polling if neither the
        /// WebSocket nor polling is active, and starts an immediate reconnect. The flag is also
        /// cleared when the wait throws, so the disconnect handlers and the reconnect timer do not
        /// stay blocked.
        /// </summary>
        private static void OnPowerResume()
        {
            _resumeAwaitingLan = true;
            System.Threading.Interlocked.Exchange(ref _resumeFastRetryUntilUtcTicks,
                DateTime.UtcNow.AddMinutes(2).Ticks);
            UiSync.BeginOnUi(() =>
            {
                try
                {
                    // Only an already blocked screen is locked again, just to change its status
                    // line. An unlocked screen stays unlocked.
                    if (_lockController?.IsBlocked == true)
                        _lockController.Lock(null, null, "Time's up", null, "Scan to Start Session", "Waiting for network…");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Application", "Resume lock message update failed", ex.Message);
                }
            });

            Task.Run(async () =>
            {
                try
                {
                    Logger.LogInfo("Application", "Resume: waiting for LAN");
                    for (var waited = 0; waited < 45000 && !NetworkInfoHelper.IsEthernetLinkUp(); waited += 1000)
                        await Task.Delay(1000);

                    if (NetworkInfoHelper.IsEthernetLinkUp())
                        Logger.LogInfo("Application", "Resume: LAN ready, syncing lock state");
                    else
                        Logger.LogWarning("Application", "Resume: LAN wait timed out, syncing anyway");

                    AppCloser.WakeMonitorsIfLinked("power-resume-lan");
                    // Cleared before polling and reconnect start, so their own awaiting-LAN checks
                    // let them run.
                    _resumeAwaitingLan = false;

                    var reg = _currentRegistration;
                    if (reg == null)
                        reg = _deviceManager?.GetDeviceRegistration();

                    if (reg == null)
                        return;

                    if (_webSocketClient is not { IsConnected: true } && _isPollingActive == false)
                        StartPolling(reg);

                    // A delay of zero makes the first reconnect tick run at once instead of after
                    // 10 seconds.
                    ScheduleReconnection(firstDelaySeconds: 0);
                }
                catch (Exception ex)
                {
                    _resumeAwaitingLan = false;
                    Logger.LogError("Application", "Resume LAN wait failed", ex);
                }
            });
        }

        private static bool InResumeFastRetryWindow()
        {
            var until = System.Threading.Interlocked.Read(ref _resumeFastRetryUntilUtcTicks);
            // True only between a resume and two minutes after it. A zero value means no resume
            // has happened yet.
            return until > 0 && DateTime.UtcNow.Ticks < until;
        }

        /// <summary>
        /// Matches socket and DNS failure wording in error text. Its only use is shortening the
        /// polling retry to 1.5 seconds.
        /// </summary>
        private static bool IsTransientNetworkError(string error)
        {
            if (string.IsNullOrWhiteSpace(error)) return false;
            return error.Contains("No such host", StringComparison.OrdinalIgnoreCase)
                || error.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase)
                || error.Contains("actively refused", StringComparison.OrdinalIgnoreCase)
                || error.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || error.Contains("network is unreachable", StringComparison.OrdinalIgnoreCase)
                || error.Contains("Temporary failure", StringComparison.OrdinalIgnoreCase)
                || error.Contains("Unable to connect", StringComparison.OrdinalIgnoreCase)
                || error.Contains("Connection reset", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Entry point for commands from the WebSocket, polling and the one-shot drain, on whatever
        /// thread delivered them. WOL is sent here without touching the UI thread. Lock and
        /// hibernate commands stamped before the last unlock or resume are dropped. Lock and unlock
        /// get a sequence number, and unlock records its effects at once, before the UI handler
        /// runs. Everything else is queued to the UI thread.
        /// </summary>
        private static void ProcessCommand(Models.Command command)
        {
            Logger.LogInfo("Application", "===== PROCESSING COMMAND =====");
            Logger.LogInfo("Application", "Command Action", command.Action?.ToUpper() ?? "N/A");
            Logger.LogInfo("Application", "Table ID", command.TableId ?? "N/A");

            // Normalised for comparison. For example, " LOCK " becomes "lock", and a null action
            // becomes an empty string, which ends up in the unknown-action branch.
            var action = (command.Action ?? "").Trim().ToLowerInvariant();
            if (action == "wol")
            {
                var mac = command.Mac ?? command.MacAddress;
                if (string.IsNullOrWhiteSpace(mac))
                {
                    Logger.LogWarning("Application", "WOL command missing MAC");
                    return;
                }
                Logger.LogInfo("Application", "WOL relay command", $"mac={mac}");
                _ = WolSender.SendMagicPacketAsync(mac, command.LocalIp);
                return;
            }

            if (action == "hibernate" && IsStalePowerCommand(command))
            {
                Logger.LogWarning("Application", "Ignoring stale hibernate — before unlock/resume cutoff",
                    command.Timestamp ?? "(none)");
                return;
            }

            // After an unlock, a lock stamped before it is ignored, so a late-delivered lock
            // cannot close a session that was just opened.
            if (action == "lock" && IsStalePowerCommand(command))
            {
                Logger.LogWarning("Application", "Ignoring stale lock — before unlock/resume cutoff",
                    command.Timestamp ?? "(none)");
                return;
            }

            var seq = 0;
            if (action == "lock" || action == "unlock")
            {
                // For example, lock gets 5 and a following unlock gets 6 before either runs on the
                // UI thread. When the queued lock runs, the latest number is 6, so it is skipped.
                seq = System.Threading.Interlocked.Increment(ref _lockCommandSeq);
                if (action == "unlock")
                {
                    LockVerifyHelper.Cancel();
                    LockStateStore.MarkUnlocked("unlock");
                    AppCloser.CancelPending();
                    // The unlock moment becomes the new cutoff. Any lock or hibernate stamped
                    // earlier, including ones still queued, is dropped.
                    NoteUnlockOrResume("unlock");
                }
            }

            UiSync.BeginOnUi(() => ProcessCommandOnUi(command, seq));
        }

        /// <summary>
        /// Runs on the UI thread. Other actions carry sequence 0, which is never compared.
        /// </summary>
        private static void ProcessCommandOnUi(Models.Command command, int lockSeq = 0)
        {
            var action = (command.Action ?? "").Trim().ToLowerInvariant();
            if (action == "lock" || action == "unlock")
            {
                var latest = System.Threading.Volatile.Read(ref _lockCommandSeq);
                if (lockSeq != 0 && lockSeq != latest)
                {
                    Logger.LogInfo("Application", "Skip stale lock/unlock command", $"{action} seq={lockSeq} latest={latest}");
                    return;
                }
            }

            if (action == "lock")
            {
                try
                {
                    WarningOverlayController.Hide();
                    // A pause-kind lock cancels any pending app close. Other locks schedule the
                    // post-lock close.
                    var pauseLock = LockVerifyHelper.IsPauseLockKind(command.LockKind);
                    // Used only for the balloon text, and falls back to the device or machine
                    // name.
                    var tableName = !string.IsNullOrEmpty(command.TableName)
                        ? command.TableName
                        : "PC: " + (_deviceManager?.GetDeviceRegistration()?.DeviceName ?? Environment.MachineName);
                    // The payload is remembered before locking, so a later verify can re-apply the
                    // same texts even if this Lock call fails.
                    LockVerifyHelper.RememberLockPayload(command.TableName, command.QrCodeBase64, command.LockTitle, command.LockMessage, command.QrHint, command.LockKind);
                    var lockApplied = _lockController!.Lock(command.TableName, command.QrCodeBase64, command.LockTitle, command.LockMessage, command.QrHint);
                    if (lockApplied)
                    {
                        LockStateStore.MarkLocked("lock");
                        Logger.LogInfo("Application", "PC ACCESS BLOCKED", pauseLock ? "lockKind=pause (no AppCloser)" : "lockKind=end");
                        if (pauseLock)
                            AppCloser.CancelPending();
                        else
                            AppCloser.SchedulePostLockCloseAsync(AppCloser.PostLockCloseDelayMs);
                        LockVerifyHelper.ScheduleVerify(
                            () => _lockController?.IsBlocked == true,
                            ReapplyLockFromVerify);
                    }
                    else
                    {
                        // Desired state is recorded as locked even when Lock returns false or
                        // throws. The verify check then tries again.
                        LockStateStore.MarkLocked("lock"); // desired state — verify timer will retry
                        if (pauseLock)
                            AppCloser.CancelPending();
                        LockVerifyHelper.ScheduleVerify(
                            () => _lockController?.IsBlocked == true,
                            ReapplyLockFromVerify);
                    }
                    try { _notifyIcon?.ShowBalloonTip(1500, "ObneNia PC Agent", "PC locked — " + tableName, ToolTipIcon.Info); } catch { }
                }
                catch (Exception ex)
                {
                    _lastError = ex.Message;
                    Logger.LogError("Application", "ERROR executing lock", ex);
                    LockStateStore.MarkLocked("lock");
                    LockVerifyHelper.ScheduleVerify(
                        () => _lockController?.IsBlocked == true,
                        ReapplyLockFromVerify);
                }
            }
            else if (action == "unlock")
            {
                try
                {
                    LockVerifyHelper.Cancel();
                    AppCloser.CancelPending();
                    WarningOverlayController.Hide();
                    LockStateStore.MarkUnlocked("unlock");

                    // Relay-only (no PC assigned) and not blocked: nothing to unlock
                    if (!AgentRuntimeConfig.TableLinked && _lockController?.IsBlocked != true)
                    {
                        Logger.LogInfo("Application", "Skip unlock UI — unlinked relay already unlocked");
                        return;
                    }

                    // A false result is logged, but monitor wake and the Explorer check still run.
                    var unlocked = _lockController!.Unlock();
                    if (unlocked)
                        Logger.LogInfo("Application", "PC ACCESS UNBLOCKED");
                    else
                        Logger.LogWarning("Application", "Unlock returned false — forcing clear");

                    AppCloser.WakeMonitorsIfLinked("unlock");
                    AppCloser.EnsureExplorerRunning();
                    try { _notifyIcon?.ShowBalloonTip(1500, "ObneNia PC Agent", "PC unlocked", ToolTipIcon.Info); } catch { }
                }
                catch (Exception ex)
                {
                    _lastError = ex.Message;
                    Logger.LogError("Application", "ERROR executing unlock", ex);
                }
            }
            else if (action == "reboot")
            {
                Logger.LogInfo("Application", "Reboot command received");
                try
                {
                    // shutdown.exe /r restarts after 5 seconds with a comment, and the shutdown
                    // branch uses /s to power off.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "shutdown.exe",
                        Arguments = "/r /t 5 /c \"ObneNia PC Agent reboot\"",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                }
                catch (Exception ex)
                {
                    _lastError = ex.Message;
                    Logger.LogError("Application", "Reboot failed", ex);
                }
            }
            else if (action == "shutdown")
            {
                Logger.LogInfo("Application", "Shutdown command received");
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "shutdown.exe",
                        Arguments = "/s /t 5 /c \"ObneNia PC Agent shutdown\"",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                }
                catch (Exception ex)
                {
                    _lastError = ex.Message;
                    Logger.LogError("Application", "Shutdown failed", ex);
                }
            }
            else if (action == "hibernate")
            {
                // Hibernate is obeyed only on table-linked devices.
                if (!AgentRuntimeConfig.TableLinked)
                {
                    Logger.LogWarning("Application", "Ignoring hibernate — unlinked wake relay");
                    return;
                }

                // Checked again because an unlock or resume may have moved the cutoff while this
                // command waited in the UI queue.
                if (IsStalePowerCommand(command))
                {
                    Logger.LogWarning("Application", "Ignoring stale hibernate — before unlock/resume cutoff",
                        command.Timestamp ?? "(none)");
                    return;
                }

                Logger.LogInfo("Application", "Hibernate command received");
                AppCloser.CancelPending();
                AppCloser.TryHibernate();
            }
            else if (action == "wol")
            {
                var mac = command.Mac ?? command.MacAddress;
                if (string.IsNullOrWhiteSpace(mac))
                {
                    Logger.LogWarning("Application", "WOL command missing MAC");
                    return;
                }
                Logger.LogInfo("Application", "WOL relay command", $"mac={mac}");
                _ = WolSender.SendMagicPacketAsync(mac, command.LocalIp);
            }
            else
            {
                Logger.LogWarning("Application", "Unknown command action: " + command.Action);
            }
        }

        /// <summary>
        /// Replaces any earlier heartbeat timer. The first beat is after 5 seconds, then every 20
        /// seconds. Each beat sends the stored last action and its time, the live blocked flag, and
        /// the primary MAC and IPv4. It captures this registration but reads _apiClient on every
        /// tick, so a client rebuilt by a reload is used on the next beat.
        /// </summary>
        private static void StartHeartbeat(DeviceRegistration registration)
        {
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = new System.Threading.Timer(async _ =>
            {
                try
                {
                    if (_apiClient == null) return;
                    var state = LockStateStore.Load();
                    NetworkInfoHelper.GetPrimaryMacAndIpv4(out var mac, out var ipv4);
                    await _apiClient.HeartbeatAsync(
                        registration.DeviceCode,
                        registration.DeviceIdentity,
                        state.LastAppliedAction,
                        state.LastAppliedAt,
                        _lockController?.IsBlocked == true,
                        mac,
                        ipv4);
                }
                catch (Exception ex)
                {
                    // Failures are only logged, and the timer keeps its schedule.
                    Logger.LogWarning("Heartbeat", "Failed", ex.Message);
                }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20));
        }

        /// <summary>
        /// Cancelling the token ends the loop at its next delay or loop check. The flag is cleared
        /// immediately, so a new StartPolling is accepted right away.
        /// </summary>
        private static void StopPolling()
        {
            if (_cancellationTokenSource != null)
            {
                Logger.LogInfo("Polling", "Stopping polling");
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource = null;
            }
            _isPollingActive = false;
        }

        /// <summary>
        /// Fetches the pending queue once and runs each command through ProcessCommand in the order
        /// received. An empty reply, a failed reply or an exception ends it quietly. It prefers the
        /// registration on disk over _currentRegistration and does not update TableId.
        /// </summary>
        private static async System.Threading.Tasks.Task DrainPendingCommandsOnceAsync(string reason)
        {
            try
            {
                var registration = _deviceManager?.GetDeviceRegistration() ?? _currentRegistration;
                if (registration == null || _apiClient == null)
                    return;

                Logger.LogInfo("Polling", "One-shot command drain", reason);
                var response = await _apiClient.GetPendingCommandsAsync(registration.DeviceCode, registration.DeviceIdentity);
                if (!response.Success || response.Commands == null || response.Commands.Count == 0)
                    return;

                Logger.LogInfo("Polling", "===== COMMANDS RECEIVED VIA ONE-SHOT DRAIN =====");
                Logger.LogInfo("Polling", $"Command Count: {response.Commands.Count}");
                foreach (var command in response.Commands)
                {
                    Logger.LogInfo("Polling", "Processing command from queue",
                        $"Action: {command.Action}, TableId: {command.TableId ?? "N/A"}");
                    Logger.LogInfo("Polling", "Command Source", $"One-shot ({reason})");
                    ProcessCommand(command);
                }
                Logger.LogInfo("Polling", "===== ONE-SHOT DRAIN COMPLETE =====");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Polling", "One-shot command drain failed", ex.Message);
            }
        }

        /// <summary>
        /// Starts a background loop unless one is already flagged active. Each pass re-reads the
        /// registration from disk and stops if it is gone or its device code changed. It fetches
        /// pending commands, syncs TableId, runs each command, then waits 5 seconds, or 2 seconds
        /// in the resume window. Three auth-looking errors in a row stop the loop and open
        /// registration. Other errors retry after 5 seconds, or 1.5 seconds when transient or
        /// resuming.
        /// </summary>
        private static void StartPolling(DeviceRegistration registration)
        {
            if (_isPollingActive)
            {
                Logger.LogInfo("Polling", "Polling already active, skipping");
                return;
            }
            
            _cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _cancellationTokenSource.Token;
            _isPollingActive = true;
            _connectionStatus = "Polling";
            
            Logger.LogInfo("Application", "Starting command polling", $"Device Code: {registration.DeviceCode}");

            // Local to this loop. It is reset by any success or non-auth error, so only three auth
            // errors in a row stop polling. For example, auth, auth, timeout, auth leaves the
            // count at 1.
            int consecutiveAuthErrors = 0;
            const int maxAuthRetries = 3;
            
            Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Re-check registration in case it changed
                        var currentReg = _deviceManager!.GetDeviceRegistration();
                        if (currentReg == null || currentReg.DeviceCode != registration.DeviceCode)
                        {
                            Logger.LogWarning("Polling", "Registration not found or device code mismatch", "Stopping polling");
                            break;
                        }
                        
                        // Replaces the captured registration, so later passes and the TableId sync
                        // use the latest saved copy. The device code is unchanged, as checked
                        // above.
                        registration = currentReg; // Use latest registration
                        
                        Logger.LogInfo("Polling", "Checking for pending commands");
                        var response = await _apiClient!.GetPendingCommandsAsync(registration.DeviceCode, registration.DeviceIdentity);
                        
                        if (response.Success)
                        {
                            consecutiveAuthErrors = 0; // Reset error counter on success
                            
                            // Update registration if Table ID changed
                            if (response.Device != null && registration.TableId != response.Device.TableId)
                            {
                                Logger.LogInfo("Polling", "Table ID updated", $"Old: {registration.TableId ?? "null"}, New: {response.Device.TableId ?? "null"}");
                                registration.TableId = response.Device.TableId;
                                AgentRuntimeConfig.TableLinked = !string.IsNullOrWhiteSpace(response.Device.TableId);
                                _deviceManager.SaveDeviceRegistration(registration);
                            }
                            
                            if (response.Commands != null && response.Commands.Count > 0)
                            {
                                Logger.LogInfo("Polling", "===== COMMANDS RECEIVED VIA POLLING =====");
                                Logger.LogInfo("Polling", $"Command Count: {response.Commands.Count}");
                                
                                // Process all commands in queue
                                foreach (var command in response.Commands)
                                {
                                    Logger.LogInfo("Polling", "Processing command from queue", $"Action: {command.Action}, TableId: {command.TableId ?? "N/A"}");
                                    Logger.LogInfo("Polling", "Command Source", "Polling (Fallback)");
                                    ProcessCommand(command);
                                }
                                
                                Logger.LogInfo("Polling", "===== ALL COMMANDS PROCESSED =====");
                            }
                        }
                        else
                        {
                            // Check if it's an authentication error (invalid identity or device not found)
                            if (response.Error != null && 
                                (response.Error.Contains("Invalid device identity") || 
                                 response.Error.Contains("Device not found") ||
                                 response.Error.Contains("re-register")))
                            {
                                consecutiveAuthErrors++;
                                Logger.LogWarning("Polling", $"Authentication/Registration error ({consecutiveAuthErrors}/{maxAuthRetries})", response.Error);
                                
                                if (consecutiveAuthErrors >= maxAuthRetries)
                                {
                                    Logger.LogError("Polling", "Too many authentication errors - stopping polling", null, 
                                        $"Error: {response.Error}. Stopping polling and requesting re-registration.");
                                    
                                    // Stop polling
                                    _cancellationTokenSource?.Cancel();
                                    _cancellationTokenSource = null;
                                    _isPollingActive = false;

                                    _notifyIcon!.ShowBalloonTip(
                                        12000,
                                        "ObneNia PC Agent — Re-register required",
                                        "Invalid device identity. Right-click the tray icon → Register/Re-register Device, then register again with your venue URL.",
                                        ToolTipIcon.Warning);

                                    // The one-shot timer opens registration about 500 ms later. It is made and started
                                    // on the UI thread, whose message loop makes it tick. The polling loop has already
                                    // ended by then.
                                    UiSync.BeginOnUi(() =>
                                    {
                                        var timer = new System.Windows.Forms.Timer { Interval = 500 };
                                        timer.Tick += (s, e) =>
                                        {
                                            timer.Stop();
                                            timer.Dispose();
                                            Logger.LogInfo("Application", "Opening registration dialog due to device not found (via timer)");
                                            try
                                            {
                                                ShowRegistrationDialogInternal();
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.LogError("Application", "Failed to open registration dialog", ex);
                                                MessageBox.Show(
                                                    "Invalid device identity. Right-click the tray icon → Register/Re-register Device.\n\nError: " + ex.Message,
                                                    "ObneNia PC Agent — Re-register required",
                                                    MessageBoxButtons.OK,
                                                    MessageBoxIcon.Warning);
                                            }
                                        };
                                        timer.Start();
                                    });
                                    
                                    break; // Exit polling loop completely
                                }
                            }
                            else
                            {
                                // Reset counter for non-auth errors. Short retry if resuming or LAN/DNS flaked.
                                consecutiveAuthErrors = 0;
                                // For example, during the two minutes after a resume, or for an
                                // error containing "timed out", the retry waits 1.5 seconds. Any
                                // other failed response waits 5 seconds.
                                await System.Threading.Tasks.Task.Delay(
                                    InResumeFastRetryWindow() || IsTransientNetworkError(response.Error) ? 1500 : 5000,
                                    cancellationToken);
                                continue;
                            }
                        }
                        
                        // Normal pace between successful polls. The token lets a cancel end the
                        // wait early.
                        await System.Threading.Tasks.Task.Delay(
                            InResumeFastRetryWindow() ? 2000 : 5000,
                            cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.LogInfo("Polling", "Polling cancelled");
                        // Cancellation shows up here through the token passed to Task.Delay. A loop
                        // started since then has its own source, and its flag stays set.
                        if (_cancellationTokenSource == null || _cancellationTokenSource.Token == cancellationToken)
                            _isPollingActive = false;
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Polling", "Error in polling loop", ex);
                        // Unexpected exceptions wait the same way as failed responses: 1.5 seconds
                        // for transient wording or during the resume window, otherwise 5 seconds.
                        await System.Threading.Tasks.Task.Delay(
                            InResumeFastRetryWindow() || IsTransientNetworkError(ex.Message) ? 1500 : 5000,
                            cancellationToken);
                    }
                }
            }, cancellationToken);
        }
    }
}
