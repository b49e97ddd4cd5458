using System.Windows.Controls;

namespace NordaVio.Applications.JobMap
{
    /// <summary>
    /// Interaction logic for JobMapsView.xaml (the view of JobMapsViewModel): the panel's buttons
    /// and the tree of the current job map.
    /// </summary>
    public partial class JobMapsView : UserControl
    {
        public JobMapsView()
        {
            InitializeComponent();
        }
    }
}
