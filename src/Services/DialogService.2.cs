using System.Collections.ObjectModel;
using System.Windows;
using SwitchBotWin.Services.Interfaces;
using SwitchBotWin.Views;

namespace SwitchBotWin.Services;

public class DialogService : IDialogService
{
    public bool? ShowSettingsDialog(ISettingsManager settingsManager, string? errorMessage = null)
    {
        var dialog = new SettingsDialog(settingsManager, errorMessage)
        {
            Owner = Application.Current.MainWindow
        };
        return dialog.ShowDialog();
    }

    public void ShowAboutDialog()
    {
        var dialog = new AboutDialog
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
    }

    public void ShowStatsDialog(int remainingApiCalls, int apiLimit, ObservableCollection<Models.InfraredRemoteDevice> devices)
    {
        var dialog = new StatsDialog(remainingApiCalls, apiLimit, devices)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
    }

    public bool Confirm(string message, string title)
    {
        return MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    public void ShowError(string message, string title)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
