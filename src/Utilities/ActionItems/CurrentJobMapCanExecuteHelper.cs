/*
 * Keeps one cached yes/no answer that tells the action items whether they may run for the current
 * job map, and notifies them whenever it recomputes that answer. The answer is recomputed in three
 * cases: when the shared JobMapsViewModel raises PropertyChanged, when the current JobMapViewModel
 * reports a change to IsInitialised, and when the simulation starts or stops. Actions call Add
 * once. Add points their canExecute delegate at CanExecute and subscribes their EvaluateCanExecute
 * to CurrentJobMapChanged. The simulation is not available at construction and is attached lazily
 * on the first job-maps property change.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using VisualComponents.Python;
using Caliburn.Micro;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap;


namespace NordaVio.Applications.Utilities.ActionItems
{
    [Export]
    [Export(typeof(ICanExecuteHelper))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class CurrentJobMapCanExecuteHelper : ICanExecuteHelper, IPartImportsSatisfiedNotification
    {
        private JobMapsViewModel m_jobmaps = null;
        /// <summary>
        /// The job map whose PropertyChanged is hooked right now. It is kept so the handler can be
        /// detached when another map becomes current; otherwise the previous map would keep
        /// triggering updates.
        /// </summary>
        private JobMapViewModel m_oldcurrentjobmap = null;
        ISimulation m_Simulation = null;
        /// <summary>
        /// Value returned by CanExecute. It stays false until the first recompute.
        /// </summary>
        bool m_CanExecute = false;

        /// <summary>
        /// Raised after every recompute, even when the value did not change, so subscribers must
        /// re-query CanExecute rather than assume a flip.
        /// </summary>
        public event Action CurrentJobMapChanged;

        [ImportingConstructor]
        public CurrentJobMapCanExecuteHelper(JobMapsViewModel jobmaps)
        {
            m_CanExecute = false;
            m_jobmaps = jobmaps;
            // This subscription is the only entry point until the simulation is found, so nothing
            // updates before the job maps raise a property change.
            m_jobmaps.PropertyChanged += new PropertyChangedEventHandler(jobmaps_PropertyChanged);
        }

        private void Simulation_SimulationStopped(object sender, EventArgs e)
        {
            UpdateCanExecute();
        }

        private void Simulation_SimulationStarted(object sender, EventArgs e)
        {
            UpdateCanExecute();
        }



        private void jobmaps_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            if (e.PropertyName == "CurrentJobMap")
            {
                if (m_oldcurrentjobmap != null)
                    m_oldcurrentjobmap.PropertyChanged -= new PropertyChangedEventHandler(m_oldcurrentjobmap_PropertyChanged);

                // A current map that is not a JobMapViewModel yields null here, so no map is
                // hooked and the recompute below gives false.
                m_oldcurrentjobmap = m_jobmaps.CurrentJobMap as JobMapViewModel;
                if (m_oldcurrentjobmap != null)
                    m_oldcurrentjobmap.PropertyChanged += m_oldcurrentjobmap_PropertyChanged;
            }
            

            // Retried on every property change until LANDALIASim.Simulation is non-null, then
            // hooked exactly once because the field is no longer null.
            if (m_Simulation == null)
            {
                m_Simulation = m_jobmaps.LANDALIASim.Simulation;
                if (m_Simulation != null)
                {
                    m_Simulation.SimulationStarted += new EventHandler<EventArgs>(Simulation_SimulationStarted);
                    m_Simulation.SimulationStopped += new EventHandler<EventArgs>(Simulation_SimulationStopped);
                }
            }

            UpdateCanExecute();
        }

        void m_oldcurrentjobmap_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsInitialised")
                UpdateCanExecute();
        }
         

        private void UpdateCanExecute()
        {
            
            try
            {
                JobMapViewModel cjm = m_jobmaps.CurrentJobMap as JobMapViewModel;
                // All six conditions must hold. For example, an initialised map that needs no
                // upgrade still gives false while the simulation is running.
                m_CanExecute = (
                    m_jobmaps != null &&
                    cjm != null &&
                    cjm.IsInitialised &&
                    cjm.NeedsUpgrade == false &&
                    m_Simulation.IsValid &&
                    m_Simulation.IsRunning == false);
                    
            }
            catch
            {
                // Any exception gives false, including the access to m_Simulation while it has not
                // been found yet.
                m_CanExecute = false;
            }

            if (CurrentJobMapChanged != null)
                CurrentJobMapChanged();

        }

        public bool CanExecute()
        {
            return m_CanExecute;
        }

        public void Add(IActionItem action, ref Func<bool> canExecute)
        {
            // The delegate is assigned by ref, so the action's own canExecute field now reads this
            // shared cached value.
            canExecute = CanExecute;
            CurrentJobMapChanged += action.EvaluateCanExecute;
        }

        public void Add(IStatementActionItem action, ref Predicate<object> canExecute)
        {
            canExecute = (object param) => CanExecute();
            CurrentJobMapChanged += action.EvaluateCanExecute;
        }

        public void OnImportsSatisfied()
        {
        }
    }
}
