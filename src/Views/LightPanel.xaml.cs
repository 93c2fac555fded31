/*
 * WPF user control with no code-behind logic; its content comes entirely from XAML markup.
 */
using System.Windows.Controls;

namespace SwitchBotWin.Views;

public partial class LightPanel : UserControl
{
    public LightPanel()
    {
        // Builds the XAML content; constructing the control without this leaves it empty.
        InitializeComponent();
    }
}
