/*
 * Shows usage statistics in a dialog: the remaining and daily-limit API call counts and the device
 * collection go straight into a StatsDialogViewModel used as the data context, and the close
 * button just closes the window.
 */
using SwitchBotWin.Services;
using SwitchBotWin.Models;
using SwitchBotWin.ViewModels;
using System.Collections.ObjectModel;
using System.Windows;

namespace SwitchBotWin.Views;

/// <summary>
/// 使用統計ダイアログ
/// </summary>
public partial class StatsDialog : Window
{
    public StatsDialog(int remainingApiCalls, int dailyApiLimit, ObservableCollection<InfraredRemoteDevice> devices)
    {
        InitializeComponent();

        // タイトルバーのダークモード適用
        ThemeManager.ApplyDarkTitleBar(this);

        DataContext = new StatsDialogViewModel(remainingApiCalls, dailyApiLimit, devices);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
