using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PCController.Models;

namespace PCController;

/// <summary>
/// The device's registration: whole in vault\device.dat (DPAPI, LocalMachine scope, no entropy,
/// as the uninstall gate reads it); device.json keeps the code, name and table without the
/// identity.
/// </summary>
public class DeviceManager
{
    /// <summary>The vault first, then a legacy device.json that still holds the identity; null when none.</summary>
    public DeviceRegistration? GetDeviceRegistration()
    {
        try
        {
            if (File.Exists(AppPaths.VaultDeviceDat))
            {
                // Scope and the null entropy must stay exactly as they are, or the bytes written
                // by SaveDeviceRegistration stop unprotecting on the reading side.
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.VaultDeviceDat), null, DataProtectionScope.LocalMachine);
                var reg = JsonConvert.DeserializeObject<DeviceRegistration>(Encoding.UTF8.GetString(plain));
                // A vault entry with no device code is not returned; the legacy file is tried
                // instead.
                if (reg != null && !string.IsNullOrEmpty(reg.DeviceCode))
                    return reg;
            }
        }
        catch (Exception ex)
        {
            // A missing key, corrupt bytes or bad JSON are only logged, and the legacy file is
            // tried next.
            Logger.LogWarning(nameof(DeviceManager), "Could not read vault registration", ex.Message);
        }

        var legacy = ReadDeviceJson();
        // The device.json written by SaveDeviceRegistration holds no identity, so only an older
        // file passes this check; a current one on its own gives null.
        return legacy != null && !string.IsNullOrEmpty(legacy.DeviceCode) && !string.IsNullOrEmpty(legacy.DeviceIdentity)
            ? legacy
            : null;
    }

    public void SaveDeviceRegistration(DeviceRegistration registration)
    {
        var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(registration));
        // The vault is written first, so if the device.json write throws, the vault already holds
        // the new registration.
        File.WriteAllBytes(AppPaths.VaultDeviceDat, ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine));
        File.WriteAllText(AppPaths.DeviceJson, JsonConvert.SerializeObject(new
        {
            deviceCode = registration.DeviceCode,
            deviceName = registration.DeviceName,
            tableId = registration.TableId
        }, Formatting.Indented));
        Logger.LogInfo(nameof(DeviceManager), "Device registration saved", $"Code: {registration.DeviceCode}, TableId: {registration.TableId ?? "null"}");
    }

    internal static DeviceRegistration? ReadDeviceJson()
    {
        try
        {
            // A missing file gives null, and so does an unreadable or malformed one, after a
            // warning.
            return File.Exists(AppPaths.DeviceJson)
                ? JsonConvert.DeserializeObject<DeviceRegistration>(File.ReadAllText(AppPaths.DeviceJson))
                : null;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(DeviceManager), "Could not read device.json", ex.Message);
            return null;
        }
    }
}
