using PCController;
using Xunit;

namespace PCController.Tests;

/// <summary>The tray jobs behind the exit passcode, run as a user runs them, and the start-up migration.</summary>
public class GatedTrayTests
{
    /// <summary>
    /// Positions of the tray menu items as Ui.TrayMenu takes them. Reordering the menu means
    /// renumbering these.
    /// </summary>
    private const int Register = 0, Status = 1, StartWithWindows = 2, Branding = 3, Exit = 4;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from reset agent files and
    /// no registration or passcode carries over.
    /// </summary>
    public GatedTrayTests() => Repo.ResetAgentFiles();

    private static void EnterPasscode(string title, string passcode)
    {
        Ui.FocusWindow(title);
        Ui.Type(passcode, "Return");
    }

    private static void Dismiss(string title)
    {
        Ui.FocusWindow(title);
        Ui.Type("", "Return");
    }

    [Fact]
    public void ExitRefusesAWrongPasscodeThenExitsWithTheRightOneAndRecordsWhy()
    {
        using var server = new VenueServer();
        var device = server.RegisterAndSave("Bay 6", null);
        // The first agent is disposed when this block ends, before the second one starts and reads
        // the recorded exit.
        using (var agent = AppProcess.Agent(server.Url))
        {
            server.WaitForSocket(device.DeviceCode);

            Ui.TrayMenu(Exit);
            // A wrong passcode must bring up the invalid-passcode box and leave the agent running.
            EnterPasscode("ObneNia PC Agent — Exit", "1111");
            Dismiss("ObneNia PC Agent — Invalid Passcode");
            Assert.False(agent.Process.HasExited);

            Ui.TrayMenu(Exit);
            EnterPasscode("ObneNia PC Agent — Exit", VenueServer.ExitPasscode);
            agent.WaitForExit();
            // An accepted exit writes its reason and the relaunch-suppress file. It also caches
            // the passcode locally, as VerifyLocal shows.
            Assert.StartsWith("reason=manual_passcode", File.ReadAllText(AppPaths.LastExitTxt));
            Assert.True(File.Exists(AppPaths.SuppressRelaunchPath));
            Assert.True(PasscodeStore.VerifyLocal(VenueServer.ExitPasscode));
        }

        using var next = AppProcess.Agent(server.Url);
        // Searching from the "Previous AGENT_EXIT" line keeps an earlier reason line in the log
        // from passing the check.
        next.WaitForLog("Previous AGENT_EXIT");
        Assert.Contains("reason=manual_passcode", AppProcess.Log.Substring(AppProcess.Log.IndexOf("Previous AGENT_EXIT")));
    }

    [Fact]
    public void OfflineExitNeedsASyncedPasscodeAndAcceptsOnlyThatOne()
    {
        new DeviceManager().SaveDeviceRegistration(new Models.DeviceRegistration { DeviceCode = "PC-O", DeviceIdentity = "id", DeviceName = "Off" });
        // No VenueServer runs here, so the agent works from the saved registration alone.
        using var agent = AppProcess.Agent("http://127.0.0.1:9");
        agent.WaitForLog("Device registration found");

        // With no synced passcode there is nothing to check against offline, so even the right
        // passcode is refused.
        Ui.TrayMenu(Exit);
        EnterPasscode("ObneNia PC Agent — Exit", VenueServer.ExitPasscode);
        Dismiss("ObneNia PC Agent");
        Assert.False(agent.Process.HasExited);

        // Saving while the agent runs works because the check reads the store when the passcode is
        // entered.
        PasscodeStore.Save(StoreTests.SyncFor(VenueServer.ExitPasscode));
        Ui.TrayMenu(Exit);
        // Once a sync is cached, only its passcode passes.
        EnterPasscode("ObneNia PC Agent — Exit", "1111");
        Dismiss("ObneNia PC Agent");
        Assert.False(agent.Process.HasExited);

        Ui.TrayMenu(Exit);
        EnterPasscode("ObneNia PC Agent — Exit", VenueServer.ExitPasscode);
        agent.WaitForExit();
        Assert.Contains("Passcode accepted via local cache (offline)", AppProcess.Log);
    }

    [Fact]
    public void UnregisteredExitNeedsNoPasscode()
    {
        using var agent = AppProcess.Agent("http://127.0.0.1:9");
        // Escape on the registration dialog leaves the agent unregistered, and exit then asks for
        // no passcode.
        Ui.FocusWindow("ObneNia PC Agent — Register device");
        Ui.Type("", "Escape");

        Ui.TrayMenu(Exit);
        agent.WaitForExit();
        Assert.StartsWith("reason=manual_unregistered", File.ReadAllText(AppPaths.LastExitTxt));
    }

    [Fact]
    public void ReRegisterAsksThePasscodeThenRegistersTheSameDeviceAgain()
    {
        using var server = new VenueServer();
        var device = server.RegisterAndSave("Bay 8", null);
        using var agent = AppProcess.Agent(server.Url);
        agent.WaitForLog("Device registration found");

        Ui.TrayMenu(Register);
        EnterPasscode("ObneNia PC Agent Registration - Passcode Required", VenueServer.ExitPasscode);
        Ui.FocusWindow("ObneNia PC Agent — Register device");
        // The two tabs move focus to the field that takes the enrollment token.
        Ui.Type("", "Tab Tab");
        Ui.Type(VenueServer.EnrollmentToken, "Return");

        // Re-registering keeps the device code but gets a new identity, and that identity must
        // match the one the server now holds.
        Repo.WaitFor(() => new DeviceManager().GetDeviceRegistration()?.DeviceIdentity != device.DeviceIdentity, "the new identity");
        var saved = new DeviceManager().GetDeviceRegistration()!;
        Assert.Equal(device.DeviceCode, saved.DeviceCode);
        Assert.Equal(saved.DeviceIdentity, (string?)server.Device(device.DeviceCode)!["deviceIdentity"]);
    }

