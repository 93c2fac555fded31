/*
 * Body of a device command POST, serialized by SendCommandAsync. The attributes fix the JSON
 * names, and an unset request sends parameter "default" with commandType "command".
 */
using System.Text.Json.Serialization;

namespace SwitchBotWin.Models;

/// <summary>
/// SwitchBot API デバイスコマンド送信用リクエスト
/// </summary>
public class CommandRequest
{
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    [JsonPropertyName("parameter")]
    public string Parameter { get; set; } = "default";

    [JsonPropertyName("commandType")]
    public string CommandType { get; set; } = "command";
}
