using System.IO;
using System.Media;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.Services;

/// <summary>
/// クリック音再生サービス
/// </summary>
public class SoundService : ISoundService
{
    private static string SoundFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "pi.wav");
    
    private SoundPlayer? _player;

    /// <summary>
    /// 差し替え可能なインスタンスを公開。テストからは SoundService.Instance = mock で差し替え可能
    /// </summary>
    public static ISoundService Instance { get; set; } = new SoundService();

    // --- 後方互換のための static ラッパー ---
    public static void PlayCommandSound() => Instance.PlayCommandSound();

    void ISoundService.PlayCommandSound()
    {
        try
        {
            if (_player == null)
            {
                if (!File.Exists(SoundFilePath)) return;

                _player = new SoundPlayer(SoundFilePath);
                _player.Load();
            }
            _player.Play();
        }
        catch
        {
            // 効果音の再生に失敗しても処理を続行
        }
    }

    internal static void ResetForTesting()
    {
        if (Instance is SoundService real)
        {
            real._player?.Dispose();
            real._player = null;
        }
    }
}
