/*
 * Snapshot of both device lists with a last-updated time, plus optional user ordering of
 * categories and of device IDs within each category. The ordering properties are nullable, so JSON
 * without those keys leaves them null, while the two lists start empty.
 */
using System.Text.Json.Serialization;

namespace SwitchBotWin.Models;

/// <summary>
/// デバイス・リモコン一覧のキャッシュデータ
/// </summary>
public class DeviceCache
{
    [JsonPropertyName("lastUpdated")]
    public DateTime LastUpdated { get; set; }

    [JsonPropertyName("physicalDevices")]
    public List<SwitchBotDevice> PhysicalDevices { get; set; } = new();

    [JsonPropertyName("infraredRemotes")]
    public List<InfraredRemoteDevice> InfraredRemotes { get; set; } = new();

    /// <summary>
    /// ユーザー定義のデバイス表示順序。カテゴリ名をキー、値はデバイスIDのリスト。
    /// </summary>
    [JsonPropertyName("deviceOrder")]
    public Dictionary<string, List<string>>? DeviceOrder { get; set; }

    /// <summary>
    /// ユーザー定義のカテゴリ表示順序。カテゴリ名のリスト。
    /// </summary>
    [JsonPropertyName("categoryOrder")]
    public List<string>? CategoryOrder { get; set; }
}
