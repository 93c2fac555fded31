using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels
{
    public class GenericRemoteViewModel : BaseViewModel
    {
        private readonly InfraredRemoteDevice _device;

        public string DeviceName => _device.DeviceName;
        public string RemoteType => _device.RemoteType;

        public static readonly List<CommandDefinition> MediaPlayerCommands = new()
        {
            new CommandDefinition { Command = "setMute", DisplayName = "ミュート", Icon = "🔇" },
            new CommandDefinition { Command = "FastForward", DisplayName = "早送り", Icon = "⏩" },
            new CommandDefinition { Command = "Rewind", DisplayName = "巻き戻し", Icon = "⏪" },
            new CommandDefinition { Command = "Next", DisplayName = "次", Icon = "⏭" },
            new CommandDefinition { Command = "Previous", DisplayName = "前", Icon = "⏮" },
            new CommandDefinition { Command = "Pause", DisplayName = "一時停止", Icon = "⏸" },
            new CommandDefinition { Command = "Play", DisplayName = "再生", Icon = "▶" },
            new CommandDefinition { Command = "Stop", DisplayName = "停止", Icon = "⏹" }
        };

        public static readonly List<CommandDefinition> SpeakerCommands = new()
        {
            new CommandDefinition { Command = "volumeAdd", DisplayName = "音量+", Icon = "🔊" },
            new CommandDefinition { Command = "volumeSub", DisplayName = "音量−", Icon = "🔉" },
            new CommandDefinition { Command = "setMute", DisplayName = "ミュート", Icon = "🔇" }
        };

        public static readonly List<CommandDefinition> EmptyCommands = new();

        public ObservableCollection<CommandDefinition> CommandButtons { get; }

        public ICommand SendDefinedCommandCommand { get; }

        public GenericRemoteViewModel(InfraredRemoteDevice device, ISwitchBotApiClient apiClient, List<CommandDefinition> commands, Action<string>? onStatusUpdate = null)
            : base(apiClient, device.DeviceId, onStatusUpdate)
        {
            _device = device;
            
            var defaultCommands = new List<CommandDefinition>
            {
                new CommandDefinition { Command = "turnOn", DisplayName = "電源 ON", Icon = "⚡" },
                new CommandDefinition { Command = "turnOff", DisplayName = "電源 OFF", Icon = "⏻" }
            };
            defaultCommands.AddRange(commands);

            CommandButtons = new ObservableCollection<CommandDefinition>(defaultCommands);
            SendDefinedCommandCommand = new AsyncRelayCommand<object?>(
                SendDefinedCommandAsync,
                _ => !IsBusy);
        }
    }
}
