using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PCController;

/// <summary>
/// Keeps secrets off plain JSON: the device identity lives in the vault, and API keys are never
/// persisted.
/// </summary>
public static class CredentialVault
{
    /// <summary>Moves a plaintext identity from device.json into the vault and shreds a plaintext ApiKey.</summary>
    public static void MigrateFromPlaintextIfNeeded()
    {
        try
        {
            var legacy = DeviceManager.ReadDeviceJson();
            if (legacy != null && !string.IsNullOrEmpty(legacy.DeviceCode) && !string.IsNullOrEmpty(legacy.DeviceIdentity))
            {
                new DeviceManager().SaveDeviceRegistration(legacy);
                Logger.LogInfo(nameof(CredentialVault), "Plaintext device identity moved into the vault");
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(CredentialVault), "Identity migration failed", ex.Message);
        }

        ShredApiKeyFromConfig();
    }

    /// <summary>Rewrites config.json without its ApiKey entry; other entries are kept.</summary>
    public static void ShredApiKeyFromConfig()
    {
        try
        {
            if (!File.Exists(AppPaths.ConfigJson))
                return;
            var config = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(AppPaths.ConfigJson));
            if (config == null || !config.Remove("ApiKey"))
                return;
            File.WriteAllText(AppPaths.ConfigJson, config.ToString(Formatting.Indented));
            Logger.LogInfo(nameof(CredentialVault), "ApiKey shredded from config.json");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(CredentialVault), "Could not shred ApiKey from config.json", ex.Message);
        }
    }

    public static void ClearApiKey()
    {
        try
        {
            if (File.Exists(AppPaths.VaultConfigDat))
            {
                File.Delete(AppPaths.VaultConfigDat);
                Logger.LogInfo(nameof(CredentialVault), "Stored API key cleared");
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(CredentialVault), "Could not clear stored API key", ex.Message);
        }
    }
}
