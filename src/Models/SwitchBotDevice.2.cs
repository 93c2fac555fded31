using System.Text.Json.Serialization;
using SwitchBotWin.Constants;


namespace SwitchBotWin.Models
{
    /// <summary>
    /// SwitchBot デバイス情報を表すモデルクラス。
    /// </summary>
    public class SwitchBotDevice
    {
        // deviceId は SwitchBot API が文字列で返すため string に統一する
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

        // --- JSON シリアライズから除外する計算プロパティ ---

        [JsonIgnore]
        public bool IsDataDevice => DeviceTypeRegistry.Get(DeviceType).IsDataDevice;

        [JsonIgnore]
        public bool HasBatteryInfo => DeviceTypeRegistry.Get(DeviceType).HasBattery;

        [JsonIgnore]
        public bool IsMeter => DeviceTypeRegistry.Get(DeviceType).IsMeter;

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
}
