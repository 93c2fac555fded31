using System.Collections.ObjectModel;
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.Services;

/// <summary>
/// ダイアログ表示サービスインターフェース
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// 設定ダイアログを表示する
    /// </summary>
    /// <param name="settingsManager">設定マネージャー</param>
    /// <param name="errorMessage">表示するエラーメッセージ（省略可）</param>
    /// <returns>保存された場合は true、キャンセルの場合は false、null は表示失敗</returns>
    bool? ShowSettingsDialog(ISettingsManager settingsManager, string? errorMessage = null);

    /// <summary>
    /// 使い方ダイアログを表示する
    /// </summary>
    void ShowAboutDialog();

    /// <summary>
    /// 統計情報ダイアログを表示する
    /// </summary>
    /// <param name="remainingApiCalls">残りAPI呼び出し回数</param>
    /// <param name="apiLimit">API呼び出し上限回数</param>
    /// <param name="devices">デバイスリスト</param>
    void ShowStatsDialog(int remainingApiCalls, int apiLimit, ObservableCollection<InfraredRemoteDevice> devices);

    /// <summary>
    /// 確認ダイアログを表示する
    /// </summary>
    /// <param name="message">確認メッセージ</param>
    /// <param name="title">ダイアログタイトル</param>
    /// <returns>OK の場合は true、キャンセルの場合は false</returns>
    bool Confirm(string message, string title);

    /// <summary>
    /// エラーメッセージを表示する
    /// </summary>
    /// <param name="message">エラーメッセージ</param>
    /// <param name="title">ダイアログタイトル</param>
    void ShowError(string message, string title);
}
