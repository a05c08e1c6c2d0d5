using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using PCController;
using Xunit;

namespace PCController.Tests;

/// <summary>The agent started as a program, commanded through the venue server's stand-in.</summary>
public class AgentServerTests
{
    /// <summary>
    /// Each test starts from fresh agent files, so registration and lock state never carry over
    /// between tests.
    /// </summary>
    public AgentServerTests() => Repo.ResetAgentFiles();

    private static LockStateStore.State LockState => LockStateStore.Load();

    public static string QrPng()
    {
        // A 64x64 PNG with one black square, sent as base64 as the lock's QR image.
        using var bitmap = new Bitmap(64, 64);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            g.FillRectangle(Brushes.Black, 8, 8, 20, 20);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return Convert.ToBase64String(stream.ToArray());
    }

    [Fact]
    public void RegistrationDialogRefusesAnEmptyUrlThenRegistersAndConnects()
    {
        using var server = new VenueServer();
        using var agent = AppProcess.Agent();
        Ui.FocusWindow("ObneNia PC Agent — Register device");

        // Return with the URL box empty must leave the dialog open and register nothing on the
        // server.
        Ui.Type("", "Return");
        Thread.Sleep(1500);
        Assert.NotNull(Ui.FindWindow("ObneNia PC Agent — Register device"));
        Assert.Empty(server.Call("GET", "/api/pc-devices")["devices"]!);

        // The two Tabs move focus past the API key box into the token box.
        Ui.Type(server.Url, "Tab Tab");
        Ui.Type(VenueServer.EnrollmentToken, "Return");

        // Success is judged from the saved registration; the device code read from it is then used
        // to wait for the socket.
        Repo.WaitFor(() => new DeviceManager().GetDeviceRegistration() != null, "the saved registration");
        var code = new DeviceManager().GetDeviceRegistration()!.DeviceCode;
        server.WaitForSocket(code);
        Assert.Contains(server.Url, File.ReadAllText(AppPaths.ConfigJson));
        Assert.Null(Ui.FindWindow("ObneNia PC Agent — Register device"));
    }

    [Fact]
    public void BootLocksALinkedDeviceBeforeAnyServerContactAndLeavesARelayUnlocked()
    {
        var manager = new DeviceManager();
        manager.SaveDeviceRegistration(new Models.DeviceRegistration { DeviceCode = "PC-B", DeviceIdentity = "id", DeviceName = "Bay 2", TableId = "T2" });
        // No server answers at this address, so the boot lock has to happen with no server contact
        // at all.
        using (var agent = AppProcess.Agent("http://127.0.0.1:9"))
        {
            agent.WaitForLog("Body: Waiting for server…");
            Repo.WaitFor(() => LockState.LastAppliedAction == "boot", "the boot lock state");
            Assert.Equal("locked", LockState.Desired);
        }

        Repo.ResetAgentFiles();
        // A null TableId makes the device a relay: it boots unlocked and never builds the blocking
        // screen.
        manager.SaveDeviceRegistration(new Models.DeviceRegistration { DeviceCode = "PC-R", DeviceIdentity = "id", DeviceName = "Relay", TableId = null });
        using (var agent = AppProcess.Agent("http://127.0.0.1:9"))
        {
            Repo.WaitFor(() => LockState.LastAppliedAction == "boot-relay", "the relay's boot state");
            Assert.Equal("unlocked", LockState.Desired);
            Assert.DoesNotContain("Initialized blocking screen", AppProcess.Log);
        }
    }

