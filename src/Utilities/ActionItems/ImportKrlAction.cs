/*
 * Exports a shared action that opens the KRL import panel. Tooltips come from the two localization
 * keys below and are refreshed when the language changes. The action is enabled through the job
 * map can-execute helper. Execute requires the current job map to be a JobMapViewModel and then
 * starts the ImportKrlPanelAction singleton.
 */
namespace NordaVio.Applications.Utilities.ActionItems
{
    using System.ComponentModel.Composition;
    using VisualComponents.UX.Shared;
    using VisualComponents.Create3D;
    using Caliburn.Micro;
    using NordaVio.Applications.ViewModels;

    [Export(typeof(IActionItem)), PartCreationPolicy(CreationPolicy.Shared)]
    public class ImportKrlAction : ActionItem
    {
        /// <summary>
        /// The same key strings are used literally by ImportKrlPanelAction for its title and
        /// description.
        /// </summary>
        public const string C_LBL_IMPORTKRL_TITLE = "LBL_IMPORTKRL_TITLE";
        public const string C_LBL_IMPORTKRL_DESCRIPTION = "LBL_IMPORTKRL_DESCRIPTION";
        private ILocalizationService m_ls;

        [ImportingConstructor]
        public ImportKrlAction(ILocalizationService ls, CurrentJobMapCanExecuteHelper exechelper)
            : base("ImportKrlAction")
        {
            m_ls = ls;
            exechelper.Add(this, ref canExecute);
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
        }

        private void ls_LanguageChanged(object sender, VisualComponents.Create3D.LanguageChangedEventArgs e)
        {
            this.ToolTipHeader = m_ls.GetText(C_LBL_IMPORTKRL_TITLE);
            this.ToolTipContent = m_ls.GetText(C_LBL_IMPORTKRL_DESCRIPTION);
        }


        public override void Execute()
        {
            //  get jobmapsviewmodel
            NordaVio.Applications.JobMap.JobMapsViewModel jmvm = NordaVio.Applications.JobMap.JobMapsViewModel.GlobalJobMaps;
            if (jmvm == null)
                return;

            //  get current krobot
            var krobot = jmvm.CurrentJobMap as NordaVio.Applications.JobMap.JobMapViewModel;

            // The job map is only checked for its type; it is not passed to the panel action.
            if (krobot == null)
                return;

            // A null callback means that nothing is notified when the panel is applied or
            // cancelled.
            ImportKrlPanelAction.Instance.StartAction(null);

        
        }
        

    }
}
