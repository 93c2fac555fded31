/*
 * Backs the settings dialog: the token and secret loaded from the settings manager, a save command
 * that refuses empty values and reports a failed save, and a connection test through a new API
 * client built from the values being edited.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Services;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels;

public class SettingsViewModel : BaseViewModel
{
    private readonly ISettingsManager _settingsManager;

    private string _token = string.Empty;
    public string Token
    {
        get => _token;
        set => SetProperty(ref _token, value);
    }

    private string _secret = string.Empty;
    public string Secret
    {
        get => _secret;
        set => SetProperty(ref _secret, value);
    }

    /// <summary>ダイアログを閉じる処理（true: 保存）</summary>
    public Action<bool?>? CloseAction { get; set; }

    public ICommand SaveCommand { get; }
    public ICommand TestConnectionCommand { get; }

    public SettingsViewModel(ISettingsManager settingsManager)
    {
        _settingsManager = settingsManager;
        // The fields are pre-filled from the saved settings, or stay empty when none exist; they
        // are set directly, so no change notification is raised during construction.
        if (settingsManager.Load() is { } saved)
        {
            _token = saved.Token;
            _secret = saved.Secret;
        }

        SaveCommand = new RelayCommand(Save);
        TestConnectionCommand = new AsyncRelayCommand(TestConnectionAsync, () => !IsBusy);
    }

    /// <summary>
    /// Save and the connection test both call this first; it writes the error to StatusMessage
    /// itself, so the caller only has to return.
    /// </summary>
    private bool HasBothValues()
    {
        if (!string.IsNullOrWhiteSpace(Token) && !string.IsNullOrWhiteSpace(Secret)) return true;
        StatusMessage = "✗ トークンとシークレットを入力してください";
        return false;
    }

    private void Save()
    {
        if (!HasBothValues()) return;
        if (!_settingsManager.Save(Token, Secret))
        {
            StatusMessage = "✗ 設定の保存に失敗しました";
            return;
        }
        // The dialog closes with true only after a successful save; on failure it stays open with
        // the error shown.
        CloseAction?.Invoke(true);
    }

    private async Task TestConnectionAsync()
    {
        if (!HasBothValues()) return;
        IsBusy = true;
        StatusMessage = "接続テスト中...";
        try
        {
            // A throwaway client built from the typed values lets them be tested before they are
            // saved, and using disposes it after the call.
            using var client = new SwitchBotApiClient(Token, Secret);
            // The third tuple item, the device count, is not shown here.
            var (success, message, _) = await client.TestConnectionAsync();
            StatusMessage = success ? $"✓ {message}" : $"✗ {message}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
