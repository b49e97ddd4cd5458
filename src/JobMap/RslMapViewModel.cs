/*
 * Mirrors the robot program of one simulation component for the job maps panel. A constructor
 * finds the component whose robot or RSL executor is the given one. Initialize then wraps the
 * program's main routine and its other routines in a collection of RslRoutineWrapper keyed by
 * routine, and registers the map with JobMapsViewModel. The program's RoutineAdded and
 * RoutineRemoving events keep that collection in step afterwards. A removal also clears
 * CurrentRoutine and CurrentCommand when they belong to the removed routine. Dispose undoes
 * Initialize: it unhooks the events, disposes the wrappers and resets the selection and
 * IsInitialised.
 */
using System;
using System.Linq;
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.ViewModels;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap
{
    /// <summary>
    /// The map of a plain robot program (a component with a robot or RSL executor that is no robot of
    /// the job maps): its routines with their statements, and the current routine and statement that
    /// the RSL statement actions add to.
    /// </summary>
    public class RslMapViewModel : PropertyChangedBase, IkbJobMap
    {
        #region members

        private JobMapsViewModel m_JobMaps;
        private IRobotExecutor m_RobotExecutor;
        private ISimComponent m_Component;
        private IProgram m_Program;
        private ObservableKeyedCollection<IRoutine, RslRoutineWrapper> m_Routines;
        private IStatement m_CurrentCommand;
        private IRoutine m_CurrentRoutine;
        private bool m_IsInitialised;

        #endregion

        #region constructors

        public RslMapViewModel(JobMapsViewModel jobMaps, IRobotExecutor executor)
        {
            m_JobMaps = jobMaps;
            m_RobotExecutor = executor;
            // The match is by reference to the executor; if no component in the world holds it,
            // m_Component stays null and Name returns an empty string.
            m_Component = FindComponent(c => ReferenceEquals(CmoRobotViewModel.FindRobotExecutor(c), executor));
            Initialize(executor.Program);
        }

        /// <summary>
        /// An old RSL executor has no program: the map stays empty and needs the upgrade.
        /// </summary>
        public RslMapViewModel(JobMapsViewModel jobMaps, IRslExecutor executor)
        {
            m_JobMaps = jobMaps;
            m_Component = FindComponent(c => ReferenceEquals(CmoRobotViewModel.FindRslExecutor(c), executor));
            // Passing null leaves Routines empty and m_RobotExecutor null, which is the state
            // NeedsUpgrade reports.
            Initialize(null);
        }

        private void Initialize(IProgram program)
        {
            // The key selector makes Contains, Remove and the indexer take an IRoutine, so a
            // routine is found without searching the wrappers.
            m_Routines = new ObservableKeyedCollection<IRoutine, RslRoutineWrapper>(rw => rw.Routine);
            m_Program = program;
            if (m_Program != null)
            {
                // The handlers are hooked before the collection is filled; AddRoutine skips
                // routines already wrapped, so a routine reached both here and by the loop is
                // wrapped once.
                m_Program.RoutineAdded += Program_RoutineAdded;
                m_Program.RoutineRemoving += Program_RoutineRemoving;
                // The main routine is added first so it heads the collection; if Routines also
                // lists it, the Contains check in AddRoutine skips the second add.
                AddRoutine(m_Program.MainRoutine);
                foreach (IRoutine routine in m_Program.Routines.ToList())
                {
                    AddRoutine(routine);
                }
            }
            // The map is registered even without a program, so an old RSL executor still gets an
            // empty map; IsInitialised turns true only after registration.
            m_JobMaps.AddJobMap(this);
            IsInitialised = true;
        }

        private ISimComponent FindComponent(Func<ISimComponent, bool> hasExecutor)
        {
            // The first matching component in the world's order wins; null when none matches.
            return m_JobMaps.LANDALIASim.World.Components.FirstOrDefault(hasExecutor);
        }

        /// <summary>
        /// True for a component that has a robot executor or an RSL executor.
        /// </summary>
        public static bool IsRslMap(ISimComponent component)
        {
            return CmoRobotViewModel.FindRobotExecutor(component) != null || CmoRobotViewModel.FindRslExecutor(component) != null;
        }

        #endregion

        #region properties

        public string Name
        {
            get { return m_Component == null ? string.Empty : m_Component.Name; }
        }

        public ISimComponent Component
        {
            get { return m_Component; }
        }

        public IRobotExecutor RobotExecutor
        {
            get { return m_RobotExecutor; }
        }

        public IProgram Program
        {
            get { return m_Program; }
        }

        public IRoutine RobotMainRoutine
        {
            get { return m_Program == null ? null : m_Program.MainRoutine; }
        }

        public ObservableKeyedCollection<IRoutine, RslRoutineWrapper> Routines
        {
            get { return m_Routines; }
        }

        /// <summary>
        /// The selected statement (touch-up, and new statements go to its routine).
        /// </summary>
        public IStatement CurrentCommand
        {
            get { return m_CurrentCommand; }
            set
            {
                m_CurrentCommand = value;
                NotifyOfPropertyChange("CurrentCommand");
            }
        }

        /// <summary>
        /// The selected routine (new statements go to it).
        /// </summary>
        public IRoutine CurrentRoutine
        {
            get { return m_CurrentRoutine; }
            set
            {
                m_CurrentRoutine = value;
                NotifyOfPropertyChange("CurrentRoutine");
            }
        }

        public bool IsInitialised
        {
            get { return m_IsInitialised; }
            private set
            {
                m_IsInitialised = value;
                NotifyOfPropertyChange("IsInitialised");
            }
        }

        /// <summary>
        /// True exactly for a map built by the IRslExecutor constructor, the only path that leaves
        /// the robot executor unset.
        /// </summary>
        public bool NeedsUpgrade
        {
            get { return m_RobotExecutor == null; }
        }

        #endregion

        #region methods

        /// <summary>
        /// A plain robot program has no job output.
        /// </summary>
        public void GenerateJob()
        {
        }

        /// <summary>
        /// Deletes every statement of every routine.
        /// </summary>
        public bool ClearJobMap()
        {
            // Without a program there are no routines to clear, and false tells the caller nothing
            // was done.
            if (m_Program == null)
            {
                return false;
            }

            // Both loops iterate copies, because DeleteStatement changes the statement list being
            // walked.
            foreach (RslRoutineWrapper routine in m_Routines.ToList())
            {
                foreach (IStatement statement in routine.Routine.Statements.ToList())
                {
                    routine.Routine.DeleteStatement(statement);
                }
            }
            // The selected statement has just been deleted, so it is dropped; CurrentRoutine is
            // kept because the routines themselves remain.
            CurrentCommand = null;
            return true;
        }

        private void AddRoutine(IRoutine routine)
        {
            if (routine != null && !m_Routines.Contains(routine))
            {
                m_Routines.Add(new RslRoutineWrapper(routine, this));
            }
        }

        private void Program_RoutineAdded(object sender, RoutineAddedEventArgs e)
        {
            AddRoutine(e.Routine);
        }

        private void Program_RoutineRemoving(object sender, RoutineRemovingEventArgs e)
        {
            // Routines that were never wrapped (for example one that AddRoutine skipped) are
            // ignored.
            if (!m_Routines.Contains(e.Routine))
            {
                return;
            }

            // The wrapper is fetched before it leaves the collection so it can still be disposed
            // afterwards.
            RslRoutineWrapper wrapper = m_Routines[e.Routine];
            m_Routines.Remove(e.Routine);
            wrapper.Dispose();
            if (ReferenceEquals(m_CurrentRoutine, e.Routine))
            {
                CurrentRoutine = null;
            }
            // A statement of the removed routine goes too: with routine R selected and statement S
            // of R current, removing R nulls both.
            if (m_CurrentCommand != null && ReferenceEquals(m_CurrentCommand.Routine, e.Routine))
            {
                CurrentCommand = null;
            }
        }

        public void Dispose()
        {
            if (m_Program != null)
            {
                m_Program.RoutineAdded -= Program_RoutineAdded;
                m_Program.RoutineRemoving -= Program_RoutineRemoving;
                m_Program = null;
            }
            // Iterates a copy so the wrappers are disposed before the collection is cleared.
            foreach (RslRoutineWrapper wrapper in m_Routines.ToList())
            {
                wrapper.Dispose();
            }
            m_Routines.Clear();
            m_CurrentCommand = null;
            m_CurrentRoutine = null;
            IsInitialised = false;
        }

        #endregion
    }
}
