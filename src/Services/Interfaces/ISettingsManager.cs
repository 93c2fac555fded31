/*
 * Saves and loads a token and secret; Load may return null.
 */
namespace SwitchBotWin.Services.Interfaces;

/// <summary>
/// 設定マネージャーのインターフェース
/// </summary>
public interface ISettingsManager
{
    bool Save(string token, string secret);
    (string Token, string Secret)? Load();
}
