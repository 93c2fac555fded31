/*
 * Drives a light remote: power, brightness and colour-temperature buttons each send one fixed
 * command name with the default parameter through the base send, and are disabled while a send is
 * in progress. No light state is tracked here; outcomes appear only as status messages.
 */
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels;

/// <summary>
/// 照明制御ViewModel
/// </summary>
public class LightViewModel : BaseViewModel
{
    private readonly InfraredRemoteDevice _device;

    public string DeviceName => _device.DeviceName;

    public System.Windows.Input.ICommand TurnOnCommand { get; }
    public System.Windows.Input.ICommand TurnOffCommand { get; }
    public System.Windows.Input.ICommand BrightnessUpCommand { get; }
    public System.Windows.Input.ICommand BrightnessDownCommand { get; }
    public System.Windows.Input.ICommand ColorTempUpCommand { get; }
    public System.Windows.Input.ICommand ColorTempDownCommand { get; }

    public LightViewModel(
        InfraredRemoteDevice device,
        ISwitchBotApiClient apiClient,
        System.Action<string>? onStatusUpdate = null)
        : base(apiClient, device.DeviceId, onStatusUpdate)
    {
        _device = device;

        TurnOnCommand = CreateSimpleCommand("turnOn");
        TurnOffCommand = CreateSimpleCommand("turnOff");
        BrightnessUpCommand = CreateSimpleCommand("brightnessUp");
        BrightnessDownCommand = CreateSimpleCommand("brightnessDown");
        // The property names are shortened, but the command strings sent are colorTemperatureUp
        // and colorTemperatureDown.
        ColorTempUpCommand = CreateSimpleCommand("colorTemperatureUp");
        ColorTempDownCommand = CreateSimpleCommand("colorTemperatureDown");
    }
}
