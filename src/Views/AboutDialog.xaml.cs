/*
 * The usage dialog that DialogService.ShowAboutDialog opens: a few lines of usage text and a close
 * button.
 */
using SwitchBotWin.Services;
using System.Windows;

namespace SwitchBotWin.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        ThemeManager.ApplyDarkTitleBar(this);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
