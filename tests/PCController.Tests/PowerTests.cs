using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PCController;
using Xunit;

namespace PCController.Tests;

/// <summary>Power commands, wake-on-LAN, the countdown banner, lock verify and the post-lock close.</summary>
public class PowerTests
{
    public PowerTests() => Repo.ResetAgentFiles();

    /// <summary>
    /// The caller owns all three and must dispose them. The agent is returned only after its socket
    /// reaches the server.
    /// </summary>
    private static (VenueServer, Models.DeviceRegistration, AppProcess) StartLinked(string tableId, bool hibernateAfterLock = false)
    {
        var server = new VenueServer(hibernateAfterLock: hibernateAfterLock);
        var device = server.RegisterAndSave("Bay " + tableId, tableId);
        var agent = AppProcess.Agent(server.Url);
        server.WaitForSocket(device.DeviceCode);
        return (server, device, agent);
    }

    /// <summary>
    /// Without Regex.Escape, the dot in "shutdown.exe" would match any character.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void PowerCommandsRunShutdownExeAndAnUnlinkedRelayIgnoresHibernate()
    {
        var (server, device, agent) = StartLinked("T1");
        using (server)
        using (agent)
        {
            server.Control(device.DeviceCode, new { action = "reboot" });
            // Reboot and shutdown each carry a five-second delay (/t 5) and a comment (/c).
            Repo.WaitFor(() => agent.Output.ToString().Contains("shutdown.exe /r /t 5 /c ObneNia PC Agent reboot"), "the reboot");
            server.Control(device.DeviceCode, new { action = "shutdown" });
            Repo.WaitFor(() => agent.Output.ToString().Contains("shutdown.exe /s /t 5 /c ObneNia PC Agent shutdown"), "the shutdown");
            server.Control(device.DeviceCode, new { action = "hibernate" });
            Repo.WaitFor(() => agent.Output.ToString().Contains("shutdown.exe /h"), "the hibernate");

            // Clearing the table leaves the device unlinked, and hibernate is then refused. A
            // count of one proves only the earlier hibernate ran.
            server.Call("POST", $"/api/pc-devices/{device.DeviceCode}/table", new { tableId = (string?)null });
            Repo.WaitFor(() => new DeviceManager().GetDeviceRegistration()?.TableId == null, "the unlink");
            server.Control(device.DeviceCode, new { action = "hibernate" });
            agent.WaitForLog("Ignoring hibernate — unlinked wake relay");
            Assert.Equal(1, Count(agent.Output.ToString(), "shutdown.exe /h"));
        }
    }

    [Fact]
    public void WakeOnLanRelaySendsTheMagicPacketAndSkipsAMissingMac()
    {
        // UDP port 9 is the usual wake-on-LAN port. The receive timeout keeps a packet that never
        // arrives from hanging the test.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Any, 9));
        listener.Client.ReceiveTimeout = 30000;
        var (server, device, agent) = StartLinked("T8");
        using (server)
        using (agent)
        {
            byte[] Receive()
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                return listener.Receive(ref from);
            }
            // A magic packet is six 0xFF bytes, then the MAC sixteen times: 6 + 16 × 6 = 102
            // bytes.
            byte[] Expected(params byte[] mac) =>
                Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(b => b)).ToArray();

            // Both the "mac" and "macAddress" keys, and both colon and dash separators, must be
            // accepted.
            server.Control(device.DeviceCode, new { action = "wol", mac = "AA:BB:CC:DD:EE:0F", localIp = "127.0.0.1" });
            Assert.Equal(Expected(0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x0F), Receive());
            // Draining keeps any further packets from being read as the next command's.
            agent.WaitForLog("Magic packet sent");
            while (listener.Available > 0) Receive();

            server.Control(device.DeviceCode, new { action = "wol", macAddress = "10-20-30-40-50-60", localIp = "127.0.0.1" });
            Assert.Equal(Expected(0x10, 0x20, 0x30, 0x40, 0x50, 0x60), Receive());
            // Late packets get a second to arrive before the drain, so the missing-MAC case starts
            // from an empty socket.
            Thread.Sleep(1000);
            while (listener.Available > 0) Receive();

