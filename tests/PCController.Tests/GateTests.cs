using Newtonsoft.Json;
using PCController;
using Xunit;

namespace PCController.Tests;

/// <summary>The uninstall gate started as a program on the agent's files, one exit code a case.</summary>
public class GateTests
{
    /// <summary>
    /// Fresh agent files each time, so no registration, passcode or config is left over from
    /// another test.
    /// </summary>
    public GateTests() => Repo.ResetAgentFiles();

    /// <summary>Types the passcode (or presses the keys), dismisses a message box, returns the exit code.</summary>
    private static int RunGate(string passcode, string keys = "Return", bool expectMessage = false)
    {
        using var gate = AppProcess.Gate();
        Ui.FocusWindow("ObneNia PC Agent — Uninstall");
        Ui.Type(passcode, keys);
        if (expectMessage)
        {
            Ui.FocusWindow("ObneNia PC Agent Uninstall");
            Ui.Type("", "Return");
        }
        return gate.WaitForExit();
    }

    [Fact]
    public void OnlineTheServerDecidesAndAnAcceptedPasscodeIsCached()
    {
        using var server = new VenueServer();
        server.RegisterAndSave("Bay 2", null);

        // Online, a wrong passcode exits with 7 after a message, and a rejected passcode writes no
        // sync file; Escape and an empty passcode both exit with 5; the right passcode exits with
        // 0.
        Assert.Equal(7, RunGate("1111", expectMessage: true));
        Assert.False(File.Exists(PasscodeStore.SyncPath));
        Assert.Equal(5, RunGate("", "Escape"));
        Assert.Equal(5, RunGate(""));
        Assert.Equal(0, RunGate(VenueServer.ExitPasscode));
        Assert.True(PasscodeStore.VerifyLocal(VenueServer.ExitPasscode));
    }

    [Fact]
    public void OfflineOnlyTheAgentsSyncedPasscodePasses()
    {
        using (var gate = AppProcess.Gate())
        {
            Ui.FocusWindow("ObneNia PC Agent Uninstall");
            Ui.Type("", "Return");
            // With no registration at all, the gate shows a message and exits with 2.
            Assert.Equal(2, gate.WaitForExit());
        }

        new DeviceManager().SaveDeviceRegistration(new Models.DeviceRegistration { DeviceCode = "PC-G", DeviceIdentity = "id", DeviceName = "Gate" });
        PasscodeStore.Save(StoreTests.SyncFor(VenueServer.ExitPasscode));
        File.WriteAllText(AppPaths.ConfigJson, JsonConvert.SerializeObject(new { ApiUrl = "http://127.0.0.1:9" }));
        // With the server unreachable, a wrong passcode exits with 6, and only the synced passcode
        // gives 0.
        Assert.Equal(6, RunGate("1111", expectMessage: true));
        Assert.Equal(0, RunGate(VenueServer.ExitPasscode));

        File.WriteAllText(AppPaths.ConfigJson, "{}");
        // With no ApiUrl configured, a wrong passcode exits with 4 instead.
        Assert.Equal(4, RunGate("1111", expectMessage: true));
        Assert.Equal(0, RunGate(VenueServer.ExitPasscode));
    }
}
