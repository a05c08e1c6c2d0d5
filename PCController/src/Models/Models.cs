/*
 * Plain data classes that Newtonsoft.Json fills from server messages: device registration, control
 * commands, table countdowns and passcode sync, plus a generic ApiResponse envelope that can carry
 * them. WebSocketClient turns each Socket.IO event payload into one of these with ToObject and
 * passes it on through its events. The JsonProperty attributes fix the camelCase wire names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PCController.Models;

/// <summary>
/// Filled from the payload of the 'connected' event; TableId stays null when the JSON omits it or
/// sends null.
/// </summary>
public class DeviceRegistration
{
    [JsonProperty("deviceCode")]
    public string DeviceCode { get; set; } = string.Empty;

    [JsonProperty("deviceIdentity")]
    public string DeviceIdentity { get; set; } = string.Empty;

    [JsonProperty("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonProperty("tableId")]
    public string? TableId { get; set; }
}

public class ControlCommand
{
    /// <summary>
    /// Has no JsonProperty attributes, so it serializes under the PascalCase property names as
    /// written.
    /// </summary>
    public string DeviceIdentity { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
}

/// <summary>
/// Response envelope whose Data holds a payload of type T; Device, Commands and PasscodeSync are
/// optional side fields that stay null when absent.
/// </summary>
public class ApiResponse<T>
{
    [JsonProperty("success")]
    public bool Success { get; set; }
    [JsonProperty("data")]
    public T? Data { get; set; }
    [JsonProperty("error")]
    public string? Error { get; set; }
    [JsonProperty("device")]
    public DeviceRegistration? Device { get; set; }
    [JsonProperty("commands")]
    public List<Command>? Commands { get; set; }
    [JsonProperty("passcodeSync")]
    public PasscodeSyncPayload? PasscodeSync { get; set; }
}

/// <summary>
/// Wall-clock countdown advertised by /api/public for a table.
/// Used by the locked title hub on every CafeAgent (PC).
/// </summary>
public class PcCountdownPayload
{
    [JsonProperty("tableId")]
    public string? TableId { get; set; }
    /// <summary>
    /// WarningOverlayController shows its overlay only for the status values warning and critical,
    /// and hides it for cleared, ended, expired, active or any other value.
    /// </summary>
    [JsonProperty("status")]
    public string Status { get; set; } = string.Empty;
    [JsonProperty("kind")]
    public string Kind { get; set; } = string.Empty;
    [JsonProperty("startedAt")]
    public long? StartedAt { get; set; }
    [JsonProperty("expiresAt")]
    public long? ExpiresAt { get; set; }
    [JsonProperty("durationSeconds")]
    public int DurationSeconds { get; set; }
    [JsonProperty("remainingSeconds")]
    public int RemainingSeconds { get; set; }
    /// <summary>
    /// The overlay builds its local deadline from RemainingMs alone, adding it to the current UTC
    /// time, so the other time fields do not affect it.
    /// </summary>
    [JsonProperty("remainingMs")]
    public long RemainingMs { get; set; }
    [JsonProperty("serverTime")]
    public long ServerTime { get; set; }
    /// <summary>
    /// When false, the overlay is hidden whatever the Status says.
    /// </summary>
    [JsonProperty("stopSessionOnDue")]
    public bool StopSessionOnDue { get; set; }
    [JsonProperty("warning")]
    public bool Warning { get; set; }
    [JsonProperty("critical")]
    public bool Critical { get; set; }
}

/// <summary>
/// Payload of the 'command' event; apart from Action and Timestamp, which default to empty strings,
/// each field is null when the JSON omits it.
/// </summary>
public class Command
{
    [JsonProperty("action")]
    public string Action { get; set; } = string.Empty;
    [JsonProperty("tableId")]
    public string? TableId { get; set; }
    [JsonProperty("tableName")]
    public string? TableName { get; set; }
    [JsonProperty("timestamp")]
    public string Timestamp { get; set; } = string.Empty;
    [JsonProperty("qrCodeBase64")]
    public string? QrCodeBase64 { get; set; }
    [JsonProperty("lockTitle")]
    public string? LockTitle { get; set; }
    [JsonProperty("lockMessage")]
    public string? LockMessage { get; set; }
    [JsonProperty("qrHint")]
    public string? QrHint { get; set; }
    [JsonProperty("lockKind")]
    public string? LockKind { get; set; }
    [JsonProperty("mac")]
    public string? Mac { get; set; }
    [JsonProperty("macAddress")]
    public string? MacAddress { get; set; }
    [JsonProperty("localIp")]
    public string? LocalIp { get; set; }
}

/// <summary>
/// The server's passcodeSync object: a salt and the lowercase hex SHA-256 of salt + "\0" +
/// passcode. The uninstall gate reads the same JSON from passcode-sync.json.
/// </summary>
public class PasscodeSyncPayload
{
    [JsonProperty("version")]
    public long Version { get; set; }
    [JsonProperty("salt")]
    public string Salt { get; set; } = string.Empty;
    [JsonProperty("passcodeHash")]
    public string PasscodeHash { get; set; } = string.Empty;
}
