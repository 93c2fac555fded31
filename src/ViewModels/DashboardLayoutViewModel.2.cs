using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Services.Interfaces;
using System.Collections.ObjectModel;

namespace SwitchBotWin.ViewModels;

public class DashboardLayoutViewModel : BaseViewModel
{
    private readonly IDeviceManager _deviceManager;
    private readonly Action _navigateToDashboard;

    private bool _isSensorExpanded = true;
    public bool IsSensorExpanded { get => _isSensorExpanded; set => SetProperty(ref _isSensorExpanded, value); }

    private bool _isRemoteExpanded = true;
    public bool IsRemoteExpanded { get => _isRemoteExpanded; set => SetProperty(ref _isRemoteExpanded, value); }

    private bool _isPhysicalExpanded = true;
    public bool IsPhysicalExpanded { get => _isPhysicalExpanded; set => SetProperty(ref _isPhysicalExpanded, value); }

    private bool _isMacroExpanded = true;
    public bool IsMacroExpanded { get => _isMacroExpanded; set => SetProperty(ref _isMacroExpanded, value); }

    private bool _isDashRemoteExpanded = true;
    public bool IsDashRemoteExpanded { get => _isDashRemoteExpanded; set => SetProperty(ref _isDashRemoteExpanded, value); }

    private bool _isDashSensorExpanded = true;
    public bool IsDashSensorExpanded { get => _isDashSensorExpanded; set => SetProperty(ref _isDashSensorExpanded, value); }

    private bool _isDashPhysicalExpanded = true;
    public bool IsDashPhysicalExpanded { get => _isDashPhysicalExpanded; set => SetProperty(ref _isDashPhysicalExpanded, value); }

    private bool _isDashMacroExpanded = true;
    public bool IsDashMacroExpanded { get => _isDashMacroExpanded; set => SetProperty(ref _isDashMacroExpanded, value); }

    private bool _isDashSystemExpanded = true;
    public bool IsDashSystemExpanded { get => _isDashSystemExpanded; set => SetProperty(ref _isDashSystemExpanded, value); }

    private bool _isEditMode = false;
    public bool IsEditMode { get => _isEditMode; set => SetProperty(ref _isEditMode, value); }

    private ObservableCollection<string> _categoryOrder = new() { "remotes", "sensors", "physical", "macros", "system" };
    public ObservableCollection<string> CategoryOrder { get => _categoryOrder; set => SetProperty(ref _categoryOrder, value); }

    public event Action? CategoryOrderChanged;

    public System.Windows.Input.ICommand ToggleEditModeCommand { get; }
    public System.Windows.Input.ICommand EditLayoutCommand { get; }
    public System.Windows.Input.ICommand SaveLayoutCommand { get; }

    public DashboardLayoutViewModel(IDeviceManager deviceManager, Action navigateToDashboard)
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

    public void SaveLayout()
    {
        _deviceManager.SaveCategoryOrder(CategoryOrder.ToList());
        IsEditMode = false;
    }

    public void MoveCategory(int oldIndex, int newIndex)
    {
        if (oldIndex == newIndex || oldIndex < 0 || newIndex < 0 || oldIndex >= CategoryOrder.Count || newIndex >= CategoryOrder.Count)
            return;

        CategoryOrder.Move(oldIndex, newIndex);
        _deviceManager.SaveCategoryOrder(CategoryOrder.ToList());
        
        CategoryOrderChanged?.Invoke();
    }
}
