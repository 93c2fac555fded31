/*
 * Drives an infrared remote whose buttons come from a list: power on and off are always placed
 * first, followed by the caller's command definitions, such as the media-player or speaker sets
 * defined here. Every button binds to one shared command, which sends the command name passed as
 * its parameter with the default parameter.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels;

/// <summary>
/// 汎用赤外線リモコン（TV以外）制御ViewModel
/// </summary>
public class GenericRemoteViewModel : BaseViewModel
{
    private readonly InfraredRemoteDevice _device;

    public string DeviceName => _device.DeviceName;
    
    public string RemoteType => _device.RemoteType;

    public ObservableCollection<CommandDefinition> CommandButtons { get; }
    public System.Windows.Input.ICommand SendDefinedCommandCommand { get; }

    public GenericRemoteViewModel(
        InfraredRemoteDevice device,
        ISwitchBotApiClient apiClient,
        List<CommandDefinition> commands,
        System.Action<string>? onStatusUpdate = null)
        : base(apiClient, device.DeviceId, onStatusUpdate)
    {
        _device = device;

        var allCommands = new List<CommandDefinition>
        {
            new CommandDefinition { Command = "turnOn", DisplayName = "電源 ON", Icon = "⚡" },
            new CommandDefinition { Command = "turnOff", DisplayName = "電源 OFF", Icon = "⏻" }
        };
        
        // Caller commands are appended after the two power buttons, so a list that also holds
        // turnOn shows it twice.
        allCommands.AddRange(commands);
        CommandButtons = new ObservableCollection<CommandDefinition>(allCommands);
        
        // A parameter that is not a string, such as a whole definition object, sends nothing.
        SendDefinedCommandCommand = new AsyncRelayCommand<object>(SendDefinedCommandAsync, _ => !IsBusy);
    }

    /// <summary>
    /// Static and shared across instances; the constructor copies the entries into its own list, so
    /// these lists themselves are not modified.
    /// </summary>
    public static readonly List<CommandDefinition> MediaPlayerCommands = 
    [
        new CommandDefinition { Command = "setMute", DisplayName = "ミュート", Icon = "🔇" },
        new CommandDefinition { Command = "FastForward", DisplayName = "早送り", Icon = "⏩" },
        new CommandDefinition { Command = "Rewind", DisplayName = "巻き戻し", Icon = "⏪" },
        new CommandDefinition { Command = "Next", DisplayName = "次", Icon = "⏭" },
        new CommandDefinition { Command = "Previous", DisplayName = "前", Icon = "⏮" },
        new CommandDefinition { Command = "Pause", DisplayName = "一時停止", Icon = "⏸" },
        new CommandDefinition { Command = "Play", DisplayName = "再生", Icon = "▶" },
        new CommandDefinition { Command = "Stop", DisplayName = "停止", Icon = "⏹" }
    ];

    public static readonly List<CommandDefinition> SpeakerCommands = 
    [
        new CommandDefinition { Command = "volumeAdd", DisplayName = "音量+", Icon = "🔊" },
        new CommandDefinition { Command = "volumeSub", DisplayName = "音量−", Icon = "🔉" },
        new CommandDefinition { Command = "setMute", DisplayName = "ミュート", Icon = "🔇" }
    ];

    /// <summary>
    /// Gives a remote with only the two power buttons.
    /// </summary>
    public static readonly List<CommandDefinition> EmptyCommands = [];
}
