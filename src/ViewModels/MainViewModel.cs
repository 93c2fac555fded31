/*
 * The main window's view model. Loads both device lists from the cache at start and refreshes them
 * from the API, filters them for the sidebar and the dashboard with DeviceFilterService, applies
 * and saves the user's orders, opens the selected remote, physical device or macro in the content
 * area, and loads and saves the window state.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Helpers;
using SwitchBotWin.Models;
using SwitchBotWin.Models.Enums;
using SwitchBotWin.Models.Exceptions;
using SwitchBotWin.Services;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels;

/// <summary>
/// Keeps the unfiltered device lists in two fields and rebuilds the three bound collections from
/// them whenever the filter, the data or a device's sensor status changes.
/// </summary>
public class MainViewModel : BaseViewModel, IEditModeAware
{
    private readonly SwitchBotApiClient _api;
    private readonly DeviceManager _deviceManager;
    private readonly MacroManager _macroManager;
    private readonly ISettingsManager _settingsManager;
    private readonly IDialogService _dialogService;
    private readonly DeviceFilterService _filterService;
    private readonly WindowStateManager _windowStateManager;
    /// <summary>
    /// These are the full lists; Remotes, Sensors and PhysicalDevices only hold filtered, ordered
    /// copies, so a refresh replaces these fields and then calls RebuildLists.
    /// </summary>
    private List<InfraredRemoteDevice> _allRemotes;
    private List<SwitchBotDevice> _allPhysical;

    public DashboardLayoutViewModel DashboardLayout { get; }
    public MacroManagementViewModel MacroManagement { get; }
    public Models.WindowState WindowState { get; }
    public bool IsEditMode => DashboardLayout.IsEditMode;

    public ObservableCollection<InfraredRemoteDevice> Remotes { get; } = new();
    public ObservableCollection<SwitchBotDevice> Sensors { get; } = new();
    public ObservableCollection<SwitchBotDevice> PhysicalDevices { get; } = new();
    public ObservableCollection<string> FilterTypes { get; } = new();
    public ObservableCollection<string> PhysicalStatusLines { get; } = new();

    /// <summary>
    /// The all-devices text is the fallback filter: a null assignment, and any saved or current
    /// filter missing from FilterTypes, become this value.
    /// </summary>
    private string _selectedFilter = "全て";
    public string SelectedFilter
    {
        get => _selectedFilter;
        // ApplyFilter runs here only on a real change; RebuildLists calls ApplyFilter itself when
        // the filter stays the same.
        set { if (SetProperty(ref _selectedFilter, value ?? "全て")) ApplyFilter(); }
    }

    /// <summary>
    /// Recomputed on each read; RefreshAsync raises its change after a refresh, and with no update
    /// time the fixed none text is shown.
    /// </summary>
    public string LastUpdatedText => _deviceManager.GetLastUpdated() is DateTime t
        ? $"最終更新: {t.ToLocalTime():yyyy/MM/dd HH:mm}" : "最終更新: なし";

    /// <summary>
    /// Re-read whenever DeviceManager raises AcStatusUpdated, which the constructor hooks to raise
    /// this property's change.
    /// </summary>
    public string LatestAcStatusText => AcStatusHelper.FormatStatus(_deviceManager.GetLatestAcStatus()!);

    public InfraredRemoteDevice? SelectedRemote { get; private set; }

    private SwitchBotDevice? _selectedPhysicalDevice;
    public SwitchBotDevice? SelectedPhysicalDevice
    {
        get => _selectedPhysicalDevice;
        private set => SetProperty(ref _selectedPhysicalDevice, value);
    }

    /// <summary>
    /// A remote panel's view model, a MacroEditorViewModel, or this model for the physical device
    /// panel; null shows the dashboard.
    /// </summary>
    private object? _currentPanel;
    public object? CurrentPanel
    {
        get => _currentPanel;
        private set
        {
            // The outgoing panel is disposed only when it is a different object, is IDisposable
            // and is not this view model, which doubles as the physical device panel and must stay
            // usable.
            if (_currentPanel != value && _currentPanel is IDisposable old && _currentPanel != this) old.Dispose();
            // IsDashboardVisible depends on CurrentPanel, so its change is raised only when
            // SetProperty reports that the panel really changed.
            if (SetProperty(ref _currentPanel, value)) OnPropertyChanged(nameof(IsDashboardVisible));
        }
    }

    public bool IsDashboardVisible => CurrentPanel == null;

    public ICommand RefreshCommand { get; }
    public ICommand OpenItemCommand { get; }
    public ICommand ShowDashboardCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand ShowStatsCommand { get; }
    public ICommand ShowAboutCommand { get; }

    public MainViewModel(SwitchBotApiClient api, DeviceManager deviceManager, MacroManager macroManager,
        ISettingsManager settingsManager, IDialogService dialogService, DeviceFilterService filterService,
        WindowStateManager windowStateManager)
    {
        _api = api;
        _deviceManager = deviceManager;
        _macroManager = macroManager;
        _settingsManager = settingsManager;
        _dialogService = dialogService;
        _filterService = filterService;
        _windowStateManager = windowStateManager;
        // One status callback is shared by the macro views and every remote panel, so all their
        // messages end up in this model's StatusMessage.
        _onStatusUpdate = message => StatusMessage = message;
        _deviceManager.AcStatusUpdated += _ => OnPropertyChanged(nameof(LatestAcStatusText));

        // The cached lists are read before the layout and macro models are built;
        // RestoreWindowState later filters them and reselects the saved item.
        _allRemotes = _deviceManager.LoadFromCache();
        _allPhysical = _deviceManager.GetPhysicalDevicesFromCache();

        // ShowDashboard is passed in so the layout model can call it to return the content area to
        // the dashboard.
        DashboardLayout = new DashboardLayoutViewModel(_deviceManager, ShowDashboard)
        {
            CategoryOrder = new ObservableCollection<string>(_deviceManager.GetCategoryOrder())
        };
        MacroManagement = new MacroManagementViewModel(_macroManager, _deviceManager, _dialogService, _onStatusUpdate);
        // Choosing a macro clears both device selections and opens a new editor, and the
        // CurrentPanel setter disposes the previous panel; a null macro is ignored, so clearing
        // the macro selection leaves the panel alone.
        MacroManagement.SelectedMacroChanged += macro =>
        {
            if (macro == null) return;
            SelectedRemote = null;
            SelectedPhysicalDevice = null;
            CurrentPanel = new MacroEditorViewModel(macro, _macroManager, _deviceManager, _onStatusUpdate);
        };
        // Macros are loaded before RestoreWindowState, which needs them both for the filter types
        // and to reselect a saved macro.
        MacroManagement.LoadMacros();

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        OpenItemCommand = new RelayCommand<object>(OpenItem);
        ShowDashboardCommand = new RelayCommand(ShowDashboard);
        OpenSettingsCommand = new RelayCommand(() => OpenSettings());
        // The stats dialog gets a copy of the full remote list rather than the filtered Remotes
        // collection, so its count covers every remote.
        ShowStatsCommand = new RelayCommand(() => _dialogService.ShowStatsDialog(
            _api.RemainingApiCalls, _api.DailyApiLimit, new ObservableCollection<InfraredRemoteDevice>(_allRemotes)));
        ShowAboutCommand = new RelayCommand(_dialogService.ShowAboutDialog);

        // Restoring needs the cached lists and macros loaded above; MainWindow later reads this
        // same WindowState object for its bounds.
        WindowState = _windowStateManager.Load();
        RestoreWindowState();
    }

    private void RestoreWindowState()
    {
        var ws = WindowState;
        DashboardLayout.IsRemoteExpanded = ws.IsRemoteExpanded;
        DashboardLayout.IsSensorExpanded = ws.IsSensorExpanded;
        DashboardLayout.IsPhysicalExpanded = ws.IsPhysicalExpanded;
        DashboardLayout.IsMacroExpanded = ws.IsMacroExpanded;
        DashboardLayout.IsDashRemoteExpanded = ws.IsDashRemoteExpanded;
        DashboardLayout.IsDashSensorExpanded = ws.IsDashSensorExpanded;
        DashboardLayout.IsDashPhysicalExpanded = ws.IsDashPhysicalExpanded;
        DashboardLayout.IsDashMacroExpanded = ws.IsDashMacroExpanded;
        DashboardLayout.IsDashSystemExpanded = ws.IsDashSystemExpanded;
        // RebuildLists must run before the saved filter is checked, because FilterTypes is empty
        // until then.
        RebuildLists();
        // A saved filter that is no longer offered, such as a type with no devices left, falls
        // back to the all value.
        SelectedFilter = FilterTypes.Contains(ws.SelectedFilter) ? ws.SelectedFilter : "全て";
        // Reselection tries a remote first, then a physical device, then a macro; the object casts
        // let ?? join the three types, and if nothing matches OpenItem gets null and the dashboard
        // stays.
        OpenItem((object?)_allRemotes.FirstOrDefault(r => r.DeviceId == ws.SelectedDeviceId)
            ?? (object?)_allPhysical.FirstOrDefault(d => d.DeviceId == ws.SelectedPhysicalDeviceId)
            ?? MacroManagement.Macros.FirstOrDefault(m => m.Id == ws.SelectedMacroId));
    }

    /// <summary>閉じる時にウィンドウ状態と選択を保存する（位置とサイズは MainWindow が書き込む）</summary>
    public void SaveWindowState()
    {
        var ws = WindowState;
        ws.SelectedFilter = SelectedFilter;
        ws.IsRemoteExpanded = DashboardLayout.IsRemoteExpanded;
        ws.IsSensorExpanded = DashboardLayout.IsSensorExpanded;
        ws.IsPhysicalExpanded = DashboardLayout.IsPhysicalExpanded;
        ws.IsMacroExpanded = DashboardLayout.IsMacroExpanded;
        ws.IsDashRemoteExpanded = DashboardLayout.IsDashRemoteExpanded;
        ws.IsDashSensorExpanded = DashboardLayout.IsDashSensorExpanded;
        ws.IsDashPhysicalExpanded = DashboardLayout.IsDashPhysicalExpanded;
        ws.IsDashMacroExpanded = DashboardLayout.IsDashMacroExpanded;
        ws.IsDashSystemExpanded = DashboardLayout.IsDashSystemExpanded;
        // Opening one kind of item clears the other selections, so usually only one of these three
        // IDs is saved.
        ws.SelectedDeviceId = SelectedRemote?.DeviceId;
        ws.SelectedPhysicalDeviceId = SelectedPhysicalDevice?.DeviceId;
        ws.SelectedMacroId = MacroManagement.SelectedMacro?.Id;
        _windowStateManager.Save(ws);
    }

    private async Task RefreshAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        StatusMessage = "更新中...";
        try
        {
            _allRemotes = await _deviceManager.RefreshFromApiAsync();
            // The old physical list is kept so each new device object can take over sensor
            // capabilities learned from earlier status reads; each new device is offered every old
            // device object.
            var previous = _allPhysical;
            _allPhysical = _deviceManager.GetPhysicalDevicesFromCache();
            foreach (var device in _allPhysical)
                foreach (var old in previous) device.InheritSensorCapabilities(old);
            RebuildLists();
            OnPropertyChanged(nameof(LastUpdatedText));
            // The count is remotes plus physical devices, e.g. 5 remotes and 3 physical devices
            // report 8.
            StatusMessage = $"✓ デバイス{_allRemotes.Count + _allPhysical.Count}台を取得しました";
        }
        catch (SwitchBotApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            StatusMessage = $"✗ {ex.Message}";
            OpenSettings(ex.Message);
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ {ex.Message}";
            _dialogService.ShowError(ex.Message, "更新エラー");
        }
        finally
        {
            // IsBusy is cleared in finally so a failed refresh does not block the next one.
            IsBusy = false;
        }
    }

    /// <summary>新しいトークンはクライアント作成時にしか渡せないため、保存後はアプリを再起動する</summary>
    private void OpenSettings(string? errorMessage = null)
    {
        if (_dialogService.ShowSettingsDialog(_settingsManager, errorMessage) != true) return;
        // The running executable is started again with no arguments before this instance shuts
        // down, and App's OnExit then saves the call count.
        Process.Start(Environment.ProcessPath!);
        Application.Current.Shutdown();
    }

    private void RebuildLists()
    {
        FilterTypes.Clear();
        // The filter types are rebuilt from the full lists plus whether any macro exists.
        foreach (var type in _filterService.RebuildFilterTypes(_allRemotes, _allPhysical, MacroManagement.Macros.Count > 0))
            FilterTypes.Add(type);
        // When the current filter is gone, the setter's change runs ApplyFilter; otherwise
        // ApplyFilter is called directly so the new data is still shown.
        if (!FilterTypes.Contains(SelectedFilter)) SelectedFilter = "全て";
        else ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The filter service splits the physical devices into sensors and controllable devices;
        // each list then gets the saved order under the category key that MoveDevice saves under.
        _filterService.FilterDevices(SelectedFilter, _allRemotes, _allPhysical, out var remotes, out var sensors, out var control);
        Reset(Remotes, _deviceManager.ApplySavedOrder(remotes, "remotes", d => d.DeviceId));
        Reset(Sensors, _deviceManager.ApplySavedOrder(sensors, "sensors", d => d.DeviceId));
        Reset(PhysicalDevices, _deviceManager.ApplySavedOrder(control, "physical", d => d.DeviceId));
        MacroManagement.ApplyFilter(SelectedFilter);
    }

    private static void Reset<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Clearing and re-adding keeps the same collection instance that the views are bound to.
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>ダッシュボードのカードをドラッグで並び替え、その順序を保存する</summary>
    public void MoveDevice(string category, int oldIndex, int newIndex)
    {
        // The category keys match those ApplyFilter reads orders with; an unknown category is
        // ignored.
        switch (category)
        {
            case "remotes": MoveAndSave(Remotes, category, oldIndex, newIndex, d => d.DeviceId); break;
            case "sensors": MoveAndSave(Sensors, category, oldIndex, newIndex, d => d.DeviceId); break;
            case "physical": MoveAndSave(PhysicalDevices, category, oldIndex, newIndex, d => d.DeviceId); break;
            case "macros": MacroManagement.MoveMacro(oldIndex, newIndex); break;
        }
    }

    private void MoveAndSave<T>(ObservableCollection<T> items, string category, int oldIndex, int newIndex, Func<T, string> idSelector)
    {
        // Out-of-range indexes change nothing and save nothing, e.g. oldIndex 3 in a 3-item list.
        if (oldIndex < 0 || newIndex < 0 || oldIndex >= items.Count || newIndex >= items.Count) return;
        items.Move(oldIndex, newIndex);
        // The IDs are saved in the collection's current order under the category key, which
        // ApplyFilter later reads through ApplySavedOrder.
        _deviceManager.SaveDeviceOrder(category, items.Select(idSelector).ToList());
    }

    private void ShowDashboard()
    {
        SelectedRemote = null;
        SelectedPhysicalDevice = null;
        // The macro handler ignores null, so clearing SelectedMacro leaves the panel alone;
        // CurrentPanel = null then disposes the open panel.
        MacroManagement.SelectedMacro = null;
        CurrentPanel = null;
    }

    private void OpenItem(object? item)
    {
        switch (item)
        {
            case InfraredRemoteDevice remote:
                // ShowDashboard clears every selection and disposes the current panel before the
                // new one is set.
                ShowDashboard();
                SelectedRemote = remote;
                CurrentPanel = CreateRemotePanel(remote);
                break;
            case SwitchBotDevice device:
                ShowDashboard();
                // The status read is not awaited: the panel shows the loading line at once, and
                // ShowPhysicalDeviceAsync catches its own exceptions.
                _ = ShowPhysicalDeviceAsync(device);
                break;
            case Macro macro:
                // Only the selection is set here; opening the editor is left to the
                // SelectedMacroChanged handler registered in the constructor.
                MacroManagement.SelectedMacro = macro;
                break;
        }
    }

    /// <summary>
    /// DVD, set-top box and streamer share the media player command set, a speaker gets the speaker
    /// set, and any other type gets a generic panel with the EmptyCommands set.
    /// </summary>
    private BaseViewModel CreateRemotePanel(InfraredRemoteDevice remote) => remote.RemoteType switch
    {
        RemoteType.AirConditioner => new AirConditionerViewModel(remote, _api, _deviceManager, _onStatusUpdate),
        RemoteType.TV => new TvViewModel(remote, _api, _onStatusUpdate),
        RemoteType.Light => new LightViewModel(remote, _api, _onStatusUpdate),
        RemoteType.Fan => new FanViewModel(remote, _api, _onStatusUpdate),
        RemoteType.DVD or RemoteType.SetTopBox or RemoteType.Streamer =>
            new GenericRemoteViewModel(remote, _api, GenericRemoteViewModel.MediaPlayerCommands, _onStatusUpdate),
        RemoteType.Speaker => new GenericRemoteViewModel(remote, _api, GenericRemoteViewModel.SpeakerCommands, _onStatusUpdate),
        _ => new GenericRemoteViewModel(remote, _api, GenericRemoteViewModel.EmptyCommands, _onStatusUpdate)
    };

    private async Task ShowPhysicalDeviceAsync(SwitchBotDevice device)
    {
        // This view model itself becomes the panel, so the view shows SelectedPhysicalDevice and
        // PhysicalStatusLines, and the CurrentPanel setter never disposes it.
        SelectedPhysicalDevice = device;
        CurrentPanel = this;
        PhysicalStatusLines.Clear();
        PhysicalStatusLines.Add("取得中...");
        try
        {
            var response = await _api.GetDeviceStatusAsync(device.DeviceId);
            PhysicalStatusLines.Clear();
            // A statusCode other than 100, or a missing body, shows the API message instead of
            // status lines.
            if (response.StatusCode != 100 || response.Body == null)
            {
                PhysicalStatusLines.Add($"✗ {response.Message}");
                return;
            }
            // ObserveSensorStatus may change IsDataDevice, so the old value is kept to detect that
            // change.
            bool wasDataDevice = device.IsDataDevice;
            device.ObserveSensorStatus(response.Body);
            Reset(PhysicalStatusLines, FormatStatus(device, response.Body));
            // A newly confirmed meter moves the device from the physical list to the sensors.
            if (wasDataDevice != device.IsDataDevice) ApplyFilter();
        }
        catch (Exception ex)
        {
            PhysicalStatusLines.Clear();
            PhysicalStatusLines.Add($"✗ {ex.Message}");
        }
    }

    /// <summary>
    /// Lines come in a fixed order and appear only for fields that have a value, except the opening
    /// percentage, which is shown for every curtain device.
    /// </summary>
    private static IEnumerable<string> FormatStatus(SwitchBotDevice device, DeviceStatusBody s)
    {
        if (s.IsOffline) yield return "オフライン";
        if (!string.IsNullOrEmpty(s.Power)) yield return $"電源: {s.Power}";
        if (s.Temperature is double temperature) yield return $"温度: {SensorDisplayHelper.FormatTemperature(temperature)}";
        if (s.Humidity is int humidity) yield return $"湿度: {SensorDisplayHelper.FormatHumidity(humidity)}";
        if (s.CO2 is int co2) yield return $"CO2: {SensorDisplayHelper.FormatCO2(co2)}";
        if (s.LightLevel is int level) yield return $"照度: {SensorDisplayHelper.FormatLightLevel(level)}";
        if (!string.IsNullOrEmpty(s.Brightness)) yield return $"明るさ: {SensorDisplayHelper.FormatBrightness(s.Brightness)}";
        if (s.MoveDetected is bool moved) yield return $"動き: {SensorDisplayHelper.FormatMotionState(moved)}";
        if (!string.IsNullOrEmpty(s.OpenState)) yield return $"開閉: {SensorDisplayHelper.FormatOpenState(s.OpenState)}";
        if (!string.IsNullOrEmpty(s.LockState)) yield return $"ロック: {s.LockState}";
        if (device.IsCurtain) yield return $"開度: {s.SlidePosition}%";
        if (s.Battery is int battery) yield return $"電池: {SensorDisplayHelper.FormatBattery(battery)}";
    }
}
