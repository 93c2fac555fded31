/*
 * Holds the stored token and secret as encrypted strings under fixed JSON names; both are empty
 * strings until set.
 */
using System.Text.Json.Serialization;

namespace SwitchBotWin.Models;

/// <summary>
/// アプリケーション設定（DPAPI暗号化済みトークン・シークレット）
/// </summary>
public class AppSettings
{
    [JsonPropertyName("encryptedToken")]
    public string EncryptedToken { get; set; } = string.Empty;

    [JsonPropertyName("encryptedSecret")]
    public string EncryptedSecret { get; set; } = string.Empty;
}
