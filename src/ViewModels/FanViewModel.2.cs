using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels
{
    public class FanViewModel : BaseViewModel
    {
        private readonly InfraredRemoteDevice _device;

        public string DeviceName => _device.DeviceName;

        public ICommand TurnOnCommand { get; }
        public ICommand TurnOffCommand { get; }
        public ICommand LowSpeedCommand { get; }
        public ICommand MiddleSpeedCommand { get; }
        public ICommand HighSpeedCommand { get; }
        public ICommand SwingCommand { get; }
        public ICommand TimerCommand { get; }

        public FanViewModel(InfraredRemoteDevice device, ISwitchBotApiClient apiClient, Action<string>? onStatusUpdate = null)
            : base(apiClient, device.DeviceId, onStatusUpdate)
        {
            _device = device;

            TurnOnCommand = CreateSimpleCommand("turnOn");
            TurnOffCommand = CreateSimpleCommand("turnOff");
            LowSpeedCommand = CreateSimpleCommand("lowSpeed");
            MiddleSpeedCommand = CreateSimpleCommand("middleSpeed");
            HighSpeedCommand = CreateSimpleCommand("highSpeed");
            SwingCommand = CreateSimpleCommand("swing");
            TimerCommand = CreateSimpleCommand("timer");
        }
    }
}
