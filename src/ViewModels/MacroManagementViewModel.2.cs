using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Services;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels;

public class MacroManagementViewModel : BaseViewModel, IDisposable
{
    private readonly IMacroManager _macroManager;
    private readonly IDeviceManager _deviceManager;
    private readonly IDialogService _dialogService;
    private readonly Action<string>? _onStatusUpdate;
    private string _currentFilterType = "全て";

    private ObservableCollection<Macro> _macros = new();
    public ObservableCollection<Macro> Macros
    {
        get => _macros;
        set => SetProperty(ref _macros, value);
    }

    private ObservableCollection<Macro> _filteredMacros = new();
    public ObservableCollection<Macro> FilteredMacros
    {
        get => _filteredMacros;
        set => SetProperty(ref _filteredMacros, value);
    }

    private Macro? _selectedMacro;
    public Macro? SelectedMacro
    {
        get => _selectedMacro;
        set
        {
            if (_selectedMacro == value) return;
            if (SetProperty(ref _selectedMacro, value))
            {
                if (value != null)
                {
                    LastSelectedMacroId = value.Id;
                }
                SelectedMacroChanged?.Invoke(value);
            }
        }
    }

    public string? LastSelectedMacroId { get; set; }
    public event Action<Macro?>? SelectedMacroChanged;

    public ICommand CreateMacroCommand { get; }
    public ICommand DeleteMacroCommand { get; }
    public ICommand ExecuteMacroCommand { get; }

    private bool _isRefreshing;
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            if (SetProperty(ref _isRefreshing, value))
            {
                NotifyAllCommandsCanExecuteChanged();
            }
        }
    }

    public MacroManagementViewModel(
        IMacroManager macroManager,
        IDeviceManager deviceManager,
        IDialogService dialogService,
        Action<string>? onStatusUpdate)
    {
        _macroManager = macroManager;
        _deviceManager = deviceManager;
        _dialogService = dialogService;
        _onStatusUpdate = onStatusUpdate;

        CreateMacroCommand = new RelayCommand(CreateMacro);
        DeleteMacroCommand = new RelayCommand<Macro>(macro =>
        {
            if (macro != null) DeleteMacro(macro);
        });
        ExecuteMacroCommand = new AsyncRelayCommand<Macro>(async macro =>
        {
            if (macro != null) await ExecuteMacroAsync(macro);
        });

        _macroManager.MacroUpdated += OnMacroUpdated;
    }

    public void LoadMacros()
    {
        var loadedMacros = _macroManager.LoadMacros();
        Macros = new ObservableCollection<Macro>(loadedMacros);
        ApplyFilter(_currentFilterType);
    }

    public void ApplyFilter(string selectedFilterType)
    {
        _currentFilterType = selectedFilterType;

        IEnumerable<Macro> macrosToShow = Macros;

        if (selectedFilterType != "全て" && selectedFilterType != "マクロ")
        {
            macrosToShow = Array.Empty<Macro>();
        }

        var orderedMacros = _deviceManager.ApplySavedOrder(macrosToShow, "macros", m => m.Id);
        FilteredMacros = new ObservableCollection<Macro>(orderedMacros);
    }

    private void CreateMacro()
    {
        var newMacro = _macroManager.CreateMacro("新しいマクロ");
        Macros.Add(newMacro);
        SelectedMacro = newMacro;
    }

    private void DeleteMacro(Macro macro)
    {
        if (!_dialogService.Confirm($"マクロ「{macro.Name}」を削除しますか？", "マクロ削除の確認")) return;

        _macroManager.DeleteMacro(macro.Id);
        Macros.Remove(macro);
        if (SelectedMacro?.Id == macro.Id) SelectedMacro = null;
        _onStatusUpdate?.Invoke($"✓ マクロ「{macro.Name}」を削除しました");
    }

    private async Task ExecuteMacroAsync(Macro macro)
    {
        if (IsRefreshing) return;
        IsRefreshing = true;

        _onStatusUpdate?.Invoke($"⚡ マクロ「{macro.Name}」を実行中...");

        try
        {
            var progress = new Progress<MacroProgress>(p =>
            {
                _onStatusUpdate?.Invoke($"⚡ ステップ {p.CurrentStep}/{p.TotalSteps} を実行中...");
            });

            var result = await _macroManager.ExecuteVirtualMacroAsync(macro, progress);

            if (result.StartsWith("エラー:"))
            {
                _onStatusUpdate?.Invoke(result);
            }
            else
            {
                _onStatusUpdate?.Invoke($"✓ マクロ「{macro.Name}」の実行が完了しました");
            }
        }
        catch (Exception ex)
        {
            _onStatusUpdate?.Invoke($"✗ マクロ実行エラー: {ex.Message}");
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private void OnMacroUpdated(Macro updatedMacro)
    {
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            var existingMacro = Macros.FirstOrDefault(m => m.Id == updatedMacro.Id);
            if (existingMacro != null)
            {
                if (ReferenceEquals(existingMacro, updatedMacro))
                {
                    ApplyFilter(_currentFilterType);
                    return;
                }

                var listIndex = Macros.IndexOf(existingMacro);
                if (listIndex >= 0)
                {
                    var wasSelected = SelectedMacro?.Id == updatedMacro.Id;
                    Macros[listIndex] = updatedMacro;
                    if (wasSelected) SelectedMacro = Macros[listIndex];
                }
            }
            ApplyFilter(_currentFilterType);
        });
    }

    public void MoveMacro(int oldIndex, int newIndex)
    {
        if (oldIndex < 0 || newIndex < 0 || oldIndex >= FilteredMacros.Count || newIndex >= FilteredMacros.Count) return;

        FilteredMacros.Move(oldIndex, newIndex);
        var movedMacro = FilteredMacros[newIndex];

        var listOldIndex = Macros.IndexOf(movedMacro);
        if (listOldIndex >= 0 && listOldIndex < Macros.Count)
        {
            var targetIndex = Math.Min(newIndex, Macros.Count - 1);
            Macros.Move(listOldIndex, targetIndex);
        }

        _deviceManager.SaveDeviceOrder("macros", FilteredMacros.Select(m => m.Id).ToList());
    }

    public void Dispose()
    {
        _macroManager.MacroUpdated -= OnMacroUpdated;
    }
}
