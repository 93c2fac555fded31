/*
 * Snapshot of both device lists with a last-updated time, plus optional user ordering of
 * categories and of device IDs within each category. All start filled: the lists and the order map
 * empty, the category order with the default categories.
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
    public Dictionary<string, List<string>> DeviceOrder { get; set; } = new();

    /// <summary>
    /// ユーザー定義のカテゴリ表示順序。カテゴリ名のリスト。
    /// </summary>
    [JsonPropertyName("categoryOrder")]
    public List<string> CategoryOrder { get; set; } = new() { "remotes", "sensors", "physical", "macros", "system" };
}
