/*
 * Shared base for device view models: it owns the busy flag and status text and funnels every
 * device command through SendCommandAsync. A send plays a sound, marks the model busy, calls the
 * API client for this device id, turns the response or exception into a status message, then
 * clears busy and reports the message to the optional callback. Toggling IsBusy re-evaluates
 * CanExecute on every public command property found by reflection, which is how buttons grey out
 * during a send.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Concurrent;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Services;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels;

/// <summary>
/// ViewModelのベースクラス
/// </summary>
public abstract class BaseViewModel : ObservableObject
{
    /// <summary>
    /// ICommand型プロパティの反射メタデータを型ごとにキャッシュ（毎回GetProperties()する無駄を回避）
    /// </summary>
    private static readonly ConcurrentDictionary<Type, System.Reflection.PropertyInfo[]> _commandPropertyCache = new();

    protected readonly ISwitchBotApiClient _apiClient;
    protected readonly string _deviceId;
    protected Action<string>? _onStatusUpdate;
    
    private string _statusMessage = string.Empty;
    private bool _isBusy;

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set 
        {
            if (SetProperty(ref _isBusy, value))
            {
                NotifyAllCommandsCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// リフレクションを使用してこのインスタンスが持つ全コマンドの実行可否評価を強制更新する
    /// </summary>
    protected void NotifyAllCommandsCanExecuteChanged()
    {
        // Looked up once per concrete type: public readable instance properties typed as ICommand;
        // only values that are IRelayCommand, which AsyncRelayCommand and RelayCommand both are,
        // get notified.
        var commandProperties = _commandPropertyCache.GetOrAdd(GetType(), type => type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            .Where(p => p.CanRead && typeof(System.Windows.Input.ICommand).IsAssignableFrom(p.PropertyType))
            .ToArray());

        foreach (var property in commandProperties)
        {
            // A getter that throws is skipped so the remaining commands are still notified.
            try
            {
                if (property.GetValue(this) is IRelayCommand command)
                {
                    command.NotifyCanExecuteChanged();
                }
            }
            catch
            {
                // プロパティ取得失敗時はバインディング通知を停止しない
            }
        }
    }

    /// <summary>
    /// Leaves the API client and device id unassigned, so a subclass using it must never call the
    /// send methods.
    /// </summary>
    protected BaseViewModel()
    {
    }

    protected BaseViewModel(
        ISwitchBotApiClient apiClient,
        string deviceId,
        Action<string>? onStatusUpdate = null)
    {
        _apiClient = apiClient;
        _deviceId = deviceId;
        _onStatusUpdate = onStatusUpdate;
    }

    /// <summary>
    /// コマンドを送信
    /// </summary>
    protected async Task<bool> SendCommandAsync(CommandRequest command)
    {
        // A second send while one is running returns false at once, with no sound, status change
        // or callback.
        if (IsBusy)
        {
            return false;
        }

        // コマンド送信音を再生
        SoundService.PlayCommandSound();

        IsBusy = true;
        StatusMessage = "送信中...";

        try
        {
            var response = await _apiClient.SendCommandAsync(_deviceId, command);

            // Only status code 100 counts as success; any other code shows the response's message.
            if (response.StatusCode == 100)
            {
                StatusMessage = "✓ 送信成功";
                return true;
            }

            StatusMessage = $"✗ エラー: {response.Message}";
            return false;
        }
        catch (Models.Exceptions.SwitchBotApiException ex)
        {
            StatusMessage = $"✗ {ex.Message}";
            return false;
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ 通信エラー: {ex.Message}";
            return false;
        }
        finally
        {
            // Runs on success, failure and exception alike, so busy is always cleared and the
            // callback always sees the final status.
            IsBusy = false;
            // 送信完了時にステータス更新を通知
            _onStatusUpdate?.Invoke(StatusMessage);
        }
    }

    /// <summary>
    /// シンプルなコマンドを送信（パラメータなし）
    /// </summary>
    protected async Task<bool> SendSimpleAsync(string command)
    {
        var commandRequest = new CommandRequest
        {
            Command = command,
            Parameter = "default",
            CommandType = "command"
        };

        return await SendCommandAsync(commandRequest);
    }

    /// <summary>
    /// Serves as a parameterized command handler: the parameter is the command name, and any
    /// non-string parameter is ignored without sending.
    /// </summary>
    protected async Task SendDefinedCommandAsync(object? parameter)
    {
        if (parameter is string commandName)
        {
            var commandRequest = new CommandRequest
            {
                Command = commandName,
                Parameter = "default",
                CommandType = "command"
            };
            await SendCommandAsync(commandRequest);
        }
    }

    protected ICommand CreateSimpleCommand(string commandName)
    {
        // コマンドにバインドされているボタンがクリックされたら、指定したコマンド名を使ってシンプルなコマンドを送信
        // IsBusyの状態に応じてボタンが無効化されるように、IsEnabledにはIsBusyの逆を指定している
        return new AsyncRelayCommand(() => SendSimpleAsync(commandName), () => !IsBusy);
    }
}