            server.Control(device.DeviceCode, new { action = "wol", localIp = "127.0.0.1" });
            agent.WaitForLog("WOL command missing MAC");
            // After the missing-MAC log, an empty socket a second later shows that no packet was
            // sent.
            Thread.Sleep(1000);
            Assert.Equal(0, listener.Available);
        }
    }

    /// <summary>
    /// Reads the banner from the window titles. Null means no banner is up.
    /// </summary>
    private static string? BannerText() =>
        Regex.Match(Ui.Run("xwininfo", "-root -tree"), "\"(Session ends in \\d\\d:\\d\\d)\"") is { Success: true } m ? m.Groups[1].Value : null;

    [Fact]
    public void CountdownBannerShowsForItsTableCountsDownBlinksAndHides()
    {
        var (server, device, agent) = StartLinked("T2");
        using (server)
        using (agent)
        {
            server.Control(device.DeviceCode, new { action = "unlock" });
            agent.WaitForLog("PC ACCESS UNBLOCKED");
            void Countdown(string table, string status, int remainingMs, bool stop) =>
                server.Call("POST", $"/api/tables/{table}/countdown", new { status, kind = "session", remainingMs, stopSessionOnDue = stop });

            // Neither another table's countdown nor one without stopSessionOnDue may raise the
            // banner. The two seconds give either case the chance to show wrongly.
            Countdown("T3", "warning", 90000, true);
            Countdown("T2", "warning", 90000, false);
            Thread.Sleep(2000);
            Assert.Null(BannerText());

            Countdown("T2", "warning", 90000, true);
            string? first = null;
            // 90000 ms starts at 01:30. The pattern accepts 01:10 to 01:29, so polling goes on
            // until the banner has ticked at least once.
            Repo.WaitFor(() => (first = BannerText()) is { } t && Regex.IsMatch(t, "01:[12][0-9]$"), "the banner");
            // The fixed two-digit "mm:ss" form makes ordinal string order match time order.
            Repo.WaitFor(() => BannerText() is { } now && string.CompareOrdinal(now, first) < 0, "the banner to count down", 10);

            Countdown("T2", "critical", 30000, true);
            var colours = new HashSet<string>();
            // HashSet.Add returns false for a colour already seen, so this passes only once two
            // different colours have been sampled.
            Repo.WaitFor(() => colours.Add(Ui.PixelAt(455, 28)) && colours.Count >= 2, "the banner to blink", 10);

            Countdown("T2", "cleared", 0, true);
            Repo.WaitFor(() => BannerText() == null, "the banner to hide on cleared");

            Countdown("T2", "warning", 90000, true);
            Repo.WaitFor(() => BannerText() != null, "the banner again");
            // A pause lock hides the banner and schedules no post-lock close.
            server.Control(device.DeviceCode, new { action = "lock", lockKind = "pause" });
            Repo.WaitFor(() => BannerText() == null, "the banner to hide on lock");
            agent.WaitForLog("lockKind=pause (no AppCloser)");
            Assert.DoesNotContain("Post-lock", AppProcess.Log);
        }
    }

    [Fact]
    public void LockVerifyReappliesALockThatDidNotTake()
    {
        // The desired state is locked but the check reports not blocked, so the verify must call
        // the re-lock action.
        LockStateStore.MarkLocked("lock");
        var relocked = false;
        LockVerifyHelper.ScheduleVerify(() => false, () => relocked = true);
        Repo.WaitFor(() => relocked, "the verify to re-apply the lock", 90);
        Assert.Contains("Desired locked but not blocked", AppProcess.Log);
    }

    [Fact]
    public void FiveMinutesAfterAnEndLockListedAppsCloseThenThePcHibernates()
    {
        var app = Path.Combine(Path.GetTempPath(), "pcc-user-app");
        // A copy of sleep under its own name lets the close list match this process alone. The 900
        // outlasts every wait below.
        File.Copy("/bin/sleep", app, overwrite: true);
        File.WriteAllText(AppPaths.CloseAppsJson, JsonConvert.SerializeObject(new[] { "pcc-user-app" }));
        using var userApp = Process.Start(app, "900")!;
        var (server, device, agent) = StartLinked("T4", hibernateAfterLock: true);
        try
        {
            using (server)
            using (agent)
            {
                Repo.WaitFor(() => server.Device(device.DeviceCode)?["lastHeartbeat"]?.HasValues == true, "a heartbeat");
                server.Control(device.DeviceCode, new { action = "lock", lockKind = "end" });
                agent.WaitForLog("Post-lock hibernate scheduled");
                // At the verify the listed app must still be running, because the close comes
                // later.
                agent.WaitForLog("LockVerify] INFO: OK — already blocked", 90);
                Assert.False(userApp.HasExited);

                // The long wait covers the five-minute delay before listed apps close. Hibernate
                // follows the close.
                Repo.WaitFor(() => userApp.HasExited, "the listed app to close", 330);
                Repo.WaitFor(() => agent.Output.ToString().Contains("shutdown.exe /h"), "the hibernate");
            }
        }
        finally
        {
            // Kills the copy if the close never came, so it does not outlive the test.
            if (!userApp.HasExited) userApp.Kill();
        }
    }
}
