namespace SwitchBotWin.Services.Interfaces;

/// <summary>
/// サウンド再生サービスのインターフェース
/// </summary>
public interface ISoundService
{
    /// <summary>
    /// コマンド送信音を再生
    /// </summary>
    void PlayCommandSound();
}
