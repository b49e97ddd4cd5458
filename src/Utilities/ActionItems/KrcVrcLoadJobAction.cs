/*
 * Exports a shared action that generates the job for the active KRC robot and copies the output to
 * VRC. The constructor wires tooltips to the localization service and subscribes to selection
 * changes, application initialization and KrcWorld connection changes. Simulation start and stop
 * events are subscribed only once the application reports it is initialized. All of these
 * handlers, except the language one, just re-evaluate whether the action can run. Execute finds
 * the active robot, finds the job map whose component matches it, generates the job and then
 * copies the output.
 */
namespace NordaVio.Applications.Utilities.ActionItems
{
    using System;
    using System.ComponentModel.Composition;
    using System.Linq;
    using Caliburn.Micro;
    using VisualComponents.Create3D;
    using VisualComponents.UX.Krc;
    using VisualComponents.UX.Shared;
    using NordaVio.Applications.ViewModels;

    [Export(typeof(IActionItem))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class KrcVrcLoadJobAction : ActionItem
    {
        private ILocalizationService m_ls;
        private ISelectionManager m_SelectionManager;

        private KrcWorld _krcWorld;

        [ImportingConstructor]
        public KrcVrcLoadJobAction(ILocalizationService ls, ISelectionManager selectionManager, CurrentJobMapCanExecuteHelper exechelper)
            : base("KrcVrcLoadJobAction")
        {
            m_ls = ls;
            m_SelectionManager = selectionManager;
            // Cached only to subscribe to ConnectionChanged; the other methods read
            // KrcWorld.Instance directly.
            _krcWorld = KrcWorld.Instance;
            exechelper.Add(this, ref canExecute);
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
            m_SelectionManager.SelectionChanged += SelectionManager_SelectionChanged;
            Application.InitializedChanged += OnAppInitializedChanged;
            _krcWorld.ConnectionChanged += ConnectionChanged;
        }

        private void ls_LanguageChanged(object sender, VisualComponents.Create3D.LanguageChangedEventArgs e)
        {

            // Header and content both use the "LBL_GENERATE_AND_LOAD_JOB" text.
            this.ToolTipHeader = m_ls.GetText("LBL_GENERATE_AND_LOAD_JOB"); ;
            this.ToolTipContent = m_ls.GetText("LBL_GENERATE_AND_LOAD_JOB"); ;

        }

        void SelectionManager_SelectionChanged(object sender, EventArgs e)
        {
            this.EvaluateCanExecute();
        }

        private void OnAppInitializedChanged(object sender, EventArgs e)
        {
            // The Simulation object is used only after initialization, so the simulation handlers
            // are attached when Initialized is true and skipped otherwise.
            if (this.Application.Initialized)
            {
                this.Application.Simulation.SimulationStarted += SimulationStarted;
                this.Application.Simulation.SimulationStopped += SimulationStopped;
            }
        }

        void SimulationStopped(object sender, EventArgs e)
        {
            this.EvaluateCanExecute();
        }

        void SimulationStarted(object sender, EventArgs e)
        {
            this.EvaluateCanExecute();
        }

        private void ConnectionChanged(object sender, EventArgs e)
        {
            this.EvaluateCanExecute();
        }

        /// <summary>
        /// Returns true only when no simulation is running and an active robot is found whose
        /// ConnectionStatus is greater than Connecting. The comparison uses the underlying enum
        /// values, so any status valued above Connecting counts.
        /// </summary>
        private bool IsConnectedRobotSelected()
        {
            if (!KrcWorld.Instance.Application.Simulation.IsRunning)
            {
                KrcRobot selectedKrcRobot = this.GetActiveKrcRobot();

                if (selectedKrcRobot != null)
                {
                    return selectedKrcRobot.ConnectionStatus > KrcConnectionStatus.Connecting;
                }
            }

            return false;
        }

        public override void Execute()
        {
            KrcRobot krobot = this.GetActiveKrcRobot();
            if (krobot != null)
            {

                JobMap.JobMapsViewModel jmvm = JobMap.JobMapsViewModel.GlobalJobMaps;
                if (jmvm == null)
                    return;


                // SingleOrDefault returns null when no job map uses the robot's component, and
                // then Execute stops. It throws InvalidOperationException if more than one job map
                // does.
                JobMap.JobMapViewModel vm = jmvm.JobMaps.SingleOrDefault(x => x.Component == krobot.Component) as JobMap.JobMapViewModel;
                if (vm == null)
                    return;

                // The job is generated before CopyOutputToVrc is called on the same view model, so
                // the copy runs after this generation.
                vm.GenerateJob();


                ExportJobAction.CopyOutputToVrc(vm);
            }
        }

        /// <summary>
        /// Looks for the robot in three steps and stops at the first hit: the teach context's
        /// active robot, then a selected simulation component, then a selected KRC item.
        /// </summary>
        protected KrcRobot GetActiveKrcRobot()
        {
            ITeachContext teachContext = IoC.Get<ITeachContext>();

            KrcRobot selectedKrcRobot = null;

            // 1) check teachcontext
            IRobot activeRobot = teachContext.ActiveRobot;
            if (activeRobot != null)
            {
                // Robots are matched by component identity against the KrcWorld list;
                // FirstOrDefault returns null when none matches.
                selectedKrcRobot = KrcWorld.Instance.KrcRobots.FirstOrDefault(r => r.Component == activeRobot.Component);
            }

            // 2) check selectionmanager
            if (selectedKrcRobot == null)
            {
                ISimComponent selectedComponent = this.m_SelectionManager.GetSelected<ISimComponent>();
                if (selectedComponent != null)
                {
                    selectedKrcRobot = KrcWorld.Instance.KrcRobots.FirstOrDefault(r => r.Component == selectedComponent);
                }
            }

            // 3) check to see if something is selected
            if (selectedKrcRobot == null)
            {
                // The "as" cast yields null when the selected KRC item is not a KrcRobot, so the
                // method can return null.
                selectedKrcRobot = this.m_SelectionManager.GetSelected<IKrcItem>() as KrcRobot;
            }
            return selectedKrcRobot;
        }
    }
}
