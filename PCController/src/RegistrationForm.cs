using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using PCController.Models;

namespace PCController;

/// <summary>
/// Registers this PC at the venue server: venue URL, API key or enrollment token, device name.
/// </summary>
public sealed class RegistrationForm : Form
{
    private readonly DeviceManager _deviceManager;
    private readonly ApiClient? _apiClient;
    private readonly string _configuredUrl;
    private readonly TextBox _urlBox;
    private readonly TextBox _apiKeyBox;
    private readonly TextBox _tokenBox;
    private readonly TextBox _nameBox;
    private readonly Button _registerButton;
    private readonly Label _statusLabel;
    private DeviceRegistration? _registration;

    public RegistrationForm(DeviceManager deviceManager, ApiClient? apiClient)
    {
        _deviceManager = deviceManager;
        _apiClient = apiClient;
        // Read once here; RegisterAsync compares the typed URL against this value.
        _configuredUrl = ReadConfiguredUrl();
        var existing = deviceManager.GetDeviceRegistration();

        Text = "ObneNia PC Agent — Register device";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 370);
        BrandTheme.ApplyForm(this);
        Paint += (_, e) => BrandTheme.PaintGradientBackground(e, ClientRectangle);

        _urlBox = AddField("Venue URL", 16, _configuredUrl);
        _apiKeyBox = AddField("API key", 76, "");
        _apiKeyBox.UseSystemPasswordChar = true;
        _tokenBox = AddField("Enrollment token", 136, "");
        _tokenBox.UseSystemPasswordChar = true;
        // Prefilled with the saved name, or with the machine name when there is none.
        _nameBox = AddField("Device name", 196,
            string.IsNullOrWhiteSpace(existing?.DeviceName) ? Environment.MachineName : existing!.DeviceName);

        _statusLabel = new Label { AutoSize = false, Location = new Point(20, 256), Size = new Size(420, 50) };
        BrandTheme.StyleLabel(_statusLabel, secondary: true);
        Controls.Add(_statusLabel);

        _registerButton = new Button { Text = "Register", Location = new Point(250, 318), Size = new Size(90, 32) };
        BrandTheme.StylePrimaryButton(_registerButton);
        // RegisterAsync catches its own exceptions, so none escape this async handler.
        _registerButton.Click += async (_, _) => await RegisterAsync();
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(350, 318), Size = new Size(90, 32) };
        BrandTheme.StyleSecondaryButton(cancel);
        Controls.Add(_registerButton);
        Controls.Add(cancel);
        AcceptButton = _registerButton;
        CancelButton = cancel;
    }

    public DeviceRegistration? GetRegistration() => _registration;

    private TextBox AddField(string caption, int top, string value)
    {
        var label = new Label { Text = caption, AutoSize = true, Location = new Point(20, top) };
        BrandTheme.StyleLabel(label);
        var box = new TextBox { Text = value, Location = new Point(20, top + 22), Size = new Size(420, 26) };
        BrandTheme.StyleTextBox(box);
        Controls.Add(label);
        Controls.Add(box);
        return box;
    }

    private static string ReadConfiguredUrl()
    {
        try
        {
            if (!File.Exists(AppPaths.ConfigJson))
                return "";
            var config = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(AppPaths.ConfigJson));
            return config != null && config.TryGetValue("ApiUrl", out var url) ? url ?? "" : "";
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(RegistrationForm), "Could not read config.json", ex.Message);
            return "";
        }
    }

    private void SetStatus(string message, bool ok)
    {
        _statusLabel.Text = message;
        _statusLabel.ForeColor = ok ? BrandTheme.Ok : BrandTheme.Err;
    }

    private async System.Threading.Tasks.Task RegisterAsync()
    {
        // Trailing slashes are trimmed so that a URL typed with one matches the configured URL in
        // the comparison below.
        var url = _urlBox.Text.Trim().TrimEnd('/');
        var apiKey = _apiKeyBox.Text.Trim();
        var token = _tokenBox.Text.Trim();
        var name = _nameBox.Text.Trim();
        if (url.Length == 0)
        {
            SetStatus("Enter the venue URL.", ok: false);
            _urlBox.Focus();
            return;
        }
        if (name.Length == 0)
        {
            SetStatus("Enter a device name.", ok: false);
            _nameBox.Focus();
            return;
        }

        // The existing client is reused only for the configured URL with no new key and no token;
        // otherwise a new client is built, with a null key when the key box is empty.
        var client = _apiClient != null && url == _configuredUrl.Trim().TrimEnd('/') && apiKey.Length == 0 && token.Length == 0
            ? _apiClient
            : new ApiClient(url, apiKey.Length > 0 ? apiKey : null);
        client.SetEnrollmentToken(token);

        // Disabled so a second Enter cannot start a parallel registration while the first is
        // awaiting the server.
        _registerButton.Enabled = false;
        try
        {
            SetStatus("Checking the venue server…", ok: true);
            var health = await client.HealthCheckAsync();
            if (!health.Success)
            {
                SetStatus(health.Error ?? "Health check failed", ok: false);
                return;
            }

            SetStatus("Registering…", ok: true);
            var existing = _deviceManager.GetDeviceRegistration();
            // With no saved registration, all three values are null; otherwise the saved code and
            // identity go to the server, the identity in both of the last two arguments.
            var result = await client.RegisterDeviceAsync(name, existing?.DeviceCode, existing?.DeviceIdentity, existing?.DeviceIdentity);
            if (!result.Success || result.Device == null)
            {
                SetStatus(result.Error ?? "Registration failed", ok: false);
                return;
            }

            // The registration is saved before config.json is rewritten; config.json then holds
            // only ApiUrl, any other keys are dropped, and the API key is never written there.
            _deviceManager.SaveDeviceRegistration(result.Device);
            File.WriteAllText(AppPaths.ConfigJson, JsonConvert.SerializeObject(new { ApiUrl = url }, Formatting.Indented));
            Program.ApplyServerConfig(url, apiKey);
            _registration = result.Device;
            Logger.LogInfo(nameof(RegistrationForm), "Device registered", $"Code: {result.Device.DeviceCode}, API: {url}");
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Logger.LogError(nameof(RegistrationForm), "Registration failed", ex);
            SetStatus(ex.Message, ok: false);
        }
        finally
        {
            // The form may have been closed while the awaits were pending, so the button is
            // touched only if it still exists.
            if (!IsDisposed)
                _registerButton.Enabled = true;
        }
    }
}
