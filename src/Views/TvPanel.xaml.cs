/*
 * Code-behind for the TV panel user control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SwitchBotWin.Views;

public partial class TvPanel : UserControl
{
    public TvPanel()
    {
        InitializeComponent();
    }
}
