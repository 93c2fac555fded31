using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels
{
    /// <summary>
    /// デバイス操作用ViewModelの基底クラス
    /// 共通のコマンド送信ロジック・state管理を提供
    /// </summary>
    public abstract class BaseViewModel : ObservableObject
    {
        protected readonly ISwitchBotApiClient _apiClient;
        protected readonly string _deviceId;
        protected Action<string>? _onStatusUpdate;

        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> _commandPropertyCache = new ConcurrentDictionary<Type, PropertyInfo[]>();

        private string _statusMessage = string.Empty;
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    // 通信中はボタンを無効化
                    NotifyAllCommandsCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// XAMLデザイナー用デフォルトコンストラクタ
        /// </summary>
        protected BaseViewModel()
        {
        }

        protected BaseViewModel(ISwitchBotApiClient apiClient, string deviceId, Action<string>? onStatusUpdate = null)
        {
            _apiClient = apiClient;
            _deviceId = deviceId;
            _onStatusUpdate = onStatusUpdate;
        }

        /// <summary>
        /// コマンドを送信する共通メソッド
        /// </summary>
        protected async Task SendCommandAsync(CommandRequest command)
        {
            // 操作音を再生
            Services.SoundService.PlayCommandSound();
            IsBusy = true;
            StatusMessage = "送信中...";

            try
            {
                var response = await _apiClient.SendCommandAsync(_deviceId, command);

                if (response.StatusCode == 100)
                {
                    StatusMessage = "✓ 送信成功";
                }
                else
                {
                    StatusMessage = $"✗ エラー: {response.Message}";
                }
            }
            catch (SwitchBotWin.Models.Exceptions.SwitchBotApiException ex)
            {
                StatusMessage = $"✗ {ex.Message}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"✗ 通信エラー: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
                _onStatusUpdate?.Invoke(StatusMessage);
            }
        }

        /// <summary>
        /// パラメータなしのシンプルコマンド送信
        /// </summary>
        protected async Task SendSimpleAsync(string command)
        {
            var request = new CommandRequest
            {
                Command = command,
                Parameter = "default",
                CommandType = "command"
            };
            await SendCommandAsync(request);
        }

        /// <summary>
        /// コマンドパラメータからコマンドを送信するジェネリックハンドラ
        /// </summary>
        protected async Task SendDefinedCommandAsync(object? parameter)
        {
            if (parameter is string commandName)
            {
                await SendSimpleAsync(commandName);
            }
        }

        /// <summary>
        /// 共通コマンドを作成するヘルパーメソッド
        /// </summary>
        protected ICommand CreateSimpleCommand(string commandName)
        {
            return new AsyncRelayCommand(() => SendSimpleAsync(commandName), () => !IsBusy);
        }


        /// <summary>
        /// リフレクションを使用してICommandプロパティの再評価を通知する
        /// </summary>
        protected void NotifyAllCommandsCanExecuteChanged()
        {
            var properties = _commandPropertyCache.GetOrAdd(GetType(), type =>
                type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && typeof(ICommand).IsAssignableFrom(p.PropertyType))
                    .ToArray());

            foreach (var prop in properties)
            {
                try
                {
                    if (prop.GetValue(this) is IRelayCommand command)
                    {
                        command.NotifyCanExecuteChanged();
                    }
                }
                catch
                {
                    // プロパティ取得時のエラーは無視する
                }
            }
        }
    }
}
