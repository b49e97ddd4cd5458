/*
 * Loads home positions for the current job map's robot controller from a .dat file the user picks,
 * then opens them for editing. The enabled state follows the shared CurrentJobMapCanExecuteHelper,
 * and the tooltips are localized and refreshed when the language changes.
 */
using System.ComponentModel.Composition;
using System.Windows;
using Microsoft.Win32;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.ViewModels;
using NordaVio.Applications.Utilities;
using NordaVio.Applications.Interfaces;

namespace NordaVio.Applications.Utilities.ActionItems
{
    [Export(typeof(IActionItem))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ImportHomePositionsAction : ActionItem
    {
        private ILocalizationService m_ls = null;

        [ImportingConstructor]
        public ImportHomePositionsAction(ILocalizationService ls, CurrentJobMapCanExecuteHelper exechelper)
            : base("ImportHomePositionsAction")
        {
            m_ls = ls;
            // The enabled state mirrors the helper's cached value.
            exechelper.Add(this, ref canExecute);
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
        }

        private void ls_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            ToolTipHeader = m_ls.GetText("LBL_LOAD_HOMEPOS");
            ToolTipContent = m_ls.GetText("LBL_HOMEPOSITIONS");
        }

        public override void Execute()
        {
            JobMapsViewModel jm = JobMapsViewModel.GlobalJobMaps;
            if (jm == null)
            {
                return;
            }
            JobMapViewModel cjm = jm.CurrentJobMap as JobMapViewModel;
            if (cjm == null)
            {
                return;
            }
            // Without a controller view model there is nowhere to load the positions into, so the
            // action stops before showing the dialog.
            ControllerViewModel krc = cjm.Robot.ControllerViewModel;
            if (krc == null)
            {
                return;
            }
            
            string file;

            OpenFileDialog dlgOpen = new OpenFileDialog();
            dlgOpen.Filter = "DAT Files|*.dat|All files |*.*";
            dlgOpen.Title = "Select $Config.dat file";
            bool? result = dlgOpen.ShowDialog();

            // Runs only if the dialog returns true; cancelling leaves the existing home positions
            // untouched.
            if (result == true)
            {
                file = dlgOpen.FileName;
                // The file is loaded with false as the second argument, and Edit is called
                // afterwards so the user sees the loaded positions.
                krc.Robot.HomePositions.LoadHomepositionsFromDatFile(file,false);
                krc.Robot.HomePositions.Edit();
            }
           
        }

    }
}
