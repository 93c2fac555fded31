using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Models.Enums;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels
{
    public class AirConditionerViewModel : BaseViewModel
    {
        private readonly InfraredRemoteDevice _device;
        private readonly IDeviceManager _deviceManager;

        public string DeviceName => _device.DeviceName;

        private int _temperature = 26;
        public int Temperature
        {
            get => _temperature;
            set => SetProperty(ref _temperature, Math.Clamp(value, 16, 30));
        }

        private AcMode _selectedMode = AcMode.Auto;
        public AcMode SelectedMode
        {
            get => _selectedMode;
            set
            {
                if (SetProperty(ref _selectedMode, value))
                {
                    OnPropertyChanged(nameof(IsTemperatureEnabled));
                }
            }
        }

        public bool IsTemperatureEnabled => SelectedMode != AcMode.Fan;

        private FanSpeed _selectedFanSpeed = FanSpeed.Auto;
        public FanSpeed SelectedFanSpeed
        {
            get => _selectedFanSpeed;
            set => SetProperty(ref _selectedFanSpeed, value);
        }

        private bool _isPowerOn = false;
        public bool IsPowerOn
        {
            get => _isPowerOn;
            set => SetProperty(ref _isPowerOn, value);
        }

        public ICommand TurnOnCommand { get; }
        public ICommand TurnOffCommand { get; }
        public ICommand SendSettingsCommand { get; }
        public ICommand IncreaseTemperatureCommand { get; }
        public ICommand DecreaseTemperatureCommand { get; }

        public AirConditionerViewModel(
            InfraredRemoteDevice device,
            ISwitchBotApiClient apiClient,
            IDeviceManager deviceManager,
            Action<string>? onStatusUpdate = null)
            : base(apiClient, device.DeviceId, onStatusUpdate)
        {
            _device = device;
            _deviceManager = deviceManager;

            // 現在の状態を初期値としてセット
            if (device.LastState != null)
            {
                _temperature = Math.Clamp(device.LastState.Temperature, 16, 30);
                _selectedMode = Enum.IsDefined(typeof(AcMode), device.LastState.Mode) ? (AcMode)device.LastState.Mode : AcMode.Auto;
                _selectedFanSpeed = Enum.IsDefined(typeof(FanSpeed), device.LastState.FanSpeed) ? (FanSpeed)device.LastState.FanSpeed : FanSpeed.Auto;
                _isPowerOn = device.LastState.Power == "on";
            }

            // 電源操作
            TurnOnCommand = new AsyncRelayCommand(
                () => SendSimpleCommandAsync("turnOn"),
                () => !IsBusy);

            TurnOffCommand = new AsyncRelayCommand(
                () => SendSimpleCommandAsync("turnOff"),
                () => !IsBusy);

            // 設定送信 (パラメータ設定)
            SendSettingsCommand = new AsyncRelayCommand(SendSetAllAsync, () => !IsBusy);

            // 温度調整
            IncreaseTemperatureCommand = new RelayCommand(() =>
            {
                if (Temperature < 30) Temperature++;
            });

            DecreaseTemperatureCommand = new RelayCommand(() =>
            {
                if (Temperature > 16) Temperature--;
            });
        }

        private async Task SendSimpleCommandAsync(string command)
        {
            await SendSimpleAsync(command);
            IsPowerOn = command == "turnOn";
            _deviceManager.UpdateAcStatusFromCommand(_device.DeviceId, command, "default");
        }

        private async Task SendSetAllAsync()
        {
            IsPowerOn = true;
            string powerState = "on";
            string parameter = $"{Temperature},{(int)SelectedMode},{(int)SelectedFanSpeed},{powerState}";

            var command = new CommandRequest
            {
                Command = "setAll",
                Parameter = parameter,
                CommandType = "command"
            };

            await SendCommandAsync(command);
            _deviceManager.UpdateAcStatusFromCommand(_device.DeviceId, "setAll", parameter);
        }
    }
}
