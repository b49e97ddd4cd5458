/*
 * Reloads the current job map from an XML file through the map's own XmlLoadJobMap. The action is
 * enabled according to the shared CurrentJobMapCanExecuteHelper and shows localized tooltips that
 * follow language changes.
 */
using System.ComponentModel.Composition;
using System.Windows;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Utilities;
using NordaVio.Applications.Interfaces;

namespace NordaVio.Applications.Utilities.ActionItems
{
    [Export(typeof(IActionItem))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ImportXmlAction : ActionItem
    {
        private ILocalizationService m_ls = null;

        [ImportingConstructor]
        public ImportXmlAction(ILocalizationService ls, CurrentJobMapCanExecuteHelper exechelper)
            : base("ImportXmlAction")
        {
            m_ls = ls;
            // Enabled state comes from the current-job-map helper through the ref delegate.
            exechelper.Add(this, ref canExecute);
            // Initial tooltip fill; the subscription on the next line keeps the texts current
            // afterwards.
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
        }

        private void ls_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            ToolTipHeader = m_ls.GetText("CAP_LOAD_JOBMAP");
            ToolTipContent = m_ls.GetText("LBL_OPEN_JOBMAP_FILE");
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

            // An empty string is passed as the file argument; choosing the file is left to
            // XmlLoadJobMap.
            cjm.XmlLoadJobMap("");
        }
    }
}
