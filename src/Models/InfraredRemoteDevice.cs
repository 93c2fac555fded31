/*
 * JSON-mapped record of an infrared remote, the hub it belongs to, and its last known temperature,
 * mode, fan speed and power state.
 */
using System.Text.Json.Serialization;

namespace SwitchBotWin.Models;

public class InfraredRemoteDevice
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("remoteType")]
    public string RemoteType { get; set; } = string.Empty;

    [JsonPropertyName("hubDeviceId")]
    public string HubDeviceId { get; set; } = string.Empty;

    [JsonPropertyName("lastState")]
    public DeviceLastState? LastState { get; set; }
}

public class DeviceLastState
{
    /// <summary>
    /// Fields missing from a lastState object keep these defaults: 26, mode 1, fan 1, power "off".
    /// </summary>
    [JsonPropertyName("temperature")]
    public int Temperature { get; set; } = 26;

    [JsonPropertyName("mode")]
    public int Mode { get; set; } = 1;

    [JsonPropertyName("fanSpeed")]
    public int FanSpeed { get; set; } = 1;

    [JsonPropertyName("power")]
    public string Power { get; set; } = "off";
}
