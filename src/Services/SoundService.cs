/*
 * Plays Assets/pi.wav, found next to the executable, when a command is sent, going through a
 * static Instance that can be swapped out. The SoundPlayer is created and loaded on the first call
 * and then reused. A missing file or any playback error skips the sound silently.
 */
using System.IO;
using System.Media;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.Services;

public class SoundService : ISoundService
{
    private static ISoundService _instance = new SoundService();
    public static ISoundService Instance
    {
        get => _instance;
        // Replacing Instance redirects every static PlayCommandSound call to the new
        // implementation.
        set => _instance = value;
    }

    /// <summary>
    /// どこからでも効果音を鳴らせる静的メソッド
    /// </summary>
    public static void PlayCommandSound()
    {
        Instance.PlayCommandSound();
    }

    private SoundPlayer? _player;

    private static string SoundFilePath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "pi.wav");

    void ISoundService.PlayCommandSound()
    {
        try
        {
            if (_player is null)
            {
                // Because _player stays null while the file is missing, the check repeats on every
                // call and picks the file up once it appears.
                if (!File.Exists(SoundFilePath))
                {
                    return; // ファイルがなければ静かにスキップ
                }

                _player = new SoundPlayer(SoundFilePath);
                _player.Load(); // 初回だけ読み込んでおく
            }

            _player.Play(); // 非同期で再生
        }
        catch
        {
            // 音が鳴らなくても操作は続行
        }
    }

    /// <summary>
    /// Disposes and clears the player only when the current Instance is a SoundService; Instance
    /// itself is left unchanged.
    /// </summary>
    internal static void ResetForTesting()
    {
        if (_instance is SoundService soundService)
        {
            soundService._player?.Dispose();
            soundService._player = null;
        }
    }
}
