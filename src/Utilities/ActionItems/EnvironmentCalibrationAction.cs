/*
 * Menu action that opens the environment calibration window for the robot of the current job map.
 * The constructor sets localized tooltips and keeps them in step with language changes, and
 * Execute finds the current job map and replaces any open calibration window with a new one.
 */
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Views;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;


namespace NordaVio.Applications.Utilities.ActionItems
{
    /// <summary>
    /// Action to open the environment calibration dialog for the robot of the current job map
    /// </summary>
    [Export(typeof(IActionItem))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class EnvironmentCalibrationAction : ActionItem
    {
        /// <summary>
        /// localization service
        /// </summary>
        private ILocalizationService m_ls;

        [ImportingConstructor]
        public EnvironmentCalibrationAction(ILocalizationService ls, CurrentJobMapCanExecuteHelper exechelper)
            : base("EnvironmentCalibrationAction")
        {
            m_ls = ls;
            // canExecute is passed by reference, so the helper can write the base class's execute
            // state.
            exechelper.Add(this, ref canExecute);
            // Called once directly so the tooltips are set before any language change; the handler
            // reads neither argument, so nulls are fine.
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
        }

        /// <summary>
        /// Handles change in language
        /// </summary>
        private void ls_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            base.ToolTipHeader = m_ls.GetText("LBL_UTIL_ENV_CALIBRATION");
            base.ToolTipContent = m_ls.GetText("LBL_HEADER_ENVIRONMENT_CALIBRATION");
        }

        /// <summary>
        /// Occure on execute
        /// </summary>
        public override void Execute()
        {
            // Execute returns quietly when no job maps exist or the current job map is not a
            // JobMapViewModel.
            JobMapsViewModel jobMaps = JobMapsViewModel.GlobalJobMaps;
            if (jobMaps == null) return;
            JobMapViewModel jobMap = jobMaps.CurrentJobMap as JobMapViewModel;
            if (jobMap == null) return;

            // get environment dialog
            EnvironmentCalibrationView dialog = System.Windows.Application.Current.Windows.OfType<EnvironmentCalibrationView>().FirstOrDefault();
            // A calibration window that is already open is closed, so the new one is bound to the
            // robot of the current job map.
            if (dialog != null) dialog.Close();

            // create dialog
            dialog = new EnvironmentCalibrationView();
            dialog.DataContext = jobMap.Robot;
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.Activate();
            dialog.Show();
        }
    }
}
