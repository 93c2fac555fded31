/*
 * Shape of the device list reply: body status code and message, with a nullable body holding
 * physical devices and infrared remotes. Each list starts empty, so a body that omits one yields
 * an empty list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SwitchBotWin.Models;

/// <summary>
/// GET /v1.1/devices のレスポンス
/// </summary>
public class DeviceListResponse
{
    [JsonPropertyName("statusCode")]
    public int StatusCode { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("body")]
    public DeviceListBody? Body { get; set; }
}

/// <summary>
/// デバイス一覧レスポンスのボディ部分
/// </summary>
public class DeviceListBody
{
    [JsonPropertyName("deviceList")]
    public List<SwitchBotDevice> DeviceList { get; set; } = new();

    [JsonPropertyName("infraredRemoteList")]
    public List<InfraredRemoteDevice> InfraredRemoteList { get; set; } = new();
}
