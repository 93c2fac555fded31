using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;

namespace SwitchBotWin.ViewModels;

/// <summary>
/// 編集モード状態を公開する ViewModel インターフェース
/// </summary>
public interface IEditModeAware
{
    bool IsEditMode { get; }
}
