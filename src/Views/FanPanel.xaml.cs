/*
 * WPF user control with no code-behind logic; its content comes entirely from XAML markup.
 */
using System.Windows.Controls;

namespace SwitchBotWin.Views;

public partial class FanPanel : UserControl
{
    public FanPanel()
    {
        // Builds the XAML-defined elements; named elements are unusable until this runs.
        InitializeComponent();
    }
}
