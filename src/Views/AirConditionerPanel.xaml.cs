/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace SwitchBotWin.Views;

/// <summary>
/// エアコン操作パネル（AirConditionerViewModel を表示する）
/// </summary>
public partial class AirConditionerPanel : UserControl
{
    public AirConditionerPanel()
    {
        InitializeComponent();
    }
}
