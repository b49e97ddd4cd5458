using System.Windows.Controls;

namespace NordaVio.Applications.JobMap
{
    /// <summary>
    /// Interaction logic for ToolBarsView.xaml (the view of ToolBarsViewModel)
    /// </summary>
    public partial class ToolBarsView : UserControl
    {
        public ToolBarsView()
        {
            InitializeComponent();
        }
    }
}