    [Fact]
    public void StatusShowsTheDialog()
    {
        new DeviceManager().SaveDeviceRegistration(new Models.DeviceRegistration { DeviceCode = "PC-S", DeviceIdentity = "id", DeviceName = "Stat" });
        using var agent = AppProcess.Agent("http://127.0.0.1:9");
        agent.WaitForLog("Device registration found");

        Ui.TrayMenu(Status);
        Dismiss("ObneNia PC Agent Status");
        Assert.Contains("Showing status dialog", AppProcess.Log);
    }

    [Fact]
    public void StartWithWindowsTogglesTheMachineRunValueBehindThePasscode()
    {
        new DeviceManager().SaveDeviceRegistration(new Models.DeviceRegistration { DeviceCode = "PC-W", DeviceIdentity = "id", DeviceName = "Win" });
        PasscodeStore.Save(StoreTests.SyncFor(VenueServer.ExitPasscode));
        using var agent = AppProcess.Agent("http://127.0.0.1:9");
        agent.WaitForLog("Device registration found");
        // After the reset the Run value is absent. Each toggle asks for the passcode and flips it.
        Assert.False(AutostartHelper.IsEnabled());

        Ui.TrayMenu(StartWithWindows);
        EnterPasscode("ObneNia PC Agent — Start with Windows", VenueServer.ExitPasscode);
        agent.WaitForLog("Start with Windows enabled");
        Assert.True(AutostartHelper.IsEnabled());

        Ui.TrayMenu(StartWithWindows);
        EnterPasscode("ObneNia PC Agent — Start with Windows", VenueServer.ExitPasscode);
        agent.WaitForLog("Start with Windows disabled");
        Assert.False(AutostartHelper.IsEnabled());
    }

    [Fact]
    public void BrandingPresetIsSavedAndTheOpenLockReloadsIt()
    {
        using var server = new VenueServer();
        var device = server.RegisterAndSave("Bay 1", null);
        using var agent = AppProcess.Agent(server.Url);
        server.WaitForSocket(device.DeviceCode);

        Ui.TrayMenu(Branding);
        EnterPasscode("ObneNia PC Agent — Lock branding", VenueServer.ExitPasscode);
        var form = Ui.FocusWindow("ObneNia PC Agent — Lock screen branding");
        server.Control(device.DeviceCode, new { action = "lock", lockKind = "pause" });
        agent.WaitForLog("PC ACCESS BLOCKED");
        // The lock screen gets a second to draw before the plain pixel is sampled. The wallpaper
        // must later change that pixel.
        Thread.Sleep(1000);
        var plain = Ui.PixelAt(40, 400);

        // The lock covers the screen; the staff member brings the open dialog back to the front.
        Ui.Run("xdotool", $"windowraise {form}");
        // The click points are offsets from the form's top-left, so they depend on the form's
        // layout, not on where it opens.
        var origin = Ui.Run("xdotool", $"getwindowgeometry --shell {form}").Split('\n')
            .Where(l => l.StartsWith("X=") || l.StartsWith("Y=")).Select(l => int.Parse(l.Substring(2))).ToArray();
        Ui.Run("xdotool", $"mousemove {origin[0] + 278} {origin[1] + 245} sleep 0.3 click 1 sleep 1");
        Repo.WaitFor(() => File.Exists(AppPaths.LockWallpaperPath), "the saved wallpaper");
        Ui.Run("xdotool", $"mousemove {origin[0] + 76} {origin[1] + 596} sleep 0.3 click 1");
        agent.WaitForLog("Lock branding updated");
        // The open lock picks up the new branding without a re-lock, and the sampled pixel changes
        // once it does.
        Repo.WaitFor(() => Ui.PixelAt(40, 400) != plain, "the lock screen to show the wallpaper", 20);
    }

    [Fact]
    public void StartUpMovesAPlaintextIdentityIntoTheVaultAndShredsTheKey()
    {
        // Start-up must move the plaintext identity into the vault and drop the API key from
        // config.json.
        File.WriteAllText(AppPaths.DeviceJson, "{\"deviceCode\":\"PC-M\",\"deviceIdentity\":\"plain-id\",\"deviceName\":\"Mig\",\"tableId\":null}");
        File.WriteAllText(AppPaths.ConfigJson, "{\"ApiUrl\":\"http://127.0.0.1:9\",\"ApiKey\":\"leaked\"}");
        using var agent = AppProcess.Agent();
        agent.WaitForLog("Device registration found");

        Assert.DoesNotContain("plain-id", File.ReadAllText(AppPaths.DeviceJson));
        Assert.Equal("plain-id", new DeviceManager().GetDeviceRegistration()!.DeviceIdentity);
        Assert.DoesNotContain("ApiKey", File.ReadAllText(AppPaths.ConfigJson));
    }
}
