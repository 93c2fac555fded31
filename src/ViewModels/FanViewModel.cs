/*
 * Drives a fan remote: each button command sends one fixed command name with the default parameter
 * through the shared base send, and is disabled while a send is in progress. The view model keeps
 * no fan state of its own; results only reach the status message and callback.
 */
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels;

/// <summary>
/// 扇風機制御ViewModel
/// </summary>
public class FanViewModel : BaseViewModel
{
    private readonly InfraredRemoteDevice _device;

    public string DeviceName => _device.DeviceName;

    public System.Windows.Input.ICommand TurnOnCommand { get; }
    public System.Windows.Input.ICommand TurnOffCommand { get; }
    public System.Windows.Input.ICommand LowSpeedCommand { get; }
    public System.Windows.Input.ICommand MiddleSpeedCommand { get; }
    public System.Windows.Input.ICommand HighSpeedCommand { get; }
    public System.Windows.Input.ICommand SwingCommand { get; }
    public System.Windows.Input.ICommand TimerCommand { get; }

    public FanViewModel(
        InfraredRemoteDevice device,
        ISwitchBotApiClient apiClient,
        System.Action<string>? onStatusUpdate = null)
        : base(apiClient, device.DeviceId, onStatusUpdate)
    {
        _device = device;

        // Each CreateSimpleCommand call builds an independent command tied to one command name.
        TurnOnCommand = CreateSimpleCommand("turnOn");
        TurnOffCommand = CreateSimpleCommand("turnOff");
        LowSpeedCommand = CreateSimpleCommand("lowSpeed");
        MiddleSpeedCommand = CreateSimpleCommand("middleSpeed");
        HighSpeedCommand = CreateSimpleCommand("highSpeed");
        SwingCommand = CreateSimpleCommand("swing");
        TimerCommand = CreateSimpleCommand("timer");
    }
}
