/*
 * Holds dashboard layout state: expand/collapse flags for sidebar and dashboard sections, an
 * edit-mode flag, and the display order of the category sections. MoveCategory reorders the order
 * list, saves it through the device manager and raises CategoryOrderChanged so open windows can
 * refresh; SaveLayout saves the current order and leaves edit mode. The expand flags are only held
 * in memory by this class.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels;

/// <summary>
/// ダッシュボードのレイアウト（展開状態・編集モード）を管理するViewModel
/// </summary>
public class DashboardLayoutViewModel : BaseViewModel
{
    private readonly IDeviceManager _deviceManager;
    /// <summary>
    /// Supplied by the owner; EditLayoutCommand calls it to show the dashboard before turning edit
    /// mode on.
    /// </summary>
    private readonly Action _navigateToDashboard;

    // サイドバーの展開状態
    private bool _isSensorExpanded = true;
    public bool IsSensorExpanded
    {
        get => _isSensorExpanded;
        set => SetProperty(ref _isSensorExpanded, value);
    }

    private bool _isRemoteExpanded = true;
    public bool IsRemoteExpanded
    {
        get => _isRemoteExpanded;
        set => SetProperty(ref _isRemoteExpanded, value);
    }

    private bool _isPhysicalExpanded = true;
    public bool IsPhysicalExpanded
    {
        get => _isPhysicalExpanded;
        set => SetProperty(ref _isPhysicalExpanded, value);
    }

    private bool _isMacroExpanded = true;
    public bool IsMacroExpanded
    {
        get => _isMacroExpanded;
        set => SetProperty(ref _isMacroExpanded, value);
    }

    // ダッシュボードの展開状態
    private bool _isDashRemoteExpanded = true;
    public bool IsDashRemoteExpanded
    {
        get => _isDashRemoteExpanded;
        set => SetProperty(ref _isDashRemoteExpanded, value);
    }

    private bool _isDashSensorExpanded = true;
    public bool IsDashSensorExpanded
    {
        get => _isDashSensorExpanded;
        set => SetProperty(ref _isDashSensorExpanded, value);
    }

    private bool _isDashPhysicalExpanded = true;
    public bool IsDashPhysicalExpanded
    {
        get => _isDashPhysicalExpanded;
        set => SetProperty(ref _isDashPhysicalExpanded, value);
    }

    private bool _isDashMacroExpanded = true;
    public bool IsDashMacroExpanded
    {
        get => _isDashMacroExpanded;
        set => SetProperty(ref _isDashMacroExpanded, value);
    }

    private bool _isDashSystemExpanded = true;
    public bool IsDashSystemExpanded
    {
        get => _isDashSystemExpanded;
        set => SetProperty(ref _isDashSystemExpanded, value);
    }

    // 編集モードフラグ
    private bool _isEditMode;
    public bool IsEditMode
    {
        get => _isEditMode;
        set => SetProperty(ref _isEditMode, value);
    }

    // カテゴリ表示順序（オブジェクト動的ソート用）
    private ObservableCollection<string> _categoryOrder = new() { "remotes", "sensors", "physical", "macros", "system" };
    /// <summary>
    /// Replacing the whole collection raises PropertyChanged but not CategoryOrderChanged, and is
    /// not saved.
    /// </summary>
    public ObservableCollection<string> CategoryOrder
    {
        get => _categoryOrder;
        set => SetProperty(ref _categoryOrder, value);
    }

    /// <summary>
    /// カテゴリ表示順序が変更された時に発火するイベント（開いているウィンドウの即時更新に使用）
    /// </summary>
    public event Action? CategoryOrderChanged;

    public ICommand ToggleEditModeCommand { get; }
    public ICommand EditLayoutCommand { get; }
    public ICommand SaveLayoutCommand { get; }

    /// <summary>
    /// Uses the parameterless base constructor, so this model has no API client and sends no device
    /// commands.
    /// </summary>
    public DashboardLayoutViewModel(
        IDeviceManager deviceManager,
        Action navigateToDashboard)
    {
        _deviceManager = deviceManager;
        _navigateToDashboard = navigateToDashboard;

        ToggleEditModeCommand = new RelayCommand(() => IsEditMode = !IsEditMode);
        EditLayoutCommand = new RelayCommand(() =>
        {
            _navigateToDashboard();
            IsEditMode = true;
        });
        SaveLayoutCommand = new RelayCommand(SaveLayout);
    }

    /// <summary>
    /// Saves a copy of the current order and leaves edit mode; unlike MoveCategory it does not
    /// raise CategoryOrderChanged.
    /// </summary>
    public void SaveLayout()
    {
        _deviceManager.SaveCategoryOrder(CategoryOrder.ToList());
        IsEditMode = false;
    }

    /// <summary>
    /// Moves one category and persists the new order at once, so no separate SaveLayout call is
    /// needed; for example, from the default order, moving index 0 to 2 gives sensors, physical,
    /// remotes, macros, system.
    /// </summary>
    public void MoveCategory(int oldIndex, int newIndex)
    {
        // Equal or out-of-range indices return without moving, saving or raising the event; with
        // five entries an index of 5 is rejected.
        if (oldIndex == newIndex || oldIndex < 0 || newIndex < 0 || oldIndex >= CategoryOrder.Count || newIndex >= CategoryOrder.Count)
        {
            return;
        }

        // ObservableCollection上で移動を行い、ダッシュボードのパネル表示順序を変更（ドラッグアンドドロップ等）
        CategoryOrder.Move(oldIndex, newIndex);

        // Persist the changes
        _deviceManager.SaveCategoryOrder(CategoryOrder.ToList());

        // 変更イベントを発火し、開いているウィンドウ側の表示を更新させる
        CategoryOrderChanged?.Invoke();
    }
}
