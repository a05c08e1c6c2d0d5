/*
 * Gates an uninstall on the venue's exit passcode and reports the result only through Main's exit
 * code. 0 lets the uninstall go on, and 2 to 7 stop it. Main finds the agent's files under
 * ProgramData, or else under roaming AppData. It reads the API URL from config.json and the device
 * code and identity from device.json or the DPAPI-protected vault copy, then asks for the passcode
 * with PasscodeForm. With a URL it posts the passcode to the server and caches any passcodeSync
 * reply; with no URL, a 5xx reply or a thrown request, it falls back to VerifyLocalPasscode
 * against passcode-sync.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace GarvoVel;

static class Program
{
    /// <summary>
    /// Folder name used under both the machine-wide ProgramData root and the per-user roaming
    /// AppData root.
    /// </summary>
    private const string AppFolder = "SyteRa";

    /// <summary>
    /// WinForms dialogs such as PasscodeForm and MessageBox need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        string commonDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AppFolder
        );

        string configPath      = Path.Combine(commonDir, "config.json");
        string devicePath      = Path.Combine(commonDir, "device.json");
        string vaultDevicePath = Path.Combine(commonDir, "vault", "device.dat");
        string syncPath        = Path.Combine(commonDir, "passcode-sync.json");

        // Fall back to the legacy roaming folder
        if (!File.Exists(configPath))
        {
            string roamingDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppFolder
            );
            // The roaming root is used only when ProgramData has no config.json and roaming has
            // one. All four paths then switch together, so device, vault and sync files come from
            // the same root as the config.
            if (File.Exists(Path.Combine(roamingDir, "config.json")))
            {
                configPath      = Path.Combine(roamingDir, "config.json");
                devicePath      = Path.Combine(roamingDir, "device.json");
                vaultDevicePath = Path.Combine(roamingDir, "vault", "device.dat");
                syncPath        = Path.Combine(roamingDir, "passcode-sync.json");
            }
        }

        // Returns 2 only when none of the four files exists. Any single one, for example just
        // passcode-sync.json, is enough to continue.
        if (!File.Exists(configPath) && !File.Exists(syncPath) && !File.Exists(devicePath) && !File.Exists(vaultDevicePath))
        {
            MessageBox.Show(
                "Cannot uninstall: venue config is missing.\n\n" +
                "Repair registration or contact staff.\n" +
                "Emergency: admin can remove Program Files after documented recovery (reinstall wipe / Deep Freeze thaw).",
                "ObneNia PC Agent Uninstall",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            return 2;
        }

        string? apiUrl = null;
        try
        {
            if (File.Exists(configPath))
            {
                var cfgJson = File.ReadAllText(configPath);
                var dict    = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(cfgJson);
                // A missing ApiUrl key or a JSON null leaves apiUrl null, which later sends the
                // flow to the offline check.
                dict?.TryGetValue("ApiUrl", out apiUrl);
            }
        }
        catch
        {
            // Any read or parse error, such as an entry whose value is a nested object, aborts
            // with 3 rather than falling back to offline mode.
            MessageBox.Show(
                "Cannot read config.json. Aborting uninstall.",
                "ObneNia PC Agent Uninstall",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            return 3;
        }

        string? deviceCode = null;
        string? deviceIdentity = null;
        // device.json is read first, and the vault copy is consulted only when it yields no
        // identity.
        TryReadDevice(devicePath, out deviceCode, out deviceIdentity);
        if (string.IsNullOrEmpty(deviceIdentity))
        {
            string? fileDeviceCode = deviceCode;
            // This call overwrites both outputs, so the file's code is saved first and restored
            // when the vault gives no code. Example: device.json has code "X" but no identity and
            // the vault file is absent, so the request carries code "X" and no identity.
            TryReadDeviceFromVault(vaultDevicePath, out deviceCode, out deviceIdentity);
            if (string.IsNullOrEmpty(deviceCode))
            {
                deviceCode = fileDeviceCode;
            }
        }

        using PasscodeForm passcodeForm = new PasscodeForm();
        // The buttons carry DialogResult values, so OK comes from Uninstall or Enter. Anything
        // else, including closing the window, returns 5.
        if (passcodeForm.ShowDialog() != DialogResult.OK)
        {
            return 5; // user cancelled
        }

        // Read while the form is still alive, because the using declaration disposes it only when
        // Main ends.
        string passcode = passcodeForm.Passcode;
        if (string.IsNullOrEmpty(passcode))
        {
            return 5;
        }

        // Without a server URL the cached hash is the only check: 0 on a match, 4 otherwise.
        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            if (VerifyLocalPasscode(syncPath, passcode))
            {
                return 0;
            }
            MessageBox.Show(
                "Venue URL missing and offline passcode sync failed.\n\nUninstall aborted.",
                "ObneNia PC Agent Uninstall",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            return 4;
        }

        try
        {
            using HttpClient http = new()
            {
                Timeout = TimeSpan.FromSeconds(20)
            };

            // uninstallRecovery is true when either code or identity is missing, and only the
            // fields present are added. With code "X" and no identity, the body holds passcode,
            // uninstallRecovery true and deviceCode "X".
            Dictionary<string, object?> reqPayload = new()
            {
                ["passcode"] = passcode,
                ["uninstallRecovery"] = string.IsNullOrEmpty(deviceCode) || string.IsNullOrEmpty(deviceIdentity)
            };
            if (!string.IsNullOrEmpty(deviceCode))
            {
                reqPayload["deviceCode"] = deviceCode;
            }
            if (!string.IsNullOrEmpty(deviceIdentity))
            {
                reqPayload["deviceIdentity"] = deviceIdentity;
            }

            // The trailing slash is trimmed so a base URL with or without a final '/' yields a
            // single '/' before "api".
            string url = apiUrl!.TrimEnd('/') + "/api/pc-devices/validate-exit-passcode";
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(reqPayload),
                    Encoding.UTF8,
                    "application/json"
                )
            };

            using HttpResponseMessage resp = http.Send(req);
            // Read synchronously because Main is not async; both the success and the error
            // branches need the body.
            string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            if (resp.IsSuccessStatusCode)
            {
                // Refreshing the cache lets a later uninstall pass offline with the same passcode.
                // A parse or write failure here does not change the result of 0.
                try
                {
                    var jo = Newtonsoft.Json.Linq.JObject.Parse(body);
                    if (jo["passcodeSync"] is Newtonsoft.Json.Linq.JObject sync)
                    {
                        File.WriteAllText(syncPath, sync.ToString(Newtonsoft.Json.Formatting.None));
                    }
                }
                catch
                {
                    /* ignore cache write errors */
                }
                return 0;
            }

            string msg = "Invalid passcode or server rejected uninstall.";
            try
            {
                var jo = Newtonsoft.Json.Linq.JObject.Parse(body);
                // The server's "error" text replaces the default message when present.
                msg = jo["error"]?.ToString() ?? msg;
            }
            catch { }

            // Server-side failures are treated like an outage and can still pass through the
            // cached hash; 6 when that check fails.
            if ((int)resp.StatusCode >= 500 || (int)resp.StatusCode == 0)
            {
                if (VerifyLocalPasscode(syncPath, passcode))
                {
                    return 0;
                }
                MessageBox.Show(
                    "Server unreachable and no local passcode sync is available.\n\nUninstall aborted.",
                    "ObneNia PC Agent Uninstall",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return 6;
            }

            // A 401 shows the server's message and returns 7.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                MessageBox.Show(msg, "ObneNia PC Agent Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 7;
            }

            // Any other non-success status below 500, such as 400 or 403, ends the same way.
            MessageBox.Show(msg, "ObneNia PC Agent Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 7;
        }
        catch (Exception ex)
        {
            // Send throws on the 20 s timeout and on connection failures, so these also reach the
            // offline check; the exception text is shown when that check fails.
            if (VerifyLocalPasscode(syncPath, passcode))
            {
                return 0;
            }
            MessageBox.Show(
                "Cannot reach venue server and offline passcode verify failed.\n\n" + ex.Message,
                "ObneNia PC Agent Uninstall",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            return 6;
        }
    }

    /// <summary>
    /// Both outputs start null, so a missing or unparsable file leaves the caller with nothing
    /// rather than partial values.
    /// </summary>
    private static void TryReadDevice(string devicePath, out string? deviceCode, out string? deviceIdentity)
    {
        deviceCode = null;
        deviceIdentity = null;
        if (!File.Exists(devicePath))
        {
            return;
        }
        try
        {
            var jo = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(devicePath));
            deviceCode     = jo["deviceCode"]?.ToString();
            deviceIdentity = jo["deviceIdentity"]?.ToString();
            // A whitespace identity becomes null so the caller's IsNullOrEmpty check treats it as
            // absent and tries the vault.
            if (string.IsNullOrWhiteSpace(deviceIdentity))
            {
                deviceIdentity = null;
            }
        }
        catch
        {
            /* ignore */
        }
    }

    private static void TryReadDeviceFromVault(string vaultDevicePath, out string? deviceCode, out string? deviceIdentity)
    {
        deviceCode = null;
        deviceIdentity = null;
        if (!File.Exists(vaultDevicePath))
        {
            return;
        }
        try
        {
            byte[] cipher = File.ReadAllBytes(vaultDevicePath);
            // Machine-scope DPAPI with no extra entropy, so the blob decrypts under any account on
            // this machine but not on another. A failure lands in the outer catch and leaves both
            // outputs null.
            byte[] plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.LocalMachine);
            try
            {
                var jo = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(plain));
                deviceCode = jo["deviceCode"]?.ToString();
                deviceIdentity = jo["deviceIdentity"]?.ToString();
                if (string.IsNullOrWhiteSpace(deviceIdentity))
                {
                    deviceIdentity = null;
                }
            }
            finally
            {
                // The decrypted bytes are zeroed after parsing, whether or not parsing succeeded.
                Array.Clear(plain, 0, plain.Length);
            }
        }
        catch
        {
            /* ignore */
        }
    }

    private static bool VerifyLocalPasscode(string path, string passcode)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            string raw = File.ReadAllText(path);
            Newtonsoft.Json.Linq.JObject jo = Newtonsoft.Json.Linq.JObject.Parse(raw);
            string? salt = jo["salt"]?.ToString();
            string? expected = jo["passcodeHash"]?.ToString();
            // A cache missing either field can never match.
            if (string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(expected))
            {
                return false;
            }
            using SHA256 sha = SHA256.Create();
            // The NUL separator makes salt "a" with passcode "b12" hash differently from salt "ab"
            // with "12". PasscodeStore.VerifyLocal in the agent builds the same string.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(salt + "\0" + passcode);
            // ToHexString yields uppercase, which is lowered here. The comparison also ignores
            // case, so a stored hash in either case matches.
            string hex = Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
            return string.Equals(hex, expected, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any I/O or JSON error counts as a failed check.
            return false;
        }
    }
}

