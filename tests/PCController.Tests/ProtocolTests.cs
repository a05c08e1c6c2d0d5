using System.Collections.Concurrent;
using System.Reflection;
using PCController;
using PCController.Models;
using Xunit;

namespace PCController.Tests;

/// <summary>ApiClient and WebSocketClient against the stand-in, and the command rules Program applies.</summary>
public class ProtocolTests
{
    public ProtocolTests() => Repo.ResetAgentFiles();

    [Fact]
    public void ApiClientChecksHealthQueuesAControlCommandAndDeletesTheDevice()
    {
        // With the socket off, the control command stays in the server's queue, where it can be
        // read back.
        using var server = new VenueServer(socket: false);
        Assert.False(new ApiClient(server.Url, "wrong-key").HealthCheckAsync().GetAwaiter().GetResult().Success);
        var client = new ApiClient(server.Url, VenueServer.ApiKey);
        Assert.True(client.HealthCheckAsync().GetAwaiter().GetResult().Success);
        var device = client.RegisterDeviceAsync("Bay 1").GetAwaiter().GetResult().Device!;

        Assert.True(client.SendControlCommandAsync(device.DeviceCode, device.DeviceIdentity, "lock").GetAwaiter().GetResult().Success);
        Assert.Equal("lock", (string?)server.Device(device.DeviceCode)!["queue"]![0]!["action"]);
        // A wrong identity is refused for commands too.
        Assert.False(client.SendControlCommandAsync(device.DeviceCode, "not-it", "unlock").GetAwaiter().GetResult().Success);

        Assert.True(client.DeleteDeviceAsync(device.DeviceCode, device.DeviceIdentity).GetAwaiter().GetResult().Success);
        Assert.Null(server.Device(device.DeviceCode));
        // A second delete of the same device fails with "Device not found".
        Assert.Equal("Device not found", client.DeleteDeviceAsync(device.DeviceCode, device.DeviceIdentity).GetAwaiter().GetResult().Error);
    }

    [Fact]
    public void WebSocketClientParsesTheServersEventsAndIsDroppedWithAWrongIdentity()
    {
        using var server = new VenueServer();
        var device = server.RegisterAndSave("Bay 4", "T4");
        var events = new ConcurrentQueue<object>();
        using var socket = new WebSocketClient(server.Url, device.DeviceCode, device.DeviceIdentity);
        socket.DeviceInfoReceived += (_, e) => events.Enqueue(e);
        socket.PasscodeSyncReceived += (_, e) => events.Enqueue(e);
        socket.CommandReceived += (_, e) => events.Enqueue(e);
        socket.PcCountdownReceived += (_, e) => events.Enqueue(e);
        Assert.True(socket.ConnectAsync().GetAwaiter().GetResult());

        Repo.WaitFor(() => events.OfType<DeviceRegistration>().Any(d => d.TableId == "T4"), "the connected event");
        // 64 characters is the hex form of a SHA-256 hash.
        Repo.WaitFor(() => events.OfType<PasscodeSyncPayload>().Any(s => s.Salt.Length > 0 && s.PasscodeHash.Length == 64), "the passcode sync");
        server.Control(device.DeviceCode, new { action = "lock", lockTitle = "Sock", lockKind = "pause" });
        Repo.WaitFor(() => events.OfType<Command>().Any(c => c.Action == "lock" && c.LockTitle == "Sock" && c.LockKind == "pause" && c.TableId == "T4"), "the command");
        server.Call("POST", "/api/tables/T4/countdown", new { status = "warning", remainingMs = 90000, stopSessionOnDue = true });
        // 90000 ms arrives as 90 seconds.
        Repo.WaitFor(() => events.OfType<PcCountdownPayload>().Any(c => c.TableId == "T4" && c.RemainingSeconds == 90 && c.StopSessionOnDue), "the countdown");

        // A client with the right code but the wrong identity connects, then is dropped.
        using var stranger = new WebSocketClient(server.Url, device.DeviceCode, "wrong");
        stranger.ConnectAsync().GetAwaiter().GetResult();
        Repo.WaitFor(() => !stranger.IsConnected, "the wrong identity to be dropped");
    }

    /// <summary>
    /// Program's members are private, so they are reached by name. A rename fails here with a null
    /// reference.
    /// </summary>
    private static readonly Type ProgramType = typeof(AppPaths).Assembly.GetType("PCController.Program")!;

    private static object? CallProgram(string method, params object[] args) =>
        ProgramType.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    [Fact]
    public void StaleCutoffAndLockSequenceDropCommandsOlderThanTheLastUnlock()
    {
        // "O" is the round-trip format. A stamp from five seconds ago is not stale until an unlock
        // is noted after it.
        var stamp = DateTime.UtcNow.AddSeconds(-5).ToString("O");
        var before = new Command { Action = "lock", Timestamp = stamp };
        Assert.False((bool)CallProgram("IsStalePowerCommand", before)!);

        CallProgram("NoteUnlockOrResume", "unlock");
        Assert.True((bool)CallProgram("IsStalePowerCommand", before)!);
        // Once an unlock is noted, a power command without a timestamp counts as stale. Only later
        // stamps pass.
        Assert.True((bool)CallProgram("IsStalePowerCommand", new Command { Action = "hibernate" })!);
        Assert.False((bool)CallProgram("IsStalePowerCommand", new Command { Action = "lock", Timestamp = DateTime.UtcNow.AddSeconds(5).ToString("O") })!);
        CallProgram("ProcessCommandOnUi", new Command { Action = "hibernate", Timestamp = stamp }, 0);
        Assert.Contains("Ignoring stale hibernate", AppProcess.Log);

        // Static fields keep their values for the rest of the test run. A sequence below the last
        // one seen is skipped, and the lock state stays "unknown" as the reset left it.
        ProgramType.GetField("_lockCommandSeq", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 2);
        CallProgram("ProcessCommandOnUi", new Command { Action = "lock" }, 1);
        Assert.Contains("Skip stale lock/unlock command", AppProcess.Log);
        Assert.Equal("unknown", LockStateStore.Load().Desired);
    }
}
