using System.Windows;
using SwitchBotWin.Models;
using SwitchBotWin.Services;
using SwitchBotWin.ViewModels;

namespace SwitchBotWin.Views;

/// <summary>
/// StatsDialog.xaml の相互作用ロジック
/// </summary>
public partial class StatsDialog : Window
{
    public StatsDialog(int remainingApiCalls, int dailyApiLimit, System.Collections.ObjectModel.ObservableCollection<InfraredRemoteDevice> devices)
    {
        InitializeComponent();
        ThemeManager.ApplyDarkTitleBar(this);
        DataContext = new StatsDialogViewModel(remainingApiCalls, dailyApiLimit, devices);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
