using System.Windows.Controls;

namespace NordaVio.Applications
{
    /// <summary>
    /// Interaction logic for ToolbarSettingsView.xaml (the view of ToolbarSettingsViewModel)
    /// </summary>
    public partial class ToolbarSettingsView : UserControl
    {
        public ToolbarSettingsView()
        {
            InitializeComponent();
        }
    }
}
