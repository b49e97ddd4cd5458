/*
 * Validates the current job map and, if validation passes or the user chooses to continue anyway,
 * generates the KRL program files through GenKrl. The result of validation is printed through the
 * job maps message service. The enabled state comes from the shared CurrentJobMapCanExecuteHelper,
 * and the tooltips follow language changes.
 */
using System.ComponentModel.Composition;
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
    public class ExportProgramsAction : ActionItem
    {
        private ILocalizationService m_ls = null;

        [ImportingConstructor]
        public ExportProgramsAction(ILocalizationService ls, CurrentJobMapCanExecuteHelper exechelper)
            : base("ExportProgramsAction")
        {
            m_ls = ls;
            // Ties the action's enabled state to the shared helper.
            exechelper.Add(this, ref canExecute);
            // Fills the tooltips immediately; later updates come from the LanguageChanged
            // subscription.
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
        }

        private void ls_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            ToolTipHeader = m_ls.GetText("LBL_GENERATE_CODE");
            ToolTipContent = m_ls.GetText("TT_GENERATE_CODE");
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

            // A successful validation only prints a confirmation message and then falls through to
            // generation.
            if (cjm.ValidateJobMap())
            {
                cjm.JobMaps.Msg.PrintMsg("MSG_NO_ERROR_IN_JOBMAP"); 
            }
            else
            {
                cjm.JobMaps.Msg.PrintMsg("ERR_ERRORS_IN_JOBMAP"); 
                // A modal Yes/No question is shown. Any answer other than Yes stops the action
                // before anything is generated.
                var dlg = new Controls.dlgDialog(cjm.JobMaps.LanguageDatabase, cjm.JobMaps.Help);
                dlg.Message1 = "ERR_ERRORS_IN_JOBMAP";
                dlg.Message2 = "MSG_QUESTION_CONTINUE";
                dlg.Message3 = "";
                // Message3 is left empty and HelpID is 0 for this dialog.
                dlg.HelpID = 0;

                dlg.Buttons = Controls.dlgDialog.dialogButtonsType.YesNo;
                dlg.DialogIcon = Controls.dlgDialog.dialogIconType.Question;
                dlg.ShowDialog();
                if (dlg.Result != Controls.dlgDialog.dialogResult.Yes)
                    return;
            }

            string errMessage = "";
            string tmpfile = "";

            bool withErrors = false;
            GenKrl genkrl = new GenKrl(cjm);

            // The temporary file name and the error text returned through out parameters are not
            // used afterwards. The abort message is printed only when genKrlFile returns true.
            if (genkrl.genKrlFile(out tmpfile, out errMessage, ref withErrors))
            {
                cjm.JobMaps.Msg.PrintMsg("MSG_JOB_CREATION_ABORTED"); 
            }
        }

    }
}
