/*
 * Exports the safety zones of the current job map's robot to XML through the robot's SafetyZone
 * object. The enabled state follows the shared CurrentJobMapCanExecuteHelper, and the tooltip
 * texts are localized and refreshed on language changes.
 */
using System.ComponentModel.Composition;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Utilities;
using NordaVio.Applications.Interfaces;

namespace NordaVio.Applications.Utilities.ActionItems
{
    [Export(typeof(IActionItem))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class SafetyZonesExportAction : ActionItem
    {
        private ILocalizationService m_ls = null;

        [ImportingConstructor]
        public SafetyZonesExportAction(ILocalizationService ls, CurrentJobMapCanExecuteHelper exechelper)
            : base("SafetyZonesExportAction")
        {
            m_ls = ls;
            // The enabled state is taken from the shared helper's cached value.
            exechelper.Add(this, ref canExecute);
            // The same localized label is used for both the tooltip header and its content.
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
        }

        private void ls_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            ToolTipHeader = m_ls.GetText("LBL_SAFETYZONE_EXPORT");
            ToolTipContent = m_ls.GetText("LBL_SAFETYZONE_EXPORT");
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

            // Choosing the file and writing it are left entirely to the SafetyZone object.
            cjm.Robot.SafetyZone.xmlExport();
        }
    }
}
