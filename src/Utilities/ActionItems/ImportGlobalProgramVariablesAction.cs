/*
 * Exports a shared action that loads program variables from a .dat file the user picks. The
 * constructor registers the action with the job map can-execute helper and fills its tooltips from
 * the localization service. It then keeps them current on language changes. When executed, it
 * walks from the global job maps to the current job map and on to its robot's controller view
 * model, quietly stopping at the first null. Only then does it open a file dialog and hand the
 * chosen path to the job map's program variables.
 */
namespace NordaVio.Applications.Utilities.ActionItems
{
    using System.ComponentModel.Composition;
    using VisualComponents.Create3D;
    using VisualComponents.UX.Shared;
    using NordaVio.Applications.ViewModels;

    [Export(typeof(IActionItem))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ImportGlobalProgramVariablesAction : ActionItem
    {
        private ILocalizationService m_ls;

        [ImportingConstructor]
        public ImportGlobalProgramVariablesAction(ILocalizationService ls, CurrentJobMapCanExecuteHelper exechelper)
            : base("ImportGlobalProgramVariablesAction")
        {
            m_ls = ls;
            // The helper receives the canExecute field by reference, so it can enable or disable
            // this action from outside.
            exechelper.Add(this, ref canExecute);
            // The handler is called once directly, with null arguments that it ignores, so the
            // tooltips are filled before any language change occurs.
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
        }

       private void ls_LanguageChanged(object sender, VisualComponents.Create3D.LanguageChangedEventArgs e)
        {
            // Header and content both use the same localized text.
            this.ToolTipHeader = m_ls.GetText("LBL_LOAD_VARIABLES");
            this.ToolTipContent = m_ls.GetText("LBL_LOAD_VARIABLES");
        }


        public override void Execute()
        {
            //  get jobmapsviewmodel
            JobMap.JobMapsViewModel jmvm = JobMap.JobMapsViewModel.GlobalJobMaps;
            if (jmvm == null)
                return;

            //  get current krobot
            var krobot = jmvm.CurrentJobMap as JobMap.JobMapViewModel;

            if (krobot == null)
                return;

            ControllerViewModel cvm = krobot.Robot.ControllerViewModel;



            // The controller view model is required to be non-null, although the load below goes
            // through the job map's ProgramVariables rather than through it.
            if (cvm == null)
                return;

            string selectedFile;
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();

            // The .dat entry comes first, so it is the filter shown initially; "All files" lets
            // the user pick any other extension.
            openFileDialog.Filter = "DAT Files|*.dat|All files |*.*";
            openFileDialog.Title = "Select $Config.dat file";

            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as "load nothing".
            if (openFileDialog.ShowDialog() == true)
            {
                selectedFile = openFileDialog.FileName;
                krobot.ProgramVariables.LoadProgramVariablesFromDatFile(selectedFile);
            }

        }


    }
}
