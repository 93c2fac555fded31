using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels
{
    public class LightViewModel : BaseViewModel
    {
        private readonly InfraredRemoteDevice _device;

        public string DeviceName => _device.DeviceName;

        public ICommand TurnOnCommand { get; }
        public ICommand TurnOffCommand { get; }
        public ICommand BrightnessUpCommand { get; }
        public ICommand BrightnessDownCommand { get; }
        public ICommand ColorTempUpCommand { get; }
        public ICommand ColorTempDownCommand { get; }

        public LightViewModel(InfraredRemoteDevice device, ISwitchBotApiClient apiClient, Action<string>? onStatusUpdate = null)
            : base(apiClient, device.DeviceId, onStatusUpdate)
        {
            _device = device;

            TurnOnCommand = CreateSimpleCommand("turnOn");
            TurnOffCommand = CreateSimpleCommand("turnOff");
            BrightnessUpCommand = CreateSimpleCommand("brightnessUp");
            BrightnessDownCommand = CreateSimpleCommand("brightnessDown");
            ColorTempUpCommand = CreateSimpleCommand("colorTemperatureUp");
            ColorTempDownCommand = CreateSimpleCommand("colorTemperatureDown");
        }
    }
}