    [Fact]
    public void LockShowsTheServersTextsAndQrThenUnlockClearsIt()
    {
        using var server = new VenueServer();
        var device = server.RegisterAndSave("Bay 7", "T7");
        using var agent = AppProcess.Agent(server.Url);
        server.WaitForSocket(device.DeviceCode);

        server.Control(device.DeviceCode, new
        {
            action = "lock", tableName = "Table 7", lockTitle = "Closed now", lockMessage = "See the counter",
            qrHint = "Scan to pay", qrCodeBase64 = QrPng(), lockKind = "end"
        });
        agent.WaitForLog("Message updated: Closed now, Identity: Table 7, Body: See the counter");
        agent.WaitForLog("QR code updated successfully");
        agent.WaitForLog("Post-lock monitor-off scheduled");
        Assert.Equal("locked", LockState.Desired);

        // Alt+F4 is refused, and the overlay still comes back above a window raised over it.
        string Stack() => Ui.Run("xwininfo", "-root -children");
        // The overlay is the unnamed full-screen 1280x800 window; the trailing space stops one
        // window id from matching the start of a longer one in Contains and IndexOf.
        var overlay = Regex.Match(Stack(), @"(0x[0-9a-f]+) \(has no name\): \(\)\s+1280x800\+0\+0").Groups[1].Value + " ";
        var panel = Regex.Match(Stack(), @"(0x[0-9a-f]+) ""panel""").Groups[1].Value + " ";
        // The close request must be ignored by the overlay.
        Ui.RequestClose(Convert.ToInt64(overlay.Trim(), 16));
        Thread.Sleep(2000);
        Ui.Run("xdotool", "windowraise " + Convert.ToInt64(panel.Trim(), 16));
        // The test reads an earlier position in the xwininfo listing as higher in the stack.
        Repo.WaitFor(() => Stack() is var stack && stack.Contains(overlay) && stack.IndexOf(overlay) < stack.IndexOf(panel), "the overlay back on top", 15);

        server.Control(device.DeviceCode, new { action = "unlock" });
        agent.WaitForLog("PC ACCESS UNBLOCKED");
        agent.WaitForLog("Post-lock close cancelled");
        Assert.Equal(("unlocked", "unlock"), (LockState.Desired, LockState.LastAppliedAction));
    }

    [Fact]
    public void PollingCarriesCommandsAndTableLinksThenIdentityErrorsReopenRegistration()
    {
        // With no socket, commands and table links can only reach the agent through polling.
        using var server = new VenueServer(socket: false);
        var device = server.RegisterAndSave("Bay 5", null);
        using var agent = AppProcess.Agent(server.Url);
        agent.WaitForLog("Starting command polling");

        server.Call("POST", $"/api/pc-devices/{device.DeviceCode}/table", new { tableId = "T5" });
        Repo.WaitFor(() => new DeviceManager().GetDeviceRegistration()?.TableId == "T5", "the polled table link");
        server.Control(device.DeviceCode, new { action = "lock", lockTitle = "Polled lock" });
        agent.WaitForLog("Message updated: Polled lock");

        // Deleting the device makes its requests fail; the third failure has to reopen
        // registration.
        server.Call("DELETE", $"/api/pc-devices/{device.DeviceCode}?deviceIdentity={device.DeviceIdentity}");
        agent.WaitForLog("Authentication/Registration error (3/3)");
        agent.WaitForLog("Opening registration dialog due to device not found");
        Ui.FocusWindow("ObneNia PC Agent — Register device");
    }

    [Fact]
    public void HeartbeatReportsLockStateAndFingerprintAndAppliesHibernateAfterLock()
    {
        using var server = new VenueServer(hibernateAfterLock: true);
        var device = server.RegisterAndSave("Bay 3", "T3");
        using var agent = AppProcess.Agent(server.Url);

        JToken? beat = null;
        // The heartbeat is assigned inside the lambda so the asserts read the same one that ended
        // the wait.
        Repo.WaitFor(() => (beat = server.Device(device.DeviceCode)?["lastHeartbeat"])?.Type == JTokenType.Object, "a heartbeat");
        Assert.True((bool)beat!["locked"]!);
        Assert.Equal("boot", (string?)beat["lastAppliedAction"]);
        // Test and agent run on the same machine, so both compute the same fingerprint.
        Assert.Equal(HardwareFingerprint.Get(), (string?)beat["hardwareFingerprint"]);
        Assert.True(((JObject)beat).ContainsKey("macAddress") && ((JObject)beat).ContainsKey("localIp"));

        server.Control(device.DeviceCode, new { action = "lock" });
        agent.WaitForLog("Post-lock hibernate scheduled");
    }

    [Fact]
    public void TableLinkFromTheSocketIsSavedAndUnlinkingClearsIt()
    {
        using var server = new VenueServer();
        var device = server.RegisterAndSave("Bay 9", null);
        using var agent = AppProcess.Agent(server.Url);
        server.WaitForSocket(device.DeviceCode);

        server.Call("POST", $"/api/pc-devices/{device.DeviceCode}/table", new { tableId = "T9" });
        Repo.WaitFor(() => new DeviceManager().GetDeviceRegistration()?.TableId == "T9", "the table link");
        // A null tableId unlinks the device.
        server.Call("POST", $"/api/pc-devices/{device.DeviceCode}/table", new { tableId = (string?)null });
        Repo.WaitFor(() => new DeviceManager().GetDeviceRegistration()?.TableId == null, "the table unlink");
    }
}
