/*
 * Keeps the full macro list in Macros and rebuilds FilteredMacros from it with ApplyFilter, which
 * also applies the order saved by the device manager under the "macros" key. Loading, deletes,
 * manager update events and drag moves all change Macros and then rebuild or reorder the displayed
 * copy. Running a macro sets IsRefreshing so a second run is ignored, and reports steps through
 * the status callback. The constructor subscribes to MacroUpdated, and only Dispose removes that
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Services;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.ViewModels
{
    /// <summary>
    /// マクロ管理タブのViewModel。
    /// </summary>
    public class MacroManagementViewModel : BaseViewModel, IDisposable
    {
        private readonly IMacroManager _macroManager;
        private readonly IDeviceManager _deviceManager;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Remembers the last filter passed to ApplyFilter, so reloads and update events reapply
        /// the same filter.
        /// </summary>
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
                    // Clearing the selection leaves LastSelectedMacroId unchanged, so it still
                    // holds the previous macro's id.
                    if (value != null)
                        LastSelectedMacroId = value.Id;
                    // Listeners hear only real changes, because SetProperty returns false when the
                    // value is the same.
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
                    // Starting or ending a run tells the commands to re-query whether they can
                    // execute.
                    NotifyAllCommandsCanExecuteChanged();
                }
            }
        }

        public MacroManagementViewModel(
            IMacroManager macroManager,
            IDeviceManager deviceManager,
            IDialogService dialogService,
            Action<string> onStatusUpdate)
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

            // This subscription holds a reference to this instance until Dispose removes it.
            _macroManager.MacroUpdated += OnMacroUpdated;
        }

        public void LoadMacros()
        {
            var loadedMacros = _macroManager.LoadMacros();
            // The collection is replaced rather than cleared, so bindings get a property-change
            // notification for Macros.
            Macros = new ObservableCollection<Macro>(loadedMacros);
            ApplyFilter(_currentFilterType);
        }

        public void ApplyFilter(string selectedFilterType)
        {
            _currentFilterType = selectedFilterType;

            var filteredForView = Macros.AsEnumerable();
            // Only these two filter values show macros; any other value gives an empty list.
            if (_currentFilterType != "全て" && _currentFilterType != "マクロ")
            {
                filteredForView = Array.Empty<Macro>();
            }

            // Order is matched by macro Id against the list stored under "macros", the same key
            // MoveMacro writes.
            var ordered = _deviceManager.ApplySavedOrder(filteredForView, "macros", m => m.Id);
            // A new collection is made on each call, so code holding the old FilteredMacros
            // instance does not see later changes.
            FilteredMacros = new ObservableCollection<Macro>(ordered);
        }

        private void CreateMacro()
        {
            try
            {
                var macro = _macroManager.CreateMacro("新しいマクロ");
                Macros.Add(macro);
                ApplyFilter(_currentFilterType);
                SelectedMacro = macro;
            }
            catch (Exception ex)
            {
                // Errors are reported as a status message and are not rethrown to the command.
                _onStatusUpdate?.Invoke("✗ マクロの作成に失敗しました: " + ex.Message);
            }
        }

        private void DeleteMacro(Macro macro)
        {
            var result = _dialogService.Confirm(
                $"マクロ「{macro.Name}」を削除しますか？",
                "マクロ削除の確認");

            if (result)
            {
                // When the manager reports that it could not save, the in-memory list stays as it
                // was, so it still matches the store.
                if (!_macroManager.DeleteMacro(macro.Id))
                {
                    _onStatusUpdate?.Invoke($"✗ マクロ「{macro.Name}」の削除を保存できませんでした");
                    return;
                }

                Macros.Remove(macro);
                ApplyFilter(_currentFilterType);
                // Ids are compared, so the selection is cleared even if it holds a different
                // instance of the same macro.
                if (SelectedMacro?.Id == macro.Id)
                {
                    SelectedMacro = null;
                }
                _onStatusUpdate?.Invoke($"✓ マクロ「{macro.Name}」を削除しました");
            }
        }

        private async Task ExecuteMacroAsync(Macro macro)
        {
            // A run that starts while another is active returns at once and shows no message.
            if (IsRefreshing) return;

            IsRefreshing = true;
            _onStatusUpdate?.Invoke($"⚡ マクロ「{macro.Name}」を実行中...");

            bool finished = false;
            try
            {
                var progress = new Progress<MacroProgress>(p =>
                {
                    // Progress<T> posts reports through the captured UI context, so one can arrive
                    // after the await returns; the flag keeps a late step message from overwriting
                    // the final result.
                    if (!finished)
                    {
                        _onStatusUpdate?.Invoke($"⚡ ステップ {p.CurrentStep}/{p.TotalSteps} を実行中...");
                    }
                });

                // A default token is passed, so the run cannot be cancelled from here.
                var result = await _macroManager.ExecuteVirtualMacroAsync(macro, progress, default(CancellationToken));
                finished = true;
                _onStatusUpdate?.Invoke(result);
            }
            catch (Exception ex)
            {
                _onStatusUpdate?.Invoke("✗ マクロ実行エラー: " + ex.Message);
            }
            finally
            {
                // The flag is also set here so that late step messages stay hidden after an
                // exception.
                finished = true;
                IsRefreshing = false;
            }
        }

        private void OnMacroUpdated(Macro updatedMacro)
        {
            var app = Application.Current;
            if (app == null) return;

            // Invoke runs the update synchronously on the UI thread, which owns the bound
            // collections, whatever thread raised the event.
            app.Dispatcher.Invoke(() =>
            {
                var existing = Macros.FirstOrDefault(m => m.Id == updatedMacro.Id);

                if (existing != null)
                {
                    // The same instance is already in the list, so only the view needs rebuilding.
                    if (ReferenceEquals(existing, updatedMacro))
                    {
                        ApplyFilter(_currentFilterType);
                        return;
                    }

                    var existingIndex = Macros.IndexOf(existing);
                    if (existingIndex >= 0)
                    {
                        // The selection is read before replacement, because SelectedMacro still
                        // points to the old instance and must be moved to the new one.
                        bool wasSelected = SelectedMacro?.Id == updatedMacro.Id;
                        Macros[existingIndex] = updatedMacro;
                        if (wasSelected) SelectedMacro = Macros[existingIndex];
                    }
                }

                // An id not found in Macros is not added; only the filter is reapplied.
                ApplyFilter(_currentFilterType);
            });
        }

        /// <summary>指定インデックスへのMacro移動（ドラッグ並び替え支援）</summary>
        public void MoveMacro(int oldIndex, int newIndex)
        {
            if (oldIndex < 0 || newIndex < 0 || oldIndex >= FilteredMacros.Count || newIndex >= FilteredMacros.Count)
                return;

            FilteredMacros.Move(oldIndex, newIndex);

            // 全体リストも同期対応
            var movedMacro = FilteredMacros[newIndex];
            var originalIndex = Macros.IndexOf(movedMacro);
            if (originalIndex >= 0 && originalIndex < Macros.Count)
            {
                // The filtered index is reused for the full list and clamped to its bounds. For
                // example, with three macros, moving to index 2 gives Math.Min(2, 2) = 2.
                var targetOriginalIndex = Math.Min(newIndex, Macros.Count - 1);
                Macros.Move(originalIndex, targetOriginalIndex);
            }

            // Saves the ids in their displayed order; ApplySavedOrder reads this list on the next
            // filter.
            _deviceManager.SaveDeviceOrder("macros", FilteredMacros.Select(m => m.Id).ToList());
        }

        /// <summary>イベント購読などのクリーンアップ</summary>
        public void Dispose()
        {
            _macroManager.MacroUpdated -= OnMacroUpdated;
        }
    }
}
