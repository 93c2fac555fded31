/*
 * Exposes a TV infrared remote as bindable commands. Most buttons map to a fixed command name
 * through the base class helper, while the two channel-setting commands build their own
 * "SetChannel" request and send it through the shared SendCommandAsync. Typed channel text lives
 * in ChannelNumber, which SetChannelCommand reads only when it runs.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels
{
    /// <summary>
    /// テレビ用ViewModel
    /// </summary>
    public class TvViewModel : BaseViewModel
    {
        private readonly InfraredRemoteDevice _device;
        /// <summary>
        /// Starts empty, so SetChannelCommand sends nothing until a number is entered.
        /// </summary>
        private string _channelNumber = string.Empty;

        public string DeviceName => _device.DeviceName;

        public string ChannelNumber
        {
            get => _channelNumber;
            set => SetProperty(ref _channelNumber, value);
        }

        public ICommand TurnOnCommand { get; }
        public ICommand TurnOffCommand { get; }
        public ICommand SetChannelCommand { get; }
        public ICommand ChannelUpCommand { get; }
        public ICommand ChannelDownCommand { get; }
        public ICommand VolumeUpCommand { get; }
        public ICommand VolumeDownCommand { get; }
        public ICommand MuteCommand { get; }
        public ICommand SetChannelByNumberCommand { get; }

        public TvViewModel(InfraredRemoteDevice device, ISwitchBotApiClient apiClient, System.Action<string>? onStatusUpdate = null)
            : base(apiClient, device.DeviceId, onStatusUpdate)
        {
            _device = device;
            TurnOnCommand = CreateSimpleCommand("turnOn");
            TurnOffCommand = CreateSimpleCommand("turnOff");
            // Can run only while IsBusy is false, the same condition the numbered-button command
            // below uses.
            SetChannelCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(SetChannelAsync, () => !IsBusy);
            ChannelUpCommand = CreateSimpleCommand("channelAdd");
            ChannelDownCommand = CreateSimpleCommand("channelSub");
            VolumeUpCommand = CreateSimpleCommand("volumeAdd");
            VolumeDownCommand = CreateSimpleCommand("volumeSub");
            MuteCommand = CreateSimpleCommand("setMute");
            // The channel comes from the command parameter rather than ChannelNumber. A non-string
            // parameter, such as a boxed int, is ignored, and any string is sent unchanged without
            // the integer check SetChannelAsync applies.
            SetChannelByNumberCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand<object>(
                async param => { if (param is string ch) await SendCommandAsync(new CommandRequest { Command = "SetChannel", Parameter = ch, CommandType = "command" }); },
                _ => !IsBusy);
        }

        private async Task SetChannelAsync()
        {
            // Whitespace-only or non-integer text such as "12a" returns without sending anything,
            // while " 12 " passes and is sent as "12".
            if (string.IsNullOrWhiteSpace(ChannelNumber) || !int.TryParse(ChannelNumber.Trim(), out _))
                return;
            await SendCommandAsync(new CommandRequest { Command = "SetChannel", Parameter = ChannelNumber.Trim(), CommandType = "command" });
        }
    }
}
