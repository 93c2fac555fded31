/*
 * Drives an air-conditioner remote: temperature, mode, fan speed and power are held as bindable
 * state, restored from the device's saved last state when present. Power buttons send plain
 * turnOn/turnOff, while the settings button packs the current values into one setAll command. Only
 * after a successful send are the local power flag and the device manager's stored status updated,
 * so a failed send leaves state unchanged.
 */
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Models.Enums;
using SwitchBotWin.Services;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels;

/// <summary>
/// エアコン制御ViewModel
/// </summary>
public class AirConditionerViewModel : BaseViewModel
{
    private readonly InfraredRemoteDevice _device;
    private readonly IDeviceManager _deviceManager;

    /// <summary>
    /// Temperature is kept in 16–30; 26 is used when no saved state exists.
    /// </summary>
    private int _temperature = 26;
    private AcMode _selectedMode = AcMode.Auto;
    private FanSpeed _selectedFanSpeed = FanSpeed.Auto;
    private bool _isPowerOn;

    public string DeviceName => _device.DeviceName;

    /// <summary>
    /// 設定温度（16-30°C）
    /// </summary>
    public int Temperature
    {
        get => _temperature;
        // Every assignment is clamped, so setting 35 stores 30 and setting 10 stores 16.
        set => SetProperty(ref _temperature, System.Math.Clamp(value, AppConstants.AcMinTemperature, AppConstants.AcMaxTemperature));
    }

    /// <summary>
    /// 選択された運転モード
    /// </summary>
    public AcMode SelectedMode
    {
        get => _selectedMode;
        set
        {
            // SetProperty returns true only when the value changed, so the dependent
            // IsTemperatureEnabled notification is raised only then.
            if (SetProperty(ref _selectedMode, value))
            {
                OnPropertyChanged(nameof(IsTemperatureEnabled));
            }
        }
    }

    /// <summary>
    /// 温度調整の有効/無効（送風モードの場合のみ無効）
    /// </summary>
    public bool IsTemperatureEnabled => SelectedMode != AcMode.Fan;

    /// <summary>
    /// 選択された風速
    /// </summary>
    public FanSpeed SelectedFanSpeed
    {
        get => _selectedFanSpeed;
        set => SetProperty(ref _selectedFanSpeed, value);
    }

    /// <summary>
    /// 電源状態
    /// </summary>
    public bool IsPowerOn
    {
        get => _isPowerOn;
        set => SetProperty(ref _isPowerOn, value);
    }

    // コマンド
    public System.Windows.Input.ICommand TurnOnCommand { get; }
    public System.Windows.Input.ICommand TurnOffCommand { get; }
    public System.Windows.Input.ICommand SendSettingsCommand { get; }
    public System.Windows.Input.ICommand IncreaseTemperatureCommand { get; }
    public System.Windows.Input.ICommand DecreaseTemperatureCommand { get; }

    public AirConditionerViewModel(
        InfraredRemoteDevice device,
        ISwitchBotApiClient apiClient,
        IDeviceManager deviceManager,
        System.Action<string>? onStatusUpdate = null)
        : base(apiClient, device.DeviceId, onStatusUpdate)
    {
        _device = device;
        _deviceManager = deviceManager;

        // 保存された状態があれば初期値を復元
        if (device.LastState != null)
        {
            // Fields are set directly here rather than through the properties, so no change
            // notifications are raised.
            _temperature = System.Math.Clamp(device.LastState.Temperature, AppConstants.AcMinTemperature, AppConstants.AcMaxTemperature);
            // A stored number with no matching enum member falls back to Auto rather than becoming
            // an undefined enum value.
            _selectedMode = System.Enum.IsDefined(typeof(AcMode), device.LastState.Mode)
                ? (AcMode)device.LastState.Mode
                : AcMode.Auto;
            _selectedFanSpeed = System.Enum.IsDefined(typeof(FanSpeed), device.LastState.FanSpeed)
                ? (FanSpeed)device.LastState.FanSpeed
                : FanSpeed.Auto;
            // Only the exact string "on" counts as powered on; anything else, including null,
            // means off.
            _isPowerOn = device.LastState.Power == "on";
        }

        // The busy check lets BaseViewModel disable these buttons while any send is in progress.
        TurnOnCommand = new AsyncRelayCommand(() => SendSimpleCommandAsync("turnOn"), () => !IsBusy);
        TurnOffCommand = new AsyncRelayCommand(() => SendSimpleCommandAsync("turnOff"), () => !IsBusy);
        SendSettingsCommand = new AsyncRelayCommand(SendSetAllAsync, () => !IsBusy);
        // The guard stops at the bounds, and the Temperature setter clamps as well.
        IncreaseTemperatureCommand = new RelayCommand(() => { if (Temperature < AppConstants.AcMaxTemperature) Temperature++; });
        DecreaseTemperatureCommand = new RelayCommand(() => { if (Temperature > AppConstants.AcMinTemperature) Temperature--; });
    }

    private async System.Threading.Tasks.Task SendSimpleCommandAsync(string command)
    {
        var success = await SendSimpleAsync(command);
        if (success)
        {
            // turnOn sets the flag true and turnOff sets it false; on failure nothing changes.
            IsPowerOn = (command == "turnOn");
            _deviceManager.UpdateAcStatusFromCommand(_device.DeviceId, command, "default");
        }
    }

    /// <summary>
    /// setAll コマンド送信
    /// </summary>
    private async System.Threading.Tasks.Task SendSetAllAsync()
    {
        const string powerState = "on";
        // パラメータ順序は厳守: [温度, モード番号, 風速番号, 電源状態]
        var parameter = $"{Temperature},{(int)SelectedMode},{(int)SelectedFanSpeed},{powerState}";
        var command = new CommandRequest
        {
            Command = "setAll",
            Parameter = parameter,
            CommandType = "command"
        };

        var success = await SendCommandAsync(command);

        if (success)
        {
            IsPowerOn = true;
            _deviceManager.UpdateAcStatusFromCommand(_device.DeviceId, command.Command, command.Parameter);
        }
    }
}
