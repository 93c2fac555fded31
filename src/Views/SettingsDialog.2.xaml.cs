using System.Windows;
using SwitchBotWin.Services;
using SwitchBotWin.Services.Interfaces;
using SwitchBotWin.ViewModels;

namespace SwitchBotWin.Views
{
    public partial class SettingsDialog : Window
    {
        private readonly SettingsViewModel _viewModel;

        public SettingsDialog(ISettingsManager settingsManager, string? errorMessage = null)
        {
            InitializeComponent();
            ThemeManager.ApplyDarkTitleBar(this);
            _viewModel = new SettingsViewModel(settingsManager);
            _viewModel.CloseAction = result => DialogResult = result;

            if (!string.IsNullOrEmpty(errorMessage))
            {
                _viewModel.StatusMessage = $"✗ {errorMessage}";
            }

            DataContext = _viewModel;

            // Set initial password box values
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
}
