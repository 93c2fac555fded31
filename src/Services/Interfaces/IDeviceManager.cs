using SwitchBotWin.Models;

namespace SwitchBotWin.Services.Interfaces;

/// <summary>
/// デバイス管理サービスのインターフェース
/// </summary>
public interface IDeviceManager
{
    /// <summary>
    /// エアコンの状態が更新されたときに発火するイベント
    /// </summary>
    event Action<DeviceLastState>? AcStatusUpdated;

    /// <summary>
    /// デバイスキャッシュからデバイス一覧を読み込む
    /// </summary>
    /// <returns>デバイス一覧</returns>
    List<InfraredRemoteDevice> LoadFromCache();

    /// <summary>
    /// キャッシュから物理デバイス（温湿度計など）を取得する
    /// </summary>
    List<SwitchBotDevice> GetPhysicalDevicesFromCache();

    /// <summary>
    /// APIからデバイス一覧を取得してキャッシュを更新する
    /// </summary>
    /// <returns>更新されたデバイス一覧</returns>
    Task<List<InfraredRemoteDevice>> RefreshFromApiAsync();

    /// <summary>
    /// デバイスキャッシュを保存する
    /// </summary>
    /// <returns>保存成功時は true</returns>
    bool SaveCache();

    /// <summary>
    /// デバイスの最終状態を更新する
    /// </summary>
    /// <param name="deviceId">デバイスID</param>
    /// <param name="state">最終状態</param>
    void UpdateLastState(string deviceId, DeviceLastState state);

    /// <summary>
    /// コマンド送信成功時にデバイスの状態を楽観的に更新する
    /// </summary>
    /// <param name="deviceId">デバイスID</param>
    /// <param name="commandName">送信したコマンド名</param>
    /// <param name="parameter">送信したコマンドパラメータ</param>
    void UpdateAcStatusFromCommand(string deviceId, string commandName, string parameter);

    /// <summary>
    /// 保存されている最新のエアコン状態を取得する
    /// </summary>
    DeviceLastState? GetLatestAcStatus();

    /// <summary>
    /// キャッシュの最終更新日時を取得する
    /// </summary>
    DateTime? GetLastUpdated();

    /// <summary>
    /// 指定カテゴリのデバイス順序を保存する
    /// </summary>
    /// <param name="category">カテゴリ（空文字は全体）</param>
    /// <param name="deviceIds">デバイスIDの順序リスト</param>
    void SaveDeviceOrder(string category, List<string> deviceIds);

    /// <summary>
    /// 指定カテゴリの保存済みデバイス順序を取得する
    /// </summary>
    /// <param name="category">カテゴリ（空文字は全体）</param>
    /// <returns>デバイスIDの順序リスト、未登録の場合は空リスト</returns>
    List<string> GetDeviceOrder(string category);

    /// <summary>
    /// カテゴリ並び順を保存する
    /// </summary>
    void SaveCategoryOrder(List<string> categoryOrder);

    /// <summary>
    /// カテゴリ並び順を取得する
    /// </summary>
    List<string> GetCategoryOrder();

    /// <summary>
    /// 保存された順序を適用してデバイスを並び替える
    /// </summary>
    /// <typeparam name="T">アイテムの型</typeparam>
    /// <param name="items">並び替え対象のアイテム</param>
    /// <param name="category">カテゴリ（空文字は全体）</param>
    /// <param name="idSelector">アイテムからIDを取得するセレクタ</param>
    /// <returns>並び替え済みのアイテム</returns>
    IEnumerable<T> ApplySavedOrder<T>(IEnumerable<T> items, string category, Func<T, string> idSelector);
}