/// <summary>
/// Simple dark-themed passcode prompt.
/// </summary>
sealed class PasscodeForm : Form
{
    private readonly TextBox _passcodeBox;
    /// <summary>
    /// Read after the dialog closes; the box is not cleared on cancel.
    /// </summary>
    public string Passcode => _passcodeBox.Text;

    public PasscodeForm()
    {
        Text = "ObneNia PC Agent — Uninstall";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(400, 160);
        BackColor = System.Drawing.Color.FromArgb(15, 10, 26);
        ForeColor = System.Drawing.Color.White;
        Font = new System.Drawing.Font("Segoe UI", 10f);

        Label prompt = new()
        {
            Text = "Enter the PC Exit Passcode to uninstall:",
            AutoSize = false,
            Location = new System.Drawing.Point(20, 20),
            Size = new System.Drawing.Size(360, 28),
            ForeColor = System.Drawing.Color.FromArgb(200, 190, 220)
        };
        Controls.Add(prompt);

        // MaxLength caps entry at 32 characters, and the text is masked with the system password
        // character.
        _passcodeBox = new TextBox
        {
            Location = new System.Drawing.Point(20, 56),
            Size = new System.Drawing.Size(360, 28),
            UseSystemPasswordChar = true,
            MaxLength = 32
        };
        Controls.Add(_passcodeBox);

        Button ok = new()
        {
            Text = "Uninstall",
            DialogResult = DialogResult.OK,
            Location = new System.Drawing.Point(200, 110),
            Size = new System.Drawing.Size(90, 32),
            BackColor = System.Drawing.Color.FromArgb(124, 58, 237),
            ForeColor = System.Drawing.Color.White,
            FlatStyle = FlatStyle.Flat
        };
        Button cancel = new()
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new System.Drawing.Point(290, 110),
            Size = new System.Drawing.Size(90, 32),
            FlatStyle = FlatStyle.Flat,
            ForeColor = System.Drawing.Color.White
        };
        Controls.Add(ok);
        Controls.Add(cancel);
        // Enter triggers Uninstall and Escape triggers Cancel.
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
