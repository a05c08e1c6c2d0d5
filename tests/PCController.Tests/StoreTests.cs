using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCController;
using PCController.Models;
using Xunit;

namespace PCController.Tests;

/// <summary>The rules the agent's stores carry: passcode sync, device vault, plaintext migration, Run value.</summary>
public class StoreTests
{
    public StoreTests() => Repo.ResetAgentFiles();

    /// <summary>
    /// Builds a sync the way the agent checks it: lowercase hex SHA-256 of the UTF-8 text salt,
    /// NUL, passcode, e.g. "c0ffee\02468". The NUL keeps "ab"+"1" apart from "a"+"b1".
    /// </summary>
    public static PasscodeSyncPayload SyncFor(string passcode, string salt = "c0ffee")
    {
        using var sha = SHA256.Create();
        var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + "\0" + passcode))).Replace("-", "").ToLowerInvariant();
        return new PasscodeSyncPayload { Version = 3, Salt = salt, PasscodeHash = hash };
    }

    [Fact]
    public void SavedSyncVerifiesTheRightPasscodeOnly()
    {
        // With nothing saved every passcode is refused. After saving, only the exact one passes,
        // and an empty string does not.
        Assert.False(PasscodeStore.HasLocal());
        Assert.False(PasscodeStore.VerifyLocal("2468"));

        PasscodeStore.Save(SyncFor("2468"));

        Assert.True(PasscodeStore.HasLocal());
        Assert.True(PasscodeStore.VerifyLocal("2468"));
        Assert.False(PasscodeStore.VerifyLocal("2469"));
        Assert.False(PasscodeStore.VerifyLocal(""));
    }

    [Fact]
    public void SavedRegistrationReadsBackAndTheGateDecryptsTheVault()
    {
        var manager = new DeviceManager();
        Assert.Null(manager.GetDeviceRegistration());

        manager.SaveDeviceRegistration(new DeviceRegistration { DeviceCode = "PC-1", DeviceIdentity = "secret-id", DeviceName = "Front 1", TableId = "T4" });

        var back = manager.GetDeviceRegistration()!;
        Assert.Equal(("PC-1", "secret-id", "Front 1", "T4"), (back.DeviceCode, back.DeviceIdentity, back.DeviceName, back.TableId));
        var deviceJson = JObject.Parse(File.ReadAllText(AppPaths.DeviceJson));
        // The identity lives only in the vault, while device.json keeps the table.
        Assert.Null(deviceJson["deviceIdentity"]);
        Assert.Equal("T4", (string?)deviceJson["tableId"]);

        // The gate executable reads the same vault file. Invoke writes its two out values back
        // into args.
        var gate = Assembly.LoadFrom(Path.Combine(Repo.Bin, "GarvoVel.exe")).GetType("GarvoVel.Program")!;
        var args = new object?[] { AppPaths.VaultDeviceDat, null, null };
        gate.GetMethod("TryReadDeviceFromVault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        Assert.Equal("PC-1", args[1]);
        Assert.Equal("secret-id", args[2]);
    }

    [Fact]
    public void MigrationMovesThePlaintextIdentityAndShredsTheApiKey()
    {
        File.WriteAllText(AppPaths.DeviceJson, "{\"deviceCode\":\"PC-9\",\"deviceIdentity\":\"old-plain\",\"deviceName\":\"Bar\",\"tableId\":null}");
        File.WriteAllText(AppPaths.ConfigJson, "{\"ApiUrl\":\"http://127.0.0.1:3000\",\"ApiKey\":\"leaked\",\"Theme\":\"dark\"}");

        // Migration drops only ApiKey and keeps the other config keys.
        CredentialVault.MigrateFromPlaintextIfNeeded();

        Assert.DoesNotContain("old-plain", File.ReadAllText(AppPaths.DeviceJson));
        Assert.True(File.Exists(AppPaths.VaultDeviceDat));
        Assert.Equal("old-plain", new DeviceManager().GetDeviceRegistration()!.DeviceIdentity);
        var config = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(AppPaths.ConfigJson))!;
        Assert.False(config.ContainsKey("ApiKey"));
        Assert.Equal("http://127.0.0.1:3000", config["ApiUrl"]);
        Assert.Equal("dark", config["Theme"]);
    }

    [Fact]
    public void ElevatedSwitchWritesAndDeletesTheMachineRunValue()
    {
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // 0 means the switch succeeded. The value is the quoted executable path, so a path with
        // spaces stays one command.
        Assert.Equal(0, AutostartHelper.RunElevatedAutostartSwitch(true));
        Assert.True(AutostartHelper.IsEnabled());
        using (var key = Registry.LocalMachine.OpenSubKey(runKey))
            Assert.Equal("\"" + System.Windows.Forms.Application.ExecutablePath + "\"", key!.GetValue(AppPaths.AutostartRegistryName));

        Assert.Equal(0, AutostartHelper.RunElevatedAutostartSwitch(false));
        Assert.False(AutostartHelper.IsEnabled());
    }
}
