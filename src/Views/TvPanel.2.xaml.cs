using System.Windows.Controls;

namespace SwitchBotWin.Views
{
    public partial class TvPanel : UserControl
    {
        public TvPanel()
        {
            InitializeComponent();
        }
    }
}
