/*
 * Generic reply shape for command calls: the status code and message are typed, while the body is
 * kept as raw JSON for the caller to read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SwitchBotWin.Models;

/// <summary>
/// SwitchBot API共通レスポンス
/// </summary>
public class ApiResponse
{
    [JsonPropertyName("statusCode")]
    public int StatusCode { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("body")]
    public JsonElement? Body { get; set; }
}
