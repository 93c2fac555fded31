/*
 * A device entry read from JSON, whose capability, icon and label properties are looked up in
 * DeviceTypeRegistry by DeviceType on each read. Types flagged for an optional meter can gain
 * meter status at runtime: ObserveSensorStatus confirms it from a real reading. HasConfirmedMeter
 * is not serialized, so InheritSensorCapabilities carries it onto the new object when the same
 * device is fetched again.
 */
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SwitchBotWin.Models;

/// <summary>
/// SwitchBot デバイス情報
/// </summary>
public class SwitchBotDevice
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("deviceType")]
    public string DeviceType { get; set; } = string.Empty;

    [JsonPropertyName("hubDeviceId")]
    public string HubDeviceId { get; set; } = string.Empty;

    [JsonPropertyName("enableCloudService")]
    public bool EnableCloudService { get; set; }

    /// <summary>
    /// A confirmed optional meter also makes the device count as a data device, via IsMeter.
    /// </summary>
    [JsonIgnore]
    public bool IsDataDevice => DeviceTypeRegistry.Get(DeviceType).IsDataDevice || IsMeter;

    [JsonIgnore]
    public bool HasBatteryInfo => DeviceTypeRegistry.Get(DeviceType).HasBattery;

    [JsonIgnore]
    public bool IsMeter => DeviceTypeRegistry.Get(DeviceType).IsMeter
        || (HasOptionalMeter && HasConfirmedMeter);

    [JsonIgnore]
    public bool HasOptionalMeter => DeviceTypeRegistry.Get(DeviceType).HasOptionalMeter;
    [JsonIgnore] public bool CanQuerySensorStatus => IsDataDevice || HasOptionalMeter;
    /// <summary>
    /// Starts false, and nothing here resets it once it has been set.
    /// </summary>
    [JsonIgnore] public bool HasConfirmedMeter { get; private set; }

    public void ObserveSensorStatus(DeviceStatusBody status)
    {
        // Confirms the meter only when the device is online, its type allows an optional meter,
        // and there is a finite temperature or any humidity value; otherwise the flag is left
        // unchanged.
        if (!status.IsOffline && HasOptionalMeter && ((status.Temperature.HasValue && double.IsFinite(status.Temperature.Value)) || status.Humidity.HasValue)) HasConfirmedMeter = true;
    }

    /// <summary>
    /// "Hub Mini2" and "Hub Mini Matter Enabled" count as one type, so a device reported under
    /// either name still inherits a confirmed meter.
    /// </summary>
    public bool HasSameDeviceType(SwitchBotDevice other) => DeviceType == other.DeviceType
        || (DeviceType is "Hub Mini2" or "Hub Mini Matter Enabled" && other.DeviceType is "Hub Mini2" or "Hub Mini Matter Enabled");

    // 同一デバイスの再取得時に、確認済みのセンサー機能を引き継ぐ。
    public void InheritSensorCapabilities(SwitchBotDevice previous)
    {
        // Uses OR, so a confirmation already present on the new object is never cleared.
        if (DeviceId == previous.DeviceId && HasSameDeviceType(previous))
            HasConfirmedMeter |= previous.HasConfirmedMeter;
    }

    [JsonIgnore]
    public bool IsCurtain => DeviceTypeRegistry.Get(DeviceType).IsCurtain;

    [JsonIgnore]
    public bool IsSmartLock => DeviceTypeRegistry.Get(DeviceType).IsSmartLock;

    [JsonIgnore]
    public bool IsPlug => DeviceTypeRegistry.Get(DeviceType).IsPlug;

    [JsonIgnore]
    public bool IsHub => DeviceTypeRegistry.Get(DeviceType).IsHub;

    [JsonIgnore]
    public bool IsRobotVacuum => DeviceTypeRegistry.Get(DeviceType).IsRobotVacuum;

    [JsonIgnore]
    public bool IsCamera => DeviceTypeRegistry.Get(DeviceType).IsCamera;

    [JsonIgnore]
    public bool IsSmartLight => DeviceTypeRegistry.Get(DeviceType).IsSmartLight;

    [JsonIgnore]
    public bool IsMotionSensor => DeviceTypeRegistry.Get(DeviceType).IsMotionSensor;

    [JsonIgnore]
    public string Icon => DeviceTypeRegistry.Get(DeviceType).Icon;

    [JsonIgnore]
    public string TypeDisplayName => DeviceTypeRegistry.Get(DeviceType).DisplayName;
}
