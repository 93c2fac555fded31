/*
 * Shape of a device status reply, covering fields that different device kinds report. Temperature,
 * humidity and light level can arrive at the top level or inside a nested sensorData object. Each
 * getter prefers the top-level value and otherwise reads the nested one.
 */
using System.Text.Json.Serialization;

namespace SwitchBotWin.Models;

/// <summary>
/// GET /v1.1/devices/{deviceId}/status のレスポンス
/// </summary>
public class DeviceStatusResponse
{
    [JsonPropertyName("statusCode")]
    public int StatusCode { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("body")]
    public DeviceStatusBody? Body { get; set; }
}

/// <summary>
/// デバイスステータスレスポンスのボディ部分
/// </summary>
public class DeviceStatusBody
{
    [JsonPropertyName("power")]
    public string Power { get; set; } = string.Empty; // "on" or "off"

    [JsonPropertyName("lockState")]
    public string LockState { get; set; } = string.Empty; // "locked" / "unlocked"

    [JsonPropertyName("brightness")]
    public string Brightness { get; set; } = string.Empty; // 明るさ

    [JsonPropertyName("openState")]
    public string OpenState { get; set; } = string.Empty; // カーテンの開閉状態

    [JsonPropertyName("sensorData")]
    public HubSensorStatusData? SensorData { get; set; }

    /// <summary>
    /// Example: sensorData with temperature 21.5 reads as 21.5, but a top-level temperature of 20
    /// wins. Serializing calls this getter, so a nested value is also written at the top level.
    /// </summary>
    private double? _temperature;
    [JsonPropertyName("temperature")]
    public double? Temperature
    {
        get => _temperature ?? SensorData?.Temperature;
        set => _temperature = value;
    }

    private int? _humidity;
    [JsonPropertyName("humidity")]
    public int? Humidity
    {
        get => _humidity ?? SensorData?.Humidity;
        set => _humidity = value;
    }

    [JsonPropertyName("battery")]
    public int? Battery { get; set; } // バッテリー残量 (0-100%, Bot/Lock/Curtain/Sensor系)

    /// <summary>
    /// Not nullable, so a reply without slidePosition reads as 0.
    /// </summary>
    [JsonPropertyName("slidePosition")]
    public int SlidePosition { get; set; } // カーテンの開き具合 (0-100)

    [JsonPropertyName("moveDetected")]
    public bool? MoveDetected { get; set; } // Motion/Contact Sensor

    [JsonPropertyName("CO2")]
    public int? CO2 { get; set; } // CO2センサー（ppm）

    private int? _lightLevel;
    [JsonPropertyName("lightLevel")]
    public int? LightLevel
    {
        get => _lightLevel ?? SensorData?.LightLevel;
        set => _lightLevel = value;
    }

    [JsonPropertyName("onlineStatus")]
    public string? OnlineStatus { get; set; }  // "online" or "offline"（Hub 2対応）

    /// <summary>
    /// The comparison ignores case; a null or absent onlineStatus gives false, and JsonIgnore keeps
    /// this out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsOffline => string.Equals(OnlineStatus, "offline", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Nested sensorData object whose fields back the fallback getters above; each one is null when
/// absent.
/// </summary>
public class HubSensorStatusData
{
    [JsonPropertyName("temperature")]
    public double? Temperature { get; set; }

    [JsonPropertyName("humidity")]
    public int? Humidity { get; set; }

    [JsonPropertyName("lightLevel")]
    public int? LightLevel { get; set; }
}
