/*
 * Passes the resource-browse-completed routed event from the uriEditor element on to the
 * ImportKrlViewModel in the DataContext; when the DataContext is any other type, the event is
 * ignored.
 */
using System.Windows;
using System.Windows.Controls;
using NordaVio.Applications.ViewModels;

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

        private void uriEditor_ResourceBrowseCompleted(object sender, RoutedEventArgs e)
        {
            ImportKrlViewModel viewModel = DataContext as ImportKrlViewModel;
            if (viewModel != null) viewModel.uriEditor_ResourceBrowseCompleted(e);
        }
    }
}
