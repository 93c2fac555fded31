/*
 * Exposes a read-only flag saying whether a view model is in edit mode.
 */
namespace SwitchBotWin.ViewModels;

public interface IEditModeAware
{
    bool IsEditMode { get; }
}
