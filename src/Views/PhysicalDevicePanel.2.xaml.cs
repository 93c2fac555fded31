using System.Windows.Controls;

namespace SwitchBotWin.Views
{
    public partial class PhysicalDevicePanel : UserControl
    {
        public PhysicalDevicePanel()
        {
            InitializeComponent();
        }
    }
}
