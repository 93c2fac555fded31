/*
 * Holds app-wide limits and the application data directory. The directory lives in a mutable
 * static field, set to a SwitchBotWin folder under the user's ApplicationData special folder.
 * AppDataDir exposes it read-only, and SetAppDataDirForTest replaces it.
 */
using System;
using System.IO;

namespace SwitchBotWin.Services
{
    /// <summary>
    /// アプリケーション全体の定数定義。
    /// マジックナンバーを集約し、変更時の影響を一箇所に限定する。
    /// </summary>
    public static class AppConstants
    {
        /// <summary>HTTP リクエストのタイムアウト（秒）</summary>
        public const int HttpTimeoutSeconds = 30;

        /// <summary>API リトライの最大回数</summary>
        public const int ApiMaxRetries = 3;

        /// <summary>1 日あたりの API リクエスト上限</summary>
        public const int DailyApiLimit = 10_000;

        /// <summary>マクロ実行ステップ間の最小待機時間（ミリ秒）</summary>
        public const int MacroMinStepIntervalMs = 200;

        /// <summary>AC 温度の最低値（SwitchBot 公式仕様）</summary>
        public const int AcMinTemperature = 16;

        /// <summary>AC 温度の最高値（SwitchBot 公式仕様）</summary>
        public const int AcMaxTemperature = 30;

        /// <summary>double の誤差比較用イプシロン</summary>
        public const double DoubleComparisonEpsilon = 0.01;

        /// <summary>アプリケーションデータディレクトリのパス</summary>
        public static string AppDataDir => _appDataDir;

        /// <summary>テスト用: AppDataDir を上書きする。本番コードでは呼ばないこと。</summary>
        public static void SetAppDataDirForTest(string path) => _appDataDir = path;

        /// <summary>
        /// This is set once during the class's static initialization. AppDataDir reads the field on
        /// every access, so an override affects later reads. Paths that callers built and stored
        /// earlier keep the old directory.
        /// </summary>
        private static string _appDataDir =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SwitchBotWin");
    }
}
