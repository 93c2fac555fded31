/*
 * Code-behind for the physical-device panel user control; it does nothing beyond loading its XAML
 * in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace SwitchBotWin.Views
{
    /// <summary>
    /// PhysicalDevicePanel.xaml の相互作用ロジック
    /// </summary>
    public partial class PhysicalDevicePanel : System.Windows.Controls.UserControl
    {
        public PhysicalDevicePanel()
        {
            this.InitializeComponent();
        }
    }
}
