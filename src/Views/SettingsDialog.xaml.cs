/*
 * Lets the user edit the API token and secret, with a SettingsViewModel built from the settings
 * manager as the data context. Password boxes are not bound, so their values are copied in once
 * here and copied back on each PasswordChanged event.
 */
using SwitchBotWin.Services;
using SwitchBotWin.Services.Interfaces;
using SwitchBotWin.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace SwitchBotWin.Views;

public partial class SettingsDialog : Window
{
    private readonly SettingsViewModel _viewModel;

    public SettingsDialog(ISettingsManager settingsManager, string? errorMessage = null)
    {
        InitializeComponent();

        ThemeManager.ApplyDarkTitleBar(this);

        _viewModel = new SettingsViewModel(settingsManager);
        // Setting DialogResult closes a window shown with ShowDialog, so the view model ends the
        // dialog through this callback.
        _viewModel.CloseAction = result => DialogResult = result;

        if (!string.IsNullOrEmpty(errorMessage))
        {
            _viewModel.StatusMessage = $"✗ {errorMessage}";
        }

        DataContext = _viewModel;

        // PasswordBoxへの初期値セット
        TokenBox.Password = _viewModel.Token;
        SecretBox.Password = _viewModel.Secret;
    }

    private void TokenBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Token = TokenBox.Password;
    }

    private void SecretBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Secret = SecretBox.Password;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
