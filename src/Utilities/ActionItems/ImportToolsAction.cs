/*
 * Menu action that lets the user pick a .dat file and loads robot tools from it through the
 * controller of the current job map's robot. Tooltips come from the localization service at
 * construction and again on each language change; Execute stops when no job map or controller
 * exists, or when the user cancels the file dialog.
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
    /// Action to load tools from $Config.dat file.
    /// </summary>
    [Export(typeof(IActionItem))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ImportToolsAction : ActionItem
    {
        /// <summary>
        /// localization service
        /// </summary>
        private ILocalizationService m_ls;

        [ImportingConstructor]
        public ImportToolsAction(ILocalizationService ls, CurrentJobMapCanExecuteHelper exechelper)
            : base("ImportToolsAction")
        {
            m_ls = ls;
            // Passing canExecute by reference lets the helper write the base class's execute
            // state.
            exechelper.Add(this, ref canExecute);
            // A direct first call fills the tooltips before any language change; the handler
            // ignores both arguments.
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
        }

        /// <summary>
        /// Handles change in language
        /// </summary>
        private void ls_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            base.ToolTipHeader = m_ls.GetText("LBL_LOAD_TOOLS");
            base.ToolTipContent = m_ls.GetText("LBL_SYNCHRONIZE_ROBOT_TOOLS_HEADER");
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
            // The tools loaded below belong to the Robot of this controller.
            ControllerViewModel Controller = jobMap.Robot.ControllerViewModel;
            if (Controller == null) return;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "DAT Files|*.dat|All files |*.*";
            dlg.Title = "Select $Config.dat file";

            // ShowDialog yields a nullable bool; only true means a file was chosen.
            if (dlg.ShowDialog() == true)
            {
                string filename = dlg.FileName;

                //Load tools from $Config file
                Controller.Robot.Tools.LoadToolsFromDatFile(filename, false);

                // Update representation
                Controller.Robot.Tools.Edit();
            }
        }
    }
}
