/*
 * WPF user control whose layout and bindings are declared only in its XAML.
 */
using System.Windows.Controls;

namespace SwitchBotWin.Views;

public partial class GenericRemotePanel : UserControl
{
    public GenericRemotePanel()
    {
        // Loads the markup; this must happen before named child elements are accessed.
        InitializeComponent();
    }
}
