using SwitchBotWin.Models;

namespace SwitchBotWin.Services.Interfaces;

/// <summary>
/// マクロ管理サービスのインターフェース
/// </summary>
public interface IMacroManager
{
    /// <summary>
    /// マクロ一覧が変更されたときに発火するイベント
    /// </summary>
    event Action<Macro>? MacroUpdated;

    /// <summary>
    /// マクロ一覧を読み込む
    /// </summary>
    /// <returns>マクロ一覧</returns>
    List<Macro> LoadMacros();

    /// <summary>
    /// マクロ一覧を取得する
    /// </summary>
    /// <returns>マクロ一覧</returns>
    List<Macro> GetMacros();

    /// <summary>
    /// マクロをIDで取得する
    /// </summary>
    /// <param name="id">マクロID</param>
    /// <returns>マクロ、見つからない場合は null</returns>
    Macro? GetMacroById(string id);

    /// <summary>
    /// 新しいマクロを作成する
    /// </summary>
    /// <param name="name">マクロ名</param>
    /// <returns>作成されたマクロ</returns>
    Macro CreateMacro(string name = "新しいマクロ");

    /// <summary>
    /// マクロを更新する
    /// </summary>
    /// <param name="macro">更新するマクロ</param>
    /// <returns>更新成功時は true</returns>
    bool UpdateMacro(Macro macro);

    /// <summary>
    /// マクロを削除する
    /// </summary>
    /// <param name="id">削除するマクロID</param>
    /// <returns>削除成功時は true</returns>
    bool DeleteMacro(string id);

    /// <summary>
    /// 仮想マクロ（ローカルステップ）を実行する
    /// </summary>
    /// <param name="macro">実行するマクロ</param>
    /// <param name="progress">進捗通知</param>
    /// <param name="token">キャンセルトークン</param>
    /// <returns>null=成功、文字列=エラー（中止原因など）</returns>
    Task<string?> ExecuteVirtualMacroAsync(Macro macro, IProgress<MacroProgress>? progress = null, CancellationToken token = default);

    /// <summary>
    /// 現在のマクロ実行をキャンセルする
    /// </summary>
    void CancelExecution();
}
