/*
 * Menu action that lets the user pick a .dat file and loads robot bases from it through the
 * controller of the current job map's robot. Tooltips are set in the constructor and refreshed on
 * each language change; Execute does nothing when no job map or controller is available, or when
 * the file dialog is cancelled.
 */
using NordaVio.Applications.JobMap;
using NordaVio.Applications.ViewModels;
using Microsoft.Win32;
using System.ComponentModel.Composition;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.Utilities.ActionItems
{
    /// <summary>
    /// Action to load bases from $Config.dat file.
    /// </summary>
    [Export(typeof(IActionItem))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ImportBasesAction : ActionItem
    {
        /// <summary>
        /// localization service
        /// </summary>
        private ILocalizationService m_ls;

        [ImportingConstructor]
        public ImportBasesAction(ILocalizationService ls, CurrentJobMapCanExecuteHelper exechelper)
            : base("ImportBasesAction")
        {
            m_ls = ls;
            // canExecute goes by reference, so the helper can write the base class's execute
            // state.
            exechelper.Add(this, ref canExecute);
            // Run once directly so the tooltips exist before any language change; the handler
            // reads neither argument.
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
        }

        /// <summary>
        /// Handles change in language
        /// </summary>
        private void ls_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            base.ToolTipHeader = m_ls.GetText("LBL_LOAD_BASES");
            base.ToolTipContent = m_ls.GetText("LBL_SYNCHRONIZE_ROBOT_BASES_HEADER");
        }

        /// <summary>
        /// Occure on execute
        /// </summary>
        public override void Execute()
        {
            JobMapsViewModel jobMaps = JobMapsViewModel.GlobalJobMaps;
            if (jobMaps == null) return;
            JobMapViewModel jobMap = jobMaps.CurrentJobMap as JobMapViewModel;
            if (jobMap == null) return;
            // The bases loaded below belong to the Robot of this controller.
            ControllerViewModel Controller = jobMap.Robot.ControllerViewModel;
            if (Controller == null) return;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "DAT Files|*.dat|All files |*.*";
            dlg.Title = "Select $Config.dat file";

            // ShowDialog returns a nullable bool, so comparing with true treats both a cancelled
            // dialog and null as no selection.
            if (dlg.ShowDialog() == true)
            {
                string filename = dlg.FileName;

                //Load bases from $Config file
                Controller.Robot.Bases.LoadBasesFromDatFile(filename, false);

                // Update representation
                Controller.Robot.Bases.Edit();
            }
        }
    }
}
