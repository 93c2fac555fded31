/*
 * Edits one macro and saves it as it changes. The constructor copies the macro's name, icon,
 * description, enabled flag and steps into bound backing fields. Each edit writes back into the
 * held Macro and calls RequestSave, which syncs the steps and restarts a 300 ms DispatcherTimer
 * whose tick passes the macro to UpdateMacro. A picker builds command steps from cached devices
 * and per-type command definitions, with an air-conditioner controller that composes a setAll
 * parameter. ExecuteAsync runs a snapshot of the current steps through the macro manager and
 * reports progress. Dispose saves at once if a debounced save is still pending.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Models.Enums;
using SwitchBotWin.Services;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels;

/// <summary>
/// マクロ編集ウィンドウのViewModel
/// </summary>
public class MacroEditorViewModel : BaseViewModel, IDisposable
{
    private readonly IMacroManager _macroManager;
    private readonly IDeviceManager _deviceManager;
    /// <summary>
    /// Created lazily on the first RequestSave and reused afterwards; while it is enabled, a save
    /// is pending.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _saveDebounceTimer;
    /// <summary>
    /// The model instance being edited; setters and RequestSave write into it, and it is the object
    /// passed to UpdateMacro.
    /// </summary>
    private Macro _macro;

    // ────────────────────────────────────────────────
    // 基本情報
    // ────────────────────────────────────────────────

    private string _macroName = "新しいマクロ";
    public string MacroName
    {
        get => _macroName;
        // Only a real change, as reported by SetProperty, reaches the model and schedules a save;
        // assigning the same name does nothing.
        set { if (SetProperty(ref _macroName, value)) { _macro.Name = value; RequestSave(); } }
    }

    private string _macroIcon = "⚡";
    public string MacroIcon
    {
        get => _macroIcon;
        set { if (SetProperty(ref _macroIcon, value)) { _macro.Icon = value; RequestSave(); } }
    }

    // アイコン選択肢
    public ObservableCollection<string> AvailableIcons { get; } = new()
    {
        "⚡", "🔌", "🔋", "💡", "📺", "💻", "📱",
        "🎮", "📻", "❄", "🔥", "🌬️", "🌡", "☀", "🌙",
        "🏠", "🚪", "🪟", "🛏️", "🛋️", "🚿", "🛁",
        "🧹", "🎬", "🎵", "🔊", "🔈", "🔇", "⏰", "🔒", "🔓",
        "🔄", "☕", "🍽️", "🏃", "🚶", "🚗", "🌟"
    };

    private string _macroDescription = string.Empty;
    public string MacroDescription
    {
        get => _macroDescription;
        set { if (SetProperty(ref _macroDescription, value)) { _macro.Description = value; RequestSave(); } }
    }

    private bool _isEnabled = true;
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (SetProperty(ref _isEnabled, value))
            {
                _macro.IsEnabled = value;
                RequestSave();
                // ExecuteCommand's CanExecute reads IsEnabled, so availability has to be
                // re-evaluated whenever it flips.
                NotifyAllCommandsCanExecuteChanged();
            }
        }
    }

    // ────────────────────────────────────────────────
    // コマンドフロー
    // ────────────────────────────────────────────────

    private ObservableCollection<MacroStep> _steps = new();
    public ObservableCollection<MacroStep> Steps
    {
        get => _steps;
        // The setter does not attach the CollectionChanged handler that the constructor adds to
        // the initial collection.
        set => SetProperty(ref _steps, value);
    }

    // ────────────────────────────────────────────────
    // 実行状態
    // ────────────────────────────────────────────────

    private bool _hasUnsavedChanges;
    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        set => SetProperty(ref _hasUnsavedChanges, value);
    }

    private bool _isExecuting;
    public bool IsExecuting
    {
        get => _isExecuting;
        set
        {
            if (SetProperty(ref _isExecuting, value))
            {
                // CanEdit is computed from IsExecuting and has no setter of its own, so its change
                // is raised here.
                OnPropertyChanged(nameof(CanEdit));
                NotifyAllCommandsCanExecuteChanged();
            }
        }
    }

    // 進捗
    private string _progressText = string.Empty;
    public string ProgressText
    {
        get => _progressText;
        set => SetProperty(ref _progressText, value);
    }

    private double _progressValue;
    public double ProgressValue
    {
        get => _progressValue;
        set => SetProperty(ref _progressValue, value);
    }

    public bool CanEdit => !IsExecuting;

    // ────────────────────────────────────────────────
    // デバイス/コマンド ピッカー
    // ────────────────────────────────────────────────

    public ObservableCollection<DeviceSelectItem> AvailableDevices { get; } = new();
    public ObservableCollection<CommandDefinition> AvailableCommands { get; } = new();

    private bool _isAddingCommand;
    public bool IsAddingCommand
    {
        get => _isAddingCommand;
        set => SetProperty(ref _isAddingCommand, value);
    }

    private CommandDefinition? _selectedCommandItem;
    public CommandDefinition? SelectedCommandItem
    {
        get => _selectedCommandItem;
        set
        {
            if (SetProperty(ref _selectedCommandItem, value))
            {
                // For generic devices the chosen preset drives the command fields. The five
                // category flags instead keep the name and parameter set by SelectTvCommand or the
                // AC controller. Clearing the selection to null leaves the fields untouched.
                if (value != null && IsGenericDeviceSelected)
                {
                    AddCommandName = value.Command;
                    AddCommandParameter = value.Parameter;
                    AddCommandType = value.CommandType;
                }
                OnPropertyChanged(nameof(SelectedCommandString));
                NotifyAllCommandsCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Used by the view to match the current command against preset strings of the form
    /// command:parameter.
    /// </summary>
    public string SelectedCommandString
    {
        get
        {
            if (IsGenericDeviceSelected && SelectedCommandItem != null)
            {
                return $"{SelectedCommandItem.Command}:{SelectedCommandItem.Parameter}";
            }
            if (IsAcSelected && AddCommandName == "setAll")
            {
                // Return plain turnOn for AC blocks, since setAll is invoked through selection state
                return "turnOn:default";
            }
            return $"{AddCommandName}:{AddCommandParameter}";
        }
    }

    // Device Category Checkboxes (Mutually Exclusive)
    private bool _isTvSelected;
    public bool IsTvSelected
    {
        get => _isTvSelected;
        set => SetProperty(ref _isTvSelected, value);
    }

    private bool _isAcSelected;
    public bool IsAcSelected
    {
        get => _isAcSelected;
        set => SetProperty(ref _isAcSelected, value);
    }

    private bool _isLightSelected;
    public bool IsLightSelected
    {
        get => _isLightSelected;
        set => SetProperty(ref _isLightSelected, value);
    }

    private bool _isFanSelected;
    public bool IsFanSelected
    {
        get => _isFanSelected;
        set => SetProperty(ref _isFanSelected, value);
    }

    private bool _isSpeakerSelected;
    public bool IsSpeakerSelected
    {
        get => _isSpeakerSelected;
        set => SetProperty(ref _isSpeakerSelected, value);
    }

    /// <summary>
    /// Computed from the five flags, whose setters do not raise it; SelectedAddDevice raises it
    /// after updating all of them.
    /// </summary>
    public bool IsGenericDeviceSelected =>
        !IsTvSelected && !IsAcSelected && !IsLightSelected && !IsFanSelected && !IsSpeakerSelected;

    // ────────────────────────────────────────────────
    // ビジュアル ACコントローラー状態フィールド (モードAC風コントローラーコピー)
    // ────────────────────────────────────────────────

    private int _acTemperature = 25;
    public int AcTemperature
    {
        get => _acTemperature;
        set
        {
            // Values outside the configured range are stored as the nearest bound, and the setAll
            // string is rebuilt only if the stored value changed.
            if (SetProperty(ref _acTemperature, Math.Clamp(value, AppConstants.AcMinTemperature, AppConstants.AcMaxTemperature)))
            {
                UpdateAcCommandString();
            }
        }
    }

    private AcMode _acSelectedMode = AcMode.Auto;
    public AcMode AcSelectedMode
    {
        get => _acSelectedMode;
        set
        {
            if (SetProperty(ref _acSelectedMode, value))
            {
                UpdateAcCommandString();
            }
        }
    }

    private FanSpeed _acSelectedFanSpeed = FanSpeed.Auto;
    public FanSpeed AcSelectedFanSpeed
    {
        get => _acSelectedFanSpeed;
        set
        {
            if (SetProperty(ref _acSelectedFanSpeed, value))
            {
                UpdateAcCommandString();
            }
        }
    }

    public ICommand AcIncreaseTempCommand { get; }
    public ICommand AcDecreaseTempCommand { get; }

    private void UpdateAcCommandString()
    {
        // Builds the setAll parameter as temperature, mode and fan speed cast to their integer
        // values, then on. For example, 22 with enum values 1 and 2 gives setAll:22,1,2,on.
        // SelectTvCommand splits this at the colon into the command setAll and the parameter
        // 22,1,2,on.
        var paramStr = $"{AcTemperature},{(int)AcSelectedMode},{(int)AcSelectedFanSpeed},on";
        var fullCmd = "setAll:" + paramStr;
        // Because the command here is setAll and not turnOn, SelectTvCommand stores the name and
        // parameter instead of calling back into this method.
        SelectTvCommandCommand.Execute(fullCmd);
    }

    public ICommand SelectTvCommandCommand { get; }

    private DeviceSelectItem? _selectedAddDevice;
    public DeviceSelectItem? SelectedAddDevice
    {
        get => _selectedAddDevice;
        set
        {
            if (SetProperty(ref _selectedAddDevice, value))
            {
                // Auto-update checkbox flags based on device types
                var typeName = value?.DeviceType;
                // Categories are chosen by exact DeviceType strings; any other type leaves all
                // flags false and the device counts as generic.
                IsTvSelected = typeName == "TV";
                IsAcSelected = typeName == "Air Conditioner";
                IsLightSelected = typeName == "Light" || typeName == "Color Bulb" || typeName == "LED Strip Light";
                IsFanSelected = typeName == "Fan";
                IsSpeakerSelected = typeName == "Speaker";
                OnPropertyChanged(nameof(IsGenericDeviceSelected));
                OnPropertyChanged(nameof(IsAcSettingsVisible));

                // Rebuilds the command list and selects its first entry. For a generic device,
                // that selection copies the preset into the AddCommand fields through the
                // SelectedCommandItem setter.
                UpdateAvailableCommands(value);
                
                // While editing, EditStep fills the fields from the step after this setter
                // returns, so nothing is reset here.
                if (_editingStep == null)
                {
                    if (IsAcSelected)
                    {
                        UpdateAcCommandString();
                    }
                    else
                    {
                        // Cleared explicitly because setting SelectedCommandItem to null does not
                        // touch these fields. As a result, a new non-AC selection ends up with no
                        // command chosen, even though UpdateAvailableCommands had picked the first
                        // one.
                        AddCommandName = string.Empty;
                        AddCommandParameter = string.Empty;
                        SelectedCommandItem = null;
                        OnPropertyChanged(nameof(SelectedCommandString));
                    }
                }
                NotifyAllCommandsCanExecuteChanged();
            }
        }
    }

    private string _addCommandName = string.Empty;
    public string AddCommandName
    {
        get => _addCommandName;
        set
        {
            if (SetProperty(ref _addCommandName, value))
            {
                // IsAcSettingsVisible depends on the command name, and ConfirmAddCommand's
                // CanExecute checks that the name is not empty.
                OnPropertyChanged(nameof(IsAcSettingsVisible));
                NotifyAllCommandsCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Hides the AC controller when the chosen command is turnOff and shows it for every other AC
    /// command.
    /// </summary>
    public bool IsAcSettingsVisible => IsAcSelected && AddCommandName != "turnOff";

    private string _addCommandParameter = string.Empty;
    public string AddCommandParameter
    {
        get => _addCommandParameter;
        set => SetProperty(ref _addCommandParameter, value);
    }

    private string _addCommandType = "command";
    public string AddCommandType
    {
        get => _addCommandType;
        set => SetProperty(ref _addCommandType, value);
    }

    private int _addDelayMs = 1000;
    public int AddDelayMs
    {
        get => _addDelayMs;
        // Values under 100 ms are raised to 100, so 50 is stored as 100.
        set => SetProperty(ref _addDelayMs, Math.Max(100, value));
    }

    // ────────────────────────────────────────────────
    // コマンド
    // ────────────────────────────────────────────────

    public ICommand ExecuteCommand { get; }
    public ICommand CancelExecutionCommand { get; }
    public ICommand AddCommandStepCommand { get; }
    public ICommand AddDelayStepCommand { get; }
    public ICommand RemoveStepCommand { get; }
    public ICommand MoveStepUpCommand { get; }
    public ICommand MoveStepDownCommand { get; }
    public ICommand ConfirmAddCommandCommand { get; }
    public ICommand CancelAddCommandCommand { get; }

    // ────────────────────────────────────────────────
    // コンストラクタ
    // ────────────────────────────────────────────────

    public MacroEditorViewModel(Macro macro, IMacroManager macroManager, IDeviceManager deviceManager,
        Action<string>? onStatusUpdate = null)
    {
        _macro = macro;
        _macroManager = macroManager;
        _deviceManager = deviceManager;
        _onStatusUpdate = onStatusUpdate;

        // Writes the backing fields rather than the properties so that loading does not trigger
        // RequestSave or command notifications.
        _macroName = macro.Name;
        _macroIcon = macro.Icon;
        _macroDescription = macro.Description;
        _isEnabled = macro.IsEnabled;
        // Works on a copy of the model's step list; edits reach the model only when RequestSave or
        // Dispose copies Steps back.
        _steps = new ObservableCollection<MacroStep>(macro.Steps);
        // Adding, removing or moving steps re-evaluates command availability; for example,
        // ExecuteCommand needs at least one step.
        _steps.CollectionChanged += (_, _) => NotifyAllCommandsCanExecuteChanged();

        // Devices must be loaded before any SelectedAddDevice assignment, because EditStep looks
        // devices up by id in AvailableDevices.
        BuildDeviceLists();

        ExecuteCommand = new AsyncRelayCommand(ExecuteAsync, () => !IsExecuting && Steps.Count > 0 && IsEnabled);
        CancelExecutionCommand = new RelayCommand(CancelExecution, () => IsExecuting);
        
        AddCommandStepCommand = new RelayCommand(() => IsAddingCommand = true, () => CanEdit);
        AddDelayStepCommand = new RelayCommand(AddDelayStep, () => CanEdit);
        RemoveStepCommand = new RelayCommand<object>(RemoveStep, _ => CanEdit);
        MoveStepUpCommand = new RelayCommand<object>(param => MoveStep(param, -1), _ => CanEdit);
        MoveStepDownCommand = new RelayCommand<object>(param => MoveStep(param, 1), _ => CanEdit);
        
        // A generic device needs a picked preset, while a categorized device needs only a
        // non-empty command name.
        ConfirmAddCommandCommand = new RelayCommand(ConfirmAddCommand, 
            () => SelectedAddDevice != null && (IsGenericDeviceSelected ? SelectedCommandItem != null : !string.IsNullOrEmpty(AddCommandName)));
        // Clearing the editing step matters, because while it is set, changing the device does not
        // reset the command fields.
        CancelAddCommandCommand = new RelayCommand(() => { IsAddingCommand = false; _editingStep = null; OnPropertyChanged(nameof(IsEditing)); });
        
        SelectTvCommandCommand = new RelayCommand<object>(SelectTvCommand);
        EditStepCommand = new RelayCommand<object>(EditStep, _ => CanEdit);

        // The bound check means that at the limit the setter is not called at all.
        AcIncreaseTempCommand = new RelayCommand(() => { if (AcTemperature < AppConstants.AcMaxTemperature) AcTemperature++; });
        AcDecreaseTempCommand = new RelayCommand(() => { if (AcTemperature > AppConstants.AcMinTemperature) AcTemperature--; });
    }

    private void BuildDeviceLists()
    {
        AvailableDevices.Clear();
        // Devices are listed in the saved category order; categories other than remotes and
        // physical add nothing.
        foreach (var cat in _deviceManager.GetCategoryOrder())
        {
            if (cat == "remotes")
            {
                var remotes = _deviceManager.LoadFromCache();
                // Remotes use their RemoteType as DeviceType, so the category flags in
                // SelectedAddDevice match on remote type names.
                foreach (var r in _deviceManager.ApplySavedOrder(remotes, "remotes", d => d.DeviceId))
                    AvailableDevices.Add(new DeviceSelectItem { DeviceId = r.DeviceId, DeviceName = r.DeviceName, DeviceType = r.RemoteType, Icon = "📱" });
            }
            else if (cat == "physical")
            {
                var physicalCached = _deviceManager.GetPhysicalDevicesFromCache();
                foreach (var d in _deviceManager.ApplySavedOrder(physicalCached, "physical", dev => dev.DeviceId))
                {
                    // Physical devices flagged as data devices are left out of the picker.
                    if (!d.IsDataDevice)
                        AvailableDevices.Add(new DeviceSelectItem { DeviceId = d.DeviceId, DeviceName = d.DeviceName, DeviceType = d.TypeDisplayName, Icon = d.Icon });
                }
            }
        }
    }

    // ────────────────────────────────────────────────
    // イベント・メソッド
    // ────────────────────────────────────────────────

    /// <summary>デバウンスを実行してマクロを保存する (300msの入力停止後に同期)</summary>
    private void RequestSave()
    {
        // ListView上の Steps と、マウス移動で順序入れ替えをサポートするため、
        // Steps を毎回 Macro.Steps の要素に同期し、保存をトリガーします
        _macro.Steps = new List<MacroStep>(this.Steps);
        // The model's step list is replaced with a fresh copy each time, and the change is raised
        // on the model itself.
        _macro.OnPropertyChanged(nameof(Macro.Steps)); // model is INotifyPropertyChanged
        HasUnsavedChanges = false;
        
        // The Tick handler is attached only once, when the timer is first created.
        if (_saveDebounceTimer == null)
        {
            _saveDebounceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _saveDebounceTimer.Tick += (s, e) =>
            {
                // Stopping inside the tick makes each restart produce exactly one UpdateMacro
                // call.
                _saveDebounceTimer.Stop();
                _macroManager.UpdateMacro(_macro);
            };
        }
        
        // Stop then Start restarts the 300 ms interval. If five keystrokes arrive 100 ms apart,
        // only one save runs, 300 ms after the last.
        _saveDebounceTimer.Stop();
        _saveDebounceTimer.Start();
    }

    private async Task ExecuteAsync()
    {
        // Setting this first disables every editing command until the finally block clears it,
        // whatever the outcome.
        IsExecuting = true;
        ProgressText = "実行準備中...";
        ProgressValue = 0;

        try
        {
            // The Progress instance is created here, so its callback runs on the context captured
            // at this point and can set bound properties.
            var progress = new Progress<MacroProgress>(p =>
            {
                // Skipping a zero total avoids dividing by zero. For step 2 of 5, the value is 2 /
                // 5 × 100 = 40.
                if (p.TotalSteps > 0)
                {
                    ProgressValue = (double)p.CurrentStep / p.TotalSteps * 100;
                    ProgressText = $"[{p.CurrentStep}/{p.TotalSteps}] {p.StepDescription}";
                }

                // The completion message replaces the step text and shows the error when one is
                // reported.
                if (p.IsCompleted)
                    ProgressText = p.Error != null ? $"✗ {p.Error}" : "✓ 完了";
            });

            // Executes a snapshot of the editor's current name, enabled flag and steps, so a run
            // does not wait for the debounced save.
            var macroToExecute = new Macro
            {
                Id = _macro.Id,
                Name = MacroName,
                IsEnabled = IsEnabled,
                Steps = new List<MacroStep>(Steps)
            };

            var result = await _macroManager.ExecuteVirtualMacroAsync(macroToExecute, progress);
            // The result string from the manager is passed on unchanged to the optional status
            // callback.
            _onStatusUpdate?.Invoke(result);
        }
        catch (Exception ex)
        {
            ProgressText = $"✗ 実行エラー: {ex.Message}";
            _onStatusUpdate?.Invoke($"✗ マクロ実行エラー: {ex.Message}");
        }
        finally
        {
            IsExecuting = false;
        }
    }

    private void CancelExecution()
    {
        // Only asks the manager to cancel; IsExecuting is cleared by ExecuteAsync's finally block
        // when the awaited run returns.
        _macroManager.CancelExecution();
    }

    // ────────────────────────────────────────────────
    // 編集機能
    // ────────────────────────────────────────────────

    private MacroStep? _editingStep;

    public bool IsEditing => _editingStep != null;
    public ICommand EditStepCommand { get; }

    private void EditStep(object? param)
    {
        if (param is MacroStep step)
        {
            // Set before SelectedAddDevice is assigned, so that setter skips its reset of the
            // command fields.
            _editingStep = step;
            OnPropertyChanged(nameof(IsEditing));

            if (step.Type == MacroStepType.Command)
            {
                IsAddingCommand = true;
                // A step whose device is no longer cached leaves the device null, and the command
                // list is emptied.
                SelectedAddDevice = AvailableDevices.FirstOrDefault(d => d.DeviceId == step.DeviceId);
                
                // Missing command or parameter values fall back to turnOn and default.
                var cmdName = step.Command ?? "turnOn";
                var paramValue = step.Parameter ?? "default";
                
                // AC パラメータ解析
                if (SelectedAddDevice?.DeviceType == "Air Conditioner" && cmdName == "setAll" && paramValue != "default")
                {
                    // Expects at least temperature, mode and fan speed; a fourth part is ignored,
                    // and unparsable or undefined values keep the current settings.
                    var parts = paramValue.Split(',');
                    if (parts.Length >= 3)
                    {
                        // The backing fields are written directly so the three setters do not each
                        // rebuild the setAll string; a single UpdateAcCommandString call follows
                        // the notifications.
                        if (int.TryParse(parts[0], out int temp)) _acTemperature = temp;
                        if (int.TryParse(parts[1], out int modeInt) && Enum.IsDefined(typeof(AcMode), modeInt))
                            _acSelectedMode = (AcMode)modeInt;
                        if (int.TryParse(parts[2], out int speedInt) && Enum.IsDefined(typeof(FanSpeed), speedInt))
                            _acSelectedFanSpeed = (FanSpeed)speedInt;

                        OnPropertyChanged(nameof(AcTemperature));
                        OnPropertyChanged(nameof(AcSelectedMode));
                        OnPropertyChanged(nameof(AcSelectedFanSpeed));
                        UpdateAcCommandString();
                    }
                }

                // コマンドリストから一致するアイテムを選択
                SelectedCommandItem = AvailableCommands.FirstOrDefault(c => c.Command == cmdName && c.Parameter == paramValue);
                
                // For AC and other categorized devices, or when no preset matches, the step's own
                // command, parameter and type are restored. Otherwise the matched preset has
                // already filled them through the SelectedCommandItem setter.
                if (SelectedCommandItem == null || !IsGenericDeviceSelected)
                {
                    AddCommandName = cmdName;
                    AddCommandParameter = paramValue;
                    AddCommandType = step.CommandType ?? "command";
                }
            }
        }
    }

    // コマンドステップを追加 / 更新するロジック
    private void ConfirmAddCommand()
    {
        if (SelectedAddDevice == null) return;

        var step = new MacroStep
        {
            Type = MacroStepType.Command,
            DeviceId = SelectedAddDevice.DeviceId,
            DeviceName = SelectedAddDevice.DeviceName,
            Command = AddCommandName,
            Parameter = AddCommandParameter,
            CommandType = AddCommandType
        };

        if (_editingStep != null)
        {
            // Replacing at the same index keeps the step's position. If the edited step has since
            // been removed, IndexOf returns -1 and the new step is discarded.
            var index = Steps.IndexOf(_editingStep);
            if (index >= 0)
            {
                Steps[index] = step;
            }
            _editingStep = null;
            OnPropertyChanged(nameof(IsEditing));
        }
        else
        {
            Steps.Add(step);
        }

        RequestSave();
        IsAddingCommand = false;
        
        // リセット
        AddCommandName = "turnOn";
        AddCommandParameter = "default";
        AddCommandType = "command";
    }

    private void AddDelayStep()
    {
        Steps.Add(new MacroStep
        {
            Type = MacroStepType.Delay,
            DelayMs = AddDelayMs
        });
        RequestSave();
    }

    private void RemoveStep(object? param)
    {
        if (param is MacroStep step)
        {
            // Removal is by reference; a step not in the list leaves it unchanged, but a save is
            // still requested.
            Steps.Remove(step);
            RequestSave();
        }
    }

    public void MoveStep(int oldIndex, int newIndex)
    {
        // Both indices must lie within the current list, otherwise the call is ignored without
        // saving.
        if (oldIndex < 0 || oldIndex >= Steps.Count || newIndex < 0 || newIndex >= Steps.Count) return;
        Steps.Move(oldIndex, newIndex);
        RequestSave();
    }

    private void MoveStep(object? param, int direction)
    {
        if (param is MacroStep step)
        {
            var oldIndex = Steps.IndexOf(step);
            var newIndex = oldIndex + direction;
            // Moving the first step up or the last step down gives an index outside the list and
            // is ignored; for example, 0 with direction -1 gives -1.
            if (newIndex < 0 || newIndex >= Steps.Count) return;
            Steps.Move(oldIndex, newIndex);
            RequestSave();
        }
    }

    // ────────────────────────────────────────────────
    // デバイス選択およびコマンドプリセット
    // ────────────────────────────────────────────────

    private void SelectTvCommand(object? parameter)
    {
        // Presets are turned into the same command:parameter string that buttons and the AC
        // controller pass in.
        if (parameter is CommandDefinition preset) parameter = $"{preset.Command}:{preset.Parameter}";
        if (parameter is string cmdStr)
        {
            // Split preset format "command:parameter"
            var parts = cmdStr.Split(':');
            var cmd = parts[0];
            // Without a colon, the parameter defaults to default; with more than one colon,
            // everything after the second is dropped.
            var param = parts.Length > 1 ? parts[1] : "default";
            
            // エアコン選択中の turnOn は、コントローラーの設定値から setAll を組み立てる
            if (IsAcSelected && cmd == "turnOn")
            {
                UpdateAcCommandString();
                return;
            }

            AddCommandName = cmd;
            AddCommandParameter = param;
            // Free-form strings with no matching preset leave SelectedCommandItem null while the
            // name and parameter are still stored.
            SelectedCommandItem = AvailableCommands.FirstOrDefault(c => c.Command == cmd && c.Parameter == param);
            OnPropertyChanged(nameof(SelectedCommandString));
        }
    }

    private void UpdateAvailableCommands(DeviceSelectItem? device)
    {
        AvailableCommands.Clear();
        // Cleared before the device check, so selecting no device also empties the command
        // selection.
        SelectedCommandItem = null;
        if (device == null) return;

        // 共通定義ファイルからコマンドを引く
        var commands = DeviceCommandDefinitions.GetCommandsForDeviceType(device.DeviceType);
        foreach (var cmd in commands)
        {
            AvailableCommands.Add(cmd);
        }

        if (AvailableCommands.Count > 0)
        {
            // Preselects the first command; for generic devices this copies it into the AddCommand
            // fields through the SelectedCommandItem setter.
            SelectedCommandItem = AvailableCommands[0];
        }
    }

    public void Dispose()
    {
        // ウィンドウを閉じる時にもしタイマーが稼働中(保存保留中)なら、即座に保存を行う
        if (_saveDebounceTimer != null && _saveDebounceTimer.IsEnabled)
        {
            _saveDebounceTimer.Stop();
            // Steps are copied back here because edits since the last RequestSave have not reached
            // the model.
            _macro.Steps = new List<MacroStep>(this.Steps);
            _macroManager.UpdateMacro(_macro);
        }
        
        _saveDebounceTimer?.Stop();
        GC.SuppressFinalize(this);
    }
}

/// <summary>コンボボックス上のデバイス表示項目</summary>
public class DeviceSelectItem
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string DeviceType { get; set; } = string.Empty;
    public string Icon { get; set; } = "📦";
    /// <summary>
    /// Combines icon, name and type, for example 📱 Living Room (TV); ToString returns the same text
    /// for controls that show items without a template.
    /// </summary>
    public string DisplayText => $"{Icon} {DeviceName} ({DeviceType})";
    
    public override string ToString() => DisplayText;
}
