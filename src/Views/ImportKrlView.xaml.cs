using System.Windows.Controls;

namespace NordaVio.Applications.Views
{
    /// <summary>
    /// Interaction logic for ImportKrlView.xaml
    /// </summary>
    public partial class ImportKrlView : UserControl
    {
        public ImportKrlView()
        {
            InitializeComponent();
        }
    }
}
