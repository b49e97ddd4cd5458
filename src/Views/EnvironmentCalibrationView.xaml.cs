/*
 * Lists the simulation world's components in a grid of per-component calibration view models and
 * rebuilds that list when the world gains or loses a component or the refresh button is clicked.
 * OnSourceInitialized takes the robot view model from the DataContext, subscribes to the world's
 * add and removing events and does the first Refresh, while Window_Closed unsubscribes and
 * disposes the view models. Refresh reuses the List held by the CVSEnvCalib resource, disposing
 * the old view models before filling it again. Buttons calibrate or touch up frames through the
 * row view models, and a checkbox limits the rows to those with a calibration frame.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NordaVio.Applications.ViewModels;
using VisualComponents.Create3D;

namespace NordaVio.Applications.Views
{
    /// <summary>
    /// Interaction logic for EnvironmentCalibrationView.xaml
    /// </summary>
    public partial class EnvironmentCalibrationView : Window
    {
        // fields
        private CmoRobotViewModel        m_RVM;
        /// <summary>
        /// Holds the component reported by ComponentRemoving so that Refresh leaves it out; Refresh
        /// sets it back to null, so the component is excluded from one rebuild only.
        /// </summary>
        private VisualComponents.Create3D.ISimComponent m_DeletedComponent;

        public EnvironmentCalibrationView()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Precondition: the DataContext is a CmoRobotViewModel, since the next lines use m_RVM
            // without a null check.
            m_RVM = this.DataContext as CmoRobotViewModel;

            // setup UI
            m_RVM.JobMaps.LANDALIASim.World.ComponentAdded += World_ComponentAdded;
            m_RVM.JobMaps.LANDALIASim.World.ComponentRemoving += World_ComponentRemoving;
            Refresh();
        }

        /// <summary>
        /// Removing the robot view model's own component, or any removal while it has none, closes
        /// the window instead of rebuilding the grid; any other removal is remembered in
        /// m_DeletedComponent and then Refresh runs.
        /// </summary>
        private void World_ComponentRemoving(object sender, ComponentRemovingEventArgs e)
        {
            // if component is the selected component or if there is no selected component
            if (e.Component == m_RVM.Component || m_RVM.Component == null)
            {
                // close window
                this.Close();
                return;
            }

            m_DeletedComponent = e.Component;

            // setup UI
            Refresh();
        }

        private void World_ComponentAdded(object sender, ComponentAddedEventArgs e)
        {
            // setup UI (refresh)
            Refresh();
        }

        private void BtnEnvCalibRefresh_Click(object sender, RoutedEventArgs e)
        {
            // setup UI
            Refresh();
        }

        /// <summary>
        /// The List already set as the CVSEnvCalib source is reused, and is created and assigned
        /// only on the first call. Each old view model is disposed before the list is cleared,
        /// because every row gets a new view model. A plain List raises no change notifications, so
        /// the grid's default view is refreshed at the end to make it show the new contents.
        /// </summary>
        private void Refresh()
        {
            // setup grid with all components
            CollectionViewSource tempSource = this.FindResource("CVSEnvCalib") as CollectionViewSource;
            System.Collections.Generic.List<RobotEnvCalibComponentViewModel> tempList = tempSource.Source as System.Collections.Generic.List<RobotEnvCalibComponentViewModel>;

            // check if list is null and create if needed
            if (tempList == null)
            {
                tempList = new System.Collections.Generic.List<RobotEnvCalibComponentViewModel>();
                tempSource.Source = tempList;
            }
            else
            {
                // dispose of all the viewmodels before clearing
                foreach (var vm in tempList)
                {
                    vm.Dispose();
                }

                // clear the list
                tempList.Clear();
            }

            // populate list with all the components
            System.Collections.ObjectModel.ReadOnlyCollection<ISimComponent> tempComponents = m_RVM.JobMaps.LANDALIASim.World.Components;
            foreach (ISimComponent tempComponent in tempComponents)
            {
                if (tempComponent != m_DeletedComponent)
                {
                    tempList.Add(new RobotEnvCalibComponentViewModel(m_RVM, tempComponent));
                }
            }
            // Reset so that a later Refresh, from an add event or the button, lists every
            // component again.
            m_DeletedComponent = null;
            
            // refresh grid
            if (GridEnvCalib.ItemsSource != null)
            {
                CollectionViewSource.GetDefaultView(GridEnvCalib.ItemsSource).Refresh();
            }
        }

        private void BtnEnvCalib_TouchupFrame_Click(object sender, RoutedEventArgs e)
        {
            if (m_RVM == null) return;

            // The row view model is taken from the clicked button's DataContext.
            RobotEnvCalibComponentViewModel tempVM = (sender as Button).DataContext as RobotEnvCalibComponentViewModel;
            tempVM.TouchupFrame();
        }

        private void BtnEnvCalib_CalibrateAll_Click(object sender, RoutedEventArgs e)
        {
            if (m_RVM == null) return;

            // for all components, calibrate rl
            foreach (RobotEnvCalibComponentViewModel tempItem in GridEnvCalib.ItemsSource)
            {
                tempItem.Calibrate();                                
            }
        }

        private void BtnEnvCalib_Calibrate_Click(object sender, RoutedEventArgs e)
        {
            if (m_RVM == null) return;

            // get selected component from sender
            RobotEnvCalibComponentViewModel tempItem = (sender as Button).DataContext as RobotEnvCalibComponentViewModel;
            if (tempItem == null) return;

            // calibrate the component
            tempItem.Calibrate();
        }

        private void chkEnvCalibFilterComponents_Changed(object sender, RoutedEventArgs e)
        {
            if (GridEnvCalib.ItemsSource != null)
            {
                CollectionViewSource.GetDefaultView(GridEnvCalib.ItemsSource).Refresh();
            }
        }

        /// <summary>
        /// With the checkbox checked, a row passes only if its view model has a calibration frame;
        /// otherwise every row passes. Items of any other type leave e.Accepted unchanged.
        /// chkEnvCalibFilterComponents_Changed reruns this filter by refreshing the view.
        /// </summary>
        private void CVSEnvCalib_Filter(object sender, FilterEventArgs e)
        {
            RobotEnvCalibComponentViewModel tempVM = e.Item as RobotEnvCalibComponentViewModel;
            if (tempVM != null)
            {
                if (chkEnvCalibFilterComponents.IsChecked == true)
                {
                    e.Accepted = tempVM.hasEnvCalibFrame;
                }
                else
                {
                    e.Accepted = true;
                }
            }
        }

        /// <summary>
        /// The handlers are removed so the world stops calling into this closed window; the view
        /// models are then disposed and cleared the same way Refresh does.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // unregister event handlers
            if (m_RVM != null && m_RVM.JobMaps != null)
            {
                m_RVM.JobMaps.LANDALIASim.World.ComponentAdded -= World_ComponentAdded;
                m_RVM.JobMaps.LANDALIASim.World.ComponentRemoving -= World_ComponentRemoving;
            }

            // dispose of all the component view models
            CollectionViewSource tempSource = this.FindResource("CVSEnvCalib") as CollectionViewSource;
            System.Collections.Generic.List<RobotEnvCalibComponentViewModel> tempList = tempSource.Source as System.Collections.Generic.List<RobotEnvCalibComponentViewModel>;
            if (tempList != null)
            {
                foreach (var vm in tempList)
                {
                    vm.Dispose();
                }
                tempList.Clear();
            }
        }
    }
}
