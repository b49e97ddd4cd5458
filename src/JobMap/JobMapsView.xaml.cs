using System.Windows;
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

        /// <summary>
        /// The selected statement of an RSL map is its CurrentCommand (touch-up, and new statements
        /// go to its routine); a selected routine is its CurrentRoutine (new statements go to it).
        /// </summary>
        private void RslMapTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            RslMapViewModel rslMap = (sender as TreeView).DataContext as RslMapViewModel;
            if (rslMap == null)
            {
                return;
            }

            RslStatementWrapper statement = e.NewValue as RslStatementWrapper;
            RslRoutineWrapper routine = e.NewValue as RslRoutineWrapper;
            rslMap.CurrentCommand = statement == null ? null : statement.Statement;
            rslMap.CurrentRoutine = routine == null ? null : routine.Routine;
        }
    }
}
