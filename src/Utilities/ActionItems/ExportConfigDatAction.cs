/*
 * Adds a toolbar action that asks the user for a target file and writes a $Config.dat for the
 * current job map through GenDat. Its enabled state comes from the shared
 * CurrentJobMapCanExecuteHelper, and its tooltip texts are localized and refreshed whenever the
 * language changes.
 */
using System.ComponentModel.Composition;
using Microsoft.Win32;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.JobMap.Helpers;
using NordaVio.Applications.Utilities;
using NordaVio.Applications.Interfaces;

namespace NordaVio.Applications.Utilities.ActionItems
{
    [Export(typeof(IActionItem))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ExportConfigDatAction : ActionItem
    {
        private ILocalizationService m_ls = null;

        [ImportingConstructor]
        public ExportConfigDatAction(ILocalizationService ls, CurrentJobMapCanExecuteHelper exechelper)
            : base("ExportConfigDatAction")
        {
            m_ls = ls;
            // Routes this action's enabled state to the helper's cached value and re-evaluates it
            // on each helper update.
            exechelper.Add(this, ref canExecute);
            // Called once directly so the tooltips have text before the first language change
            // event.
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
        }

        private void ls_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            ToolTipHeader = m_ls.GetText("LBL_GENERATE_CONFIGDAT");
            ToolTipContent = m_ls.GetText("TT_GENERATE_CONFIGDAT");
        }

        public override void Execute()
        {
            JobMapsViewModel jm = JobMapsViewModel.GlobalJobMaps;
            // The global job maps or a current JobMapViewModel may be missing; the action then
            // does nothing.
            if (jm == null)
            {
                return;
            }
            JobMapViewModel cjm = jm.CurrentJobMap as JobMapViewModel;
            if (cjm == null)
            {
                return;
            }

            bool withErrors = false;
            string file;

            Microsoft.Win32.SaveFileDialog dlgSave = new Microsoft.Win32.SaveFileDialog();
            dlgSave.Filter = "DAT Files|*.dat|All files |*.*";
            dlgSave.Title = "Select $Config.dat file";
            bool? result = dlgSave.ShowDialog();

            // ShowDialog returns a nullable bool, so cancel and a closed dialog both skip
            // generation.
            if (result == true)
            {
                 file = dlgSave.FileName;
                GenDat config = new GenDat(cjm);
                config.genConfigDatFile(file,ref withErrors);
            }
        }
    }
}
