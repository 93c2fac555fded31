/*
 * Opens the app's modal windows and message boxes. The settings, about and stats windows block
 * through ShowDialog and are owned by the main window. Confirm and ShowError use standard message
 * boxes.
 */
using System.Collections.ObjectModel;
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;
using SwitchBotWin.Views;
using System.Windows;

namespace SwitchBotWin.Services;

/// <summary>IDialogServiceの実装。各ダイアログを表示する。</summary>
public class DialogService : IDialogService
{
    public bool? ShowSettingsDialog(ISettingsManager settingsManager, string? errorMessage = null)
    {
        // When no main window exists, the settings dialog is centered on screen and shown in the
        // taskbar, so it stays reachable without an owner.
        Window? owner = Application.Current?.MainWindow;
        var dialog = new SettingsDialog(settingsManager, errorMessage);
        if (owner != null)
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowInTaskbar = true;
        }
        // Blocks until the dialog closes and hands its result back to the caller.
        return dialog.ShowDialog();
    }

    public void ShowAboutDialog()
    {
        // Unlike the settings dialog, the owner is set without checking for a main window.
        var dialog = new AboutDialog { Owner = Application.Current.MainWindow };
        dialog.ShowDialog();
    }

    public void ShowStatsDialog(int remainingApiCalls, int apiLimit, ObservableCollection<InfraredRemoteDevice> devices)
    {
        var dialog = new StatsDialog(remainingApiCalls, apiLimit, devices) { Owner = Application.Current.MainWindow };
        dialog.ShowDialog();
    }

    public bool Confirm(string message, string title)
    {
        MessageBoxResult result = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Only a Yes answer returns true.
        return result == MessageBoxResult.Yes;
    }

    public void ShowError(string message, string title)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
