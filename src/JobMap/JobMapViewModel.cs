/*
 * Keeps the tree of job-map commands for one robot's program. Each routine gets one root command,
 * the main routine at index 0, and each statement becomes a command from the factories or a
 * generic wrapper. Every command is registered in a flat Commands list, which is put back into
 * tree order when it is read. Program routine events add and remove root commands, while statement
 * changes reach the tree through the scope handlers of the commands themselves. The same tree is
 * walked to dry-run motion (run to a command, cycle time), saved to and loaded from XML, and
 * copied and pasted through an XML buffer shared by all job maps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml;
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.Helpers;
using NordaVio.Applications.JobMap.JobMapCommands;
using NordaVio.Applications.Settings;
using NordaVio.Applications.Types;
using NordaVio.Applications.ViewModels;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap
{
    /// <summary>
    /// The job map of one robot: the tree of job-map commands built from the robot program (one root
    /// command per routine, the main routine first) and kept in step with the program's events. New
    /// statements are added at the current command, and the job's output is generated from the tree.
    /// </summary>
    public class JobMapViewModel : PropertyChangedBase, IkbJobMap
    {
        #region constants

        /// <summary>
        /// Limit on nested routine calls followed by AddCycleTime and RunUntil: calls at depth 0 to
        /// 19 are entered, and at depth 20 the call command is still processed but not entered,
        /// which also ends recursion on a routine that calls itself.
        /// </summary>
        internal const int C_MAX_CALL_DEPTH = 20;
        /// <summary>
        /// Bound on ProcessSimulationNode calls per command in ProcessCommand: the loop stops after
        /// 1000 calls even if the command never reports eSIMSTATE_END.
        /// </summary>
        private const int C_MAX_SIM_STEPS = 1000;
        /// <summary>
        /// Element names of the job map XML: the root, General (job info and history),
        /// ControllerMap (robot data), Job (the routine commands) and Commands (the children of a
        /// command and the root of the copy buffer); Variables is looked up under the root when
        /// loading.
        /// </summary>
        private const string C_XML_ROOT = "JobMapElements";
        private const string C_XML_GENERAL = "General";
        private const string C_XML_CONTROLLERMAP = "ControllerMap";
        private const string C_XML_VARIABLES = "Variables";
        private const string C_XML_JOB = "Job";
        private const string C_XML_COMMANDS = "Commands";

        #endregion

        #region members

        private JobMapsViewModel m_JobMaps;
        private CmoRobotViewModel m_Robot;
        private IProgram m_Program;
        /// <summary>
        /// JobInfo, ProgramVariables and SettingsCodeGen are created on first read of their
        /// properties, so a job map never read for them never builds them.
        /// </summary>
        private JobInfoViewModel m_JobInfo;
        private ProgramVariablesViewModel m_ProgramVariables;
        private CodeGen m_SettingsCodeGen;

        /// <summary>
        /// One command per routine, main routine at index 0; these commands have no Parent, so
        /// every upward walk in the tree ends at one of them.
        /// </summary>
        private readonly ObservableCollection<IkbJobMapCommand> m_RootCommands = new ObservableCollection<IkbJobMapCommand>();
        /// <summary>
        /// Flat registry of every registered command, in the order they were added until
        /// OrderCommands runs; statement lookups search this list by reference.
        /// </summary>
        private readonly ObservableCollection<IkbJobMapCommand> m_Commands = new ObservableCollection<IkbJobMapCommand>();
        private readonly ObservableCollection<IkbJobMapCommand> m_SelectedJobMapCommands = new ObservableCollection<IkbJobMapCommand>();
        /// <summary>
        /// Cleared by RegisterCommand when it appends a command, so the Commands getter reorders
        /// m_Commands before handing it out.
        /// </summary>
        private bool m_CommandsOrdered = true;

        /// <summary>
        /// Where new statements and loaded commands go; it can be a routine command or a DummyCmd
        /// placeholder, and several methods write this field directly to avoid selecting it.
        /// </summary>
        private IkbJobMapCommand m_CurrentCommand;
        private bool m_IsInitialised;
        /// <summary>
        /// Gates both the selection done by the CurrentCommand setter and the host selection made
        /// by the commands themselves.
        /// </summary>
        private bool m_UpdateSelection = true;
        /// <summary>
        /// Created once on first read and reused afterwards.
        /// </summary>
        private ICommand m_SetRangeMarkerCommand;

        // copied commands, shared by all job maps
        private static XmlDocument m_CopyBuffer;

        #endregion

        #region constructor

        public JobMapViewModel(JobMapsViewModel jobMaps, CmoRobotViewModel robot)
        {
            m_JobMaps = jobMaps;
            m_Robot = robot;
            // The job map adds itself to its collection here; the tree stays empty until
            // InitializeFromKukasim runs.
            if (m_JobMaps != null)
            {
                m_JobMaps.AddJobMap(this);
            }
        }

        /// <summary>
        /// Builds the command tree from the robot program and follows the program's routines.
        /// </summary>
        public void InitializeFromKukasim()
        {
            // A robot still on the old executor is upgraded; the user is told unless he asked not to be told again
            if (m_Robot.NeedsUpgrade && m_Robot.UpgradeRobot()
                && !new IniFile(JobMaps.SettingsGeneral.IniFileName).ReadIniBool("UpgradeRslExecutor", "DoNotShowAgain", false))
            {
                ShowUpgradeInfo();
            }

            // Without a program no events are subscribed and no commands are built, so the current
            // command below stays null.
            m_Program = m_Robot.Program;
            if (m_Program != null)
            {
                // With these handlers, routines added or removed after this call gain or lose
                // their root command; Dispose removes the handlers again.
                m_Program.RoutineAdded += Program_RoutineAdded;
                m_Program.RoutineRemoving += Program_RoutineRemoving;

                AddRoutineCommand(m_Program.MainRoutine);
                // When Routines also contains the main routine, AddRoutineCommand finds its
                // command already and skips it, so it stays single and first.
                foreach (IRoutine routine in m_Program.Routines.ToList())
                {
                    AddRoutineCommand(routine);
                }
                // Runs only when the robot has a program, after all routine commands exist.
                ProgramVariables.initializeProgramVariables();
            }
            // Field write, not the setter: the main routine command becomes current without being
            // selected.
            m_CurrentCommand = FirstCommand;
            IsInitialised = true;
        }

        private static void ShowUpgradeInfo()
        {
            new RslExecutorUpgradeInfoMessage().Show();
        }

        /// <summary>
        /// The external joints of the robot changed: the points are written again into their statements.
        /// </summary>
        public void InitCorrectExtAxis()
        {
            // Only ParCmd2Base commands bound to a statement are touched; each of their point
            // parameters is written back into that statement, and the registry is copied before
            // the loop.
            foreach (ParCmd2Base cmd in Commands.OfType<ParCmd2Base>().Where(c => c.Statement != null).ToList())
            {
                foreach (CPointParameter point in cmd.Parameters.OfType<CPointParameter>())
                {
                    point.SaveParameterInStatement();
                }
            }
        }

        #endregion

        #region IkbJobMap

        public string Name
        {
            get { return m_Robot.Name; }
        }

        public ISimComponent Component
        {
            get { return m_Robot.Component; }
        }

        public IRobotExecutor RobotExecutor
        {
            get { return m_Robot.rslExecutor; }
        }

        /// <summary>
        /// Generates the job: the KRL program (.src/.dat), the $config.dat, the HTML report, the job map
        /// XML and, last, the job file that lists them.
        /// </summary>
        public void GenerateJob()
        {
            // The same yesToAll flag is passed by ref to every generator and overwrite request, so
            // a choice made at one step carries into the later ones.
            bool yesToAll = false;
            string srcFile, datFile, htmFile, configDatFile, jobFile;

            // A true result from any generator ends GenerateJob before the later files are
            // written.
            if (new GenKrl(this).genKrlFile(out srcFile, out datFile, ref yesToAll))
            {
                return;
            }
            if (new GenDat(this).genConfigDatFile(out configDatFile, ref yesToAll))
            {
                return;
            }
            if (new GenHtml(this).GenHtmFile(out htmFile, ref yesToAll))
            {
                return;
            }

            // The job map XML is named after the job and placed in the output directory of the job
            // info.
            string xmlFile = Path.Combine(JobInfo.OutputDir, JobInfo.JobName + ".xml");
            bool cancel;
            // True writes the XML; false with cancel ends the job without the job file; false
            // without cancel skips only the XML and still writes the job file.
            if (GenKrl.RequestOverWrite(ref yesToAll, xmlFile, out cancel))
            {
                XmlSaveJobMap(xmlFile);
            }
            else if (cancel)
            {
                return;
            }

            GenJob.GenJobFile(this, out jobFile, ref yesToAll);
        }

        /// <summary>
        /// Deletes every statement of every routine.
        /// </summary>
        public bool ClearJobMap()
        {
            // Without a program there is nothing to delete and false is returned.
            if (m_Program == null)
            {
                return false;
            }

            // Copies of both lists are iterated because DeleteCommand takes children out of their
            // parents; the routine commands themselves stay, and each emptied routine ends with a
            // placeholder.
            foreach (IkbJobMapCommand routineCmd in m_RootCommands.ToList())
            {
                foreach (IkbJobMapCommand cmd in routineCmd.Children.ToList())
                {
                    // updateCurrent false only moves the current-command field, so nothing is
                    // selected while deleting.
                    DeleteCommand(cmd, false);
                }
            }
            // The setter is used here, so the main routine command is also selected when
            // UpdateSelection is on.
            CurrentCommand = FirstCommand;
            return true;
        }

        public void Dispose()
        {
            // The routine handlers go first so no routine event reaches a job map being torn down.
            if (m_Program != null)
            {
                m_Program.RoutineAdded -= Program_RoutineAdded;
                m_Program.RoutineRemoving -= Program_RoutineRemoving;
            }
            // Each routine command is disposed from a copy of the list, then all three lists are
            // emptied.
            foreach (IkbJobMapCommand cmd in m_RootCommands.ToList())
            {
                cmd.Dispose();
            }
            m_RootCommands.Clear();
            m_Commands.Clear();
            m_SelectedJobMapCommands.Clear();
            m_CurrentCommand = null;

            if (m_ProgramVariables != null)
            {
                m_ProgramVariables.Dispose();
                m_ProgramVariables = null;
            }
            // The job map leaves its collection, the counterpart of the AddJobMap call in the
            // constructor.
            if (m_JobMaps != null)
            {
                m_JobMaps.RemoveJobMap(this);
            }
            m_Program = null;
            IsInitialised = false;
        }

        #endregion

        #region properties

        public JobMapsViewModel JobMaps
        {
            get { return m_JobMaps; }
        }

        public CmoRobotViewModel Robot
        {
            get { return m_Robot; }
        }

        public IProgram Program
        {
            get { return m_Program; }
        }

        public IRoutine RobotMainRoutine
        {
            get { return m_Program == null ? null : m_Program.MainRoutine; }
        }

        public JobInfoViewModel JobInfo
        {
            get
            {
                // Created on first use with this job map as its owner and kept for the job map's
                // lifetime.
                if (m_JobInfo == null)
                {
                    m_JobInfo = new JobInfoViewModel(this);
                }
                return m_JobInfo;
            }
        }

        public ProgramVariablesViewModel ProgramVariables
        {
            get
            {
                if (m_ProgramVariables == null)
                {
                    m_ProgramVariables = new ProgramVariablesViewModel(this);
                }
                return m_ProgramVariables;
            }
        }

        public CodeGen SettingsCodeGen
        {
            get
            {
                if (m_SettingsCodeGen == null)
                {
                    m_SettingsCodeGen = new CodeGen(this);
                }
                return m_SettingsCodeGen;
            }
        }

        public bool IsInitialised
        {
            get { return m_IsInitialised; }
            // Private setter always raises the change, even when the value is the same.
            private set
            {
                m_IsInitialised = value;
                NotifyOfPropertyChange("IsInitialised");
            }
        }

        public bool NeedsUpgrade
        {
            get { return m_Robot.NeedsUpgrade; }
        }

        public bool IsValid
        {
            // False without a program or component, or when the component reports itself invalid.
            get { return m_Program != null && Component != null && Component.IsValid; }
        }

        /// <summary>
        /// One command per routine, the main routine first.
        /// </summary>
        public ObservableCollection<IkbJobMapCommand> RootCommands
        {
            get { return m_RootCommands; }
        }

        /// <summary>
        /// Every command of the job map, in the order of the tree.
        /// </summary>
        public ObservableCollection<IkbJobMapCommand> Commands
        {
            get
            {
                // Reading reorders the registry when commands were added since the last read, so
                // callers see tree order followed by any registered command that is not in the
                // tree.
                if (!m_CommandsOrdered)
                {
                    OrderCommands();
                }
                return m_Commands;
            }
        }

        public IkbJobMapCommand FirstCommand
        {
            // The main routine command when the program has one, since AddRoutineCommand inserts
            // it at index 0; null when no routine command exists.
            get { return m_RootCommands.FirstOrDefault(); }
        }

        /// <summary>
        /// The command new statements are added after; setting it selects it.
        /// </summary>
        public IkbJobMapCommand CurrentCommand
        {
            get { return m_CurrentCommand; }
            set
            {
                // The setter always notifies, and when UpdateSelection is on and the value is not
                // null the command becomes the only selection; that call writes the field again
                // with the same command.
                m_CurrentCommand = value;
                NotifyOfPropertyChange("CurrentCommand");
                if (m_UpdateSelection && value != null)
                {
                    SetSelectedJobMapCommands(value);
                }
            }
        }

        public IkbJobMapCommand CurrentExecutingCommand
        {
            // Searched in tree order, so if several commands are executing the first one in the
            // tree is returned.
            get { return Commands.FirstOrDefault(c => c.IsExecuting); }
        }

        public ObservableCollection<IkbJobMapCommand> SelectedJobMapCommands
        {
            get { return m_SelectedJobMapCommands; }
        }

        /// <summary>
        /// When false, selections are not passed on to the application (bulk changes).
        /// </summary>
        public bool UpdateSelection
        {
            get { return m_UpdateSelection; }
            // Plain field without change notification; JobMapCommandBase.SetSelection reads it too
            // before selecting in the host.
            set { m_UpdateSelection = value; }
        }

        /// <summary>
        /// Set by the commands while they move a statement from one scope into another.
        /// </summary>
        public bool CompoundOperation { get; set; }

        #endregion

        #region static

        /// <summary>
        /// The 6-character command key of a JobMap key (e.g. GOTOPT, USER01).
        /// </summary>
        public static string KeyPrefix(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            // Example: " gotopt_#3 " is trimmed and upper-cased to "GOTOPT_#3" (9 characters) and
            // cut to "GOTOPT"; a key of six characters or fewer is returned whole.
            key = key.Trim().ToUpperInvariant();
            return key.Length > 6 ? key.Substring(0, 6) : key;
        }

        public static IkbJobMapCommand GetPreviousSibling(IkbJobMapCommand cmd)
        {
            IList<IkbJobMapCommand> siblings = GetSiblings(cmd);
            // -1 when the command is null, has no list of siblings or is not in it; index 0 also
            // gives null.
            int index = siblings == null ? -1 : siblings.IndexOf(cmd);
            return index > 0 ? siblings[index - 1] : null;
        }

        public static IkbJobMapCommand GetNextSibling(IkbJobMapCommand cmd)
        {
            IList<IkbJobMapCommand> siblings = GetSiblings(cmd);
            int index = siblings == null ? -1 : siblings.IndexOf(cmd);
            // Null for the last sibling or when the command is not found.
            return (index >= 0 && index < siblings.Count - 1) ? siblings[index + 1] : null;
        }

        /// <summary>
        /// The command executed after 'from' within its routine: its first child, else the next sibling
        /// of it or of one of its parents. SKIPCHILDREN / SKIPSIBLINGS in info are used up on the way.
        /// </summary>
        public static bool FindNextCommand(IkbJobMapCommand from, out IkbJobMapCommand next, ref eSimulationInfo info)
        {
            next = null;
            if (from == null)
            {
                return false;
            }

            // Depth first: the first child comes next unless SKIPCHILDREN is set.
            if (from.Children.Count > 0 && (info & eSimulationInfo.eSIMINFO_SKIPCHILDREN) == 0)
            {
                next = from.Children[0];
                return true;
            }
            // SKIPCHILDREN applies only to 'from' and is cleared here, even when 'from' had no
            // children.
            info &= ~eSimulationInfo.eSIMINFO_SKIPCHILDREN;

            // Walks up from 'from': its next sibling, then its parent's next sibling and so on;
            // the loop stops at a command without parent, so other routines are never reached.
            // Example: routine R with children A(A1) and B; from A1 the result is B, from B the
            // result is false.
            for (IkbJobMapCommand node = from; node != null && node.Parent != null; node = node.Parent)
            {
                if ((info & eSimulationInfo.eSIMINFO_SKIPSIBLINGS) == 0)
                {
                    next = GetNextSibling(node);
                    if (next != null)
                    {
                        return true;
                    }
                }
                // SKIPSIBLINGS skips only the first level examined and is then cleared, so the
                // next sibling of the parent can still be found.
                info &= ~eSimulationInfo.eSIMINFO_SKIPSIBLINGS;
            }
            return false;
        }

        /// <summary>
        /// Searches backwards in the routine, from 'from' itself, for a command of one of the types.
        /// </summary>
        public static IkbJobMapCommand SearchPrevCommandByType(IkbJobMapCommand from, params Type[] types)
        {
            // 'from' is tested first; each step goes to the previous command in tree order, and
            // the routine command is the last one tested because PreviousCommand returns null
            // above it.
            for (IkbJobMapCommand node = from; node != null; node = PreviousCommand(node))
            {
                if (types.Any(t => t.IsInstanceOfType(node)))
                {
                    return node;
                }
            }
            return null;
        }

        private static IkbJobMapCommand PreviousCommand(IkbJobMapCommand cmd)
        {
            // A command without parent is a routine command, the start of its routine, so nothing
            // comes before it.
            if (cmd.Parent == null)
            {
                return null;
            }
            IkbJobMapCommand node = GetPreviousSibling(cmd);
            if (node == null)
            {
                return cmd.Parent;
            }
            // The previous sibling's deepest last descendant precedes cmd in tree order; e.g. for
            // B after A(A1, A2(X)), the previous command is X. Without a previous sibling the
            // parent is returned.
            while (node.Children.Count > 0)
            {
                node = node.Children[node.Children.Count - 1];
            }
            return node;
        }

        private static IList<IkbJobMapCommand> GetSiblings(IkbJobMapCommand cmd)
        {
            if (cmd == null)
            {
                return null;
            }
            if (cmd.Parent != null)
            {
                return cmd.Parent.Children;
            }
            // Commands without parent have the routine commands as siblings; a command with no
            // parent and no job map has none.
            return cmd.Jobmap == null ? null : cmd.Jobmap.RootCommands;
        }

        private static IEnumerable<IkbJobMapCommand> Flatten(IEnumerable<IkbJobMapCommand> cmds)
        {
            // Lazy pre-order walk (a command, then its subtree); callers that change the tree
            // while walking take a ToList copy first.
            foreach (IkbJobMapCommand cmd in cmds)
            {
                yield return cmd;
                foreach (IkbJobMapCommand child in Flatten(cmd.Children))
                {
                    yield return child;
                }
            }
        }

        #endregion

        #region command registry

        public IkbJobMapCommand GetJobmapCommand(IStatement statement)
        {
            if (statement == null)
            {
                return null;
            }
            // Reference search in the registry only, so a command in the tree but not registered
            // is not found.
            return m_Commands.FirstOrDefault(c => ReferenceEquals(c.Statement, statement));
        }

        public IkbJobMapCommand GetJobmapCommand(IRoutine routine)
        {
            if (routine == null)
            {
                return null;
            }
            // Routines are matched by the EncapsulatedObject of the root commands.
            return m_RootCommands.FirstOrDefault(c => ReferenceEquals(c.EncapsulatedObject, routine));
        }

        /// <summary>
        /// The command of a statement: the registered one, else one from the command factories, else a
        /// generic wrapper. A new command is initialized for this job map.
        /// </summary>
        public IkbJobMapCommand GetOrCreateWrapperCommand(IStatement statement)
        {
            // Only the registry is consulted; a newly made command is not registered here, callers
            // place it in the tree and call RegisterCommand.
            IkbJobMapCommand cmd = GetJobmapCommand(statement);
            if (cmd != null)
            {
                return cmd;
            }

            // The first factory that returns true with a command wins; a factory returning false,
            // or true with null, has cmd reset so the next one is tried.
            foreach (IkbCommandFactory factory in m_JobMaps.JobMapCommandFactories)
            {
                if (factory.LoadCommand(this, statement, out cmd) && cmd != null)
                {
                    break;
                }
                cmd = null;
            }
            if (cmd == null)
            {
                // With no factory taking the statement, a generic wrapper bound to this job map is
                // used.
                cmd = new StatementWrapperCmd(this, statement);
            }

            // the command of a job-map statement is made without the job map
            JobMapCommandBase cmdBase = cmd as JobMapCommandBase;
            if (cmdBase != null && statement is NordaVio.Applications.JobMap.ViewModels.IJobMapCommandStatement)
            {
                cmdBase.Initialize(this);
            }
            // OnAddInitialize runs for every command returned from here, the fallback included; in
            // the base class a scope command that has a job map wraps and registers the statements
            // of its scope at this point. UpdateNodTxt then sets the node text.
            cmd.OnAddInitialize();
            cmdBase?.UpdateNodTxt();
            return cmd;
        }

        /// <summary>
        /// Takes a command and its children into the list of commands; an empty scope gets a placeholder.
        /// </summary>
        public void RegisterCommand(IkbJobMapCommand cmd)
        {
            if (cmd == null)
            {
                return;
            }
            // A command already registered is not appended again, but its children are still
            // walked, so repeated calls add nothing twice.
            if (!m_Commands.Contains(cmd))
            {
                m_Commands.Add(cmd);
                m_CommandsOrdered = false;
            }
            // Children are registered recursively from a copy of the list; DummyCmd placeholders
            // are left out of the registry here.
            foreach (IkbJobMapCommand child in cmd.Children.ToList())
            {
                if (!(child is DummyCmd))
                {
                    RegisterCommand(child);
                }
            }
            // A scope command still without children gets a placeholder; AddDummyNode does nothing
            // when children exist.
            if (cmd.CanHaveChildren && cmd.Scope != null)
            {
                AddDummyNode(cmd);
            }
        }

        /// <summary>
        /// Puts a placeholder ("...") into an empty scope.
        /// </summary>
        public void AddDummyNode(IkbJobMapCommand scopeOwner)
        {
            // Only an empty owner gets a placeholder, so repeated calls add at most one.
            if (scopeOwner == null || scopeOwner.Children.Count > 0)
            {
                return;
            }
            // The placeholder is put into the tree but not into the registry.
            DummyCmd dummy = new DummyCmd(this);
            dummy.Parent = scopeOwner;
            scopeOwner.Children.Add(dummy);
        }

        /// <summary>
        /// Takes the placeholders out of a scope.
        /// </summary>
        public void RemoveDummyNode(IkbJobMapCommand scopeOwner)
        {
            if (scopeOwner == null)
            {
                return;
            }
            // Every placeholder of the owner goes; if the current command was one of them, the
            // owner becomes current (field only, no selection) before the placeholder is disposed.
            foreach (DummyCmd dummy in scopeOwner.Children.OfType<DummyCmd>().ToList())
            {
                scopeOwner.Children.Remove(dummy);
                if (ReferenceEquals(m_CurrentCommand, dummy))
                {
                    m_CurrentCommand = scopeOwner;
                }
                dummy.Dispose();
            }
        }

        private void UnregisterCommand(IkbJobMapCommand cmd)
        {
            // The command and all its descendants leave the registry and the selection; the tree
            // itself is not changed here.
            foreach (IkbJobMapCommand c in Flatten(new[] { cmd }).ToList())
            {
                m_Commands.Remove(c);
                m_SelectedJobMapCommands.Remove(c);
            }
        }

        private void OrderCommands()
        {
            // registered.Remove as the filter keeps each registered tree command once, in
            // pre-order; whatever stays in the set is registered but not in the tree and is
            // appended in its present order. Example: registry [B, R, X], tree R(A, B), X
            // detached, gives [R, B, X].
            HashSet<IkbJobMapCommand> registered = new HashSet<IkbJobMapCommand>(m_Commands);
            List<IkbJobMapCommand> ordered = Flatten(m_RootCommands).Where(registered.Remove).ToList();
            ordered.AddRange(m_Commands.Where(registered.Contains));
            // Each Move puts ordered[i] at index i; the slots before i are already final, so the
            // index found is never below i.
            for (int i = 0; i < ordered.Count; i++)
            {
                int index = m_Commands.IndexOf(ordered[i]);
                if (index != i)
                {
                    m_Commands.Move(index, i);
                }
            }
            m_CommandsOrdered = true;
        }

        private void AddRoutineCommand(IRoutine routine)
        {
            // A routine that already has a command is ignored, which lets the routine event and
            // AddRoutineNode both call this method.
            if (routine == null || GetJobmapCommand(routine) != null)
            {
                return;
            }

            RoutineWrapperCmd cmd = new RoutineWrapperCmd(this, routine);
            // The main routine is inserted at index 0 so FirstCommand is always the main routine
            // command.
            if (ReferenceEquals(routine, RobotMainRoutine))
            {
                m_RootCommands.Insert(0, cmd);
            }
            else
            {
                m_RootCommands.Add(cmd);
            }
            // Children are built and attached first, so RegisterCommand then registers the whole
            // subtree and gives an empty routine a placeholder.
            AddChildren(cmd, routine);
            RegisterCommand(cmd);
        }

        private void AddChildren(IkbJobMapCommand owner, IStatementScope scope)
        {
            foreach (IStatement statement in scope.Statements.ToList())
            {
                // Statements whose command is already registered are skipped, so nothing is added
                // twice to the owner.
                if (GetJobmapCommand(statement) != null)
                {
                    continue;
                }
                IkbJobMapCommand cmd = GetOrCreateWrapperCommand(statement);
                cmd.Parent = owner;
                owner.Children.Add(cmd);
                // Any placeholder in the owner is dropped once it has a real child.
                RemoveDummyNode(owner);
                RegisterCommand(cmd);
            }
        }

        private void Program_RoutineAdded(object sender, RoutineAddedEventArgs e)
        {
            AddRoutineCommand(e.Routine);
        }

        private void Program_RoutineRemoving(object sender, RoutineRemovingEventArgs e)
        {
            IkbJobMapCommand cmd = GetJobmapCommand(e.Routine);
            if (cmd == null)
            {
                return;
            }
            // Checked over the whole subtree before it goes, so a current command deep inside the
            // routine is also noticed.
            bool wasCurrent = Flatten(new[] { cmd }).Contains(m_CurrentCommand);
            // Registry and selection entries go first, while the subtree is still attached for the
            // walk, then the routine command leaves the tree and is disposed; a lost current
            // command falls back to the main routine command without selection.
            UnregisterCommand(cmd);
            m_RootCommands.Remove(cmd);
            cmd.Dispose();
            if (wasCurrent)
            {
                m_CurrentCommand = FirstCommand;
            }
        }

        #endregion

        #region adding and deleting

        /// <summary>
        /// Adds a statement after the current command (into the scope of a routine or of a placeholder).
        /// </summary>
        public T AddCommandNode<T>() where T : IStatement
        {
            // Adds after the current command; when it is null the next overload falls back to the
            // main routine command.
            return AddCommandNode<T>(m_CurrentCommand, false);
        }

        /// <summary>
        /// Adds a statement before or after the sibling.
        /// </summary>
        public T AddCommandNode<T>(IkbJobMapCommand sibling, bool before = false) where T : IStatement
        {
            // Null sibling falls back to the main routine command; with no routine command at all
            // default(T) is returned.
            if (sibling == null)
            {
                sibling = FirstCommand;
            }
            if (sibling == null)
            {
                return default(T);
            }

            // A placeholder stands for an empty scope, so the statement goes to index 0 of its
            // owner's scope.
            if (sibling is DummyCmd)
            {
                return AddCommandNode<T>(sibling.Parent, 0);
            }
            if (sibling.Statement == null || sibling.Parent == null)
            {
                // a routine or a then/else scope: into its scope
                IStatementScope scope = sibling.Scope;
                // before gives index 0, otherwise the count, the end of the scope; e.g. a routine
                // with 3 statements gets the new one at index 3. A command without scope adds
                // nothing.
                return scope == null ? default(T) : AddCommandNode<T>(sibling, before ? 0 : scope.Statements.Count);
            }

            IStatementScope parentScope = sibling.Statement.ParentScope;
            if (parentScope == null)
            {
                return default(T);
            }
            // Example: a sibling at index 2 puts the new statement at 3, or at 2 with before.
            int index = parentScope.Statements.IndexOf(sibling.Statement) + (before ? 0 : 1);
            return InsertStatement<T>(parentScope, index);
        }

        /// <summary>
        /// Adds a statement at the index of the scope of parentScope.
        /// </summary>
        public T AddCommandNode<T>(IkbJobMapCommand parentScope, int index) where T : IStatement
        {
            if (parentScope == null || parentScope.Scope == null)
            {
                return default(T);
            }
            return InsertStatement<T>(parentScope.Scope, index);
        }

        private T InsertStatement<T>(IStatementScope scope, int index) where T : IStatement
        {
            int count = scope.Statements.Count;
            // Index clamped to 0..count: with 4 statements, 7 becomes 4 and -1 becomes 0.
            index = Math.Max(0, Math.Min(index, count));

            // AddStatement appends; the statement is moved only when the target index lies before
            // the old end.
            T statement = scope.AddStatement<T>();
            if (statement == null)
            {
                return default(T);
            }
            if (index < count)
            {
                scope.MoveStatement(statement, index);
            }

            // The command is looked up in the registry, so it becomes current only if the owner's
            // scope handler has already wrapped and registered the new statement; otherwise null
            // becomes current.
            CurrentCommand = GetJobmapCommand(statement);
            return statement;
        }

        /// <summary>
        /// Adds a routine with a unique name made from the given one; it becomes the current command.
        /// </summary>
        public IRoutine AddRoutineNode(string name)
        {
            if (m_Program == null)
            {
                return null;
            }
            // The name is made unique against the routines of the program before the routine is
            // added.
            IRoutine routine = m_Program.AddRoutine(RoutineWrapperCmd.UniqueRoutineName(name, m_Program));
            // Does nothing if the RoutineAdded handler has already built the command; either way
            // the lookup below finds it.
            AddRoutineCommand(routine);
            CurrentCommand = GetJobmapCommand(routine);
            return routine;
        }

        /// <summary>
        /// Deletes the statement of the command; the program's event takes the command out of the tree.
        /// With updateCurrent the neighbour becomes the current (selected) command.
        /// </summary>
        public void DeleteCommand(IkbJobMapCommand cmd, bool updateCurrent = true)
        {
            // Only commands whose statement sits in a scope can be deleted; others are ignored.
            if (cmd == null || cmd.Statement == null || cmd.Statement.ParentScope == null)
            {
                return;
            }

            IkbJobMapCommand parent = cmd.Parent;
            // Chosen before the delete: previous sibling, else next sibling, else parent.
            IkbJobMapCommand neighbour = GetPreviousSibling(cmd) ?? GetNextSibling(cmd) ?? parent;
            // The subtree is captured while its children are still attached, for the registry
            // clean-up and the current-command check.
            List<IkbJobMapCommand> removed = Flatten(new[] { cmd }).ToList();
            bool wasCurrent = removed.Contains(m_CurrentCommand);

            cmd.Statement.ParentScope.DeleteStatement(cmd.Statement);

            // If the scope's StatementRemoving handler has not already taken cmd out of the
            // parent, it is removed and disposed here and the parent gets a placeholder if it is
            // now empty.
            if (parent != null && parent.Children.Contains(cmd))
            {
                parent.Children.Remove(cmd);
                cmd.Dispose();
                AddDummyNode(parent);
            }
            // UnregisterCommand walks again from each removed command; removing entries that are
            // already gone changes nothing.
            foreach (IkbJobMapCommand c in removed)
            {
                UnregisterCommand(c);
            }

            if (wasCurrent)
            {
                // If the neighbour was also taken out of its parent, the parent becomes current
                // instead.
                if (neighbour != null && neighbour.Parent != null && !neighbour.Parent.Children.Contains(neighbour))
                {
                    neighbour = parent;
                }
                // With updateCurrent the setter also selects the neighbour; otherwise only the
                // field changes, as used by bulk deletes that select once at the end.
                if (updateCurrent)
                {
                    CurrentCommand = neighbour;
                }
                else
                {
                    m_CurrentCommand = neighbour;
                }
            }
        }

        #endregion

        #region selection

        public void SetSelectedJobMapCommands(IkbJobMapCommand cmd)
        {
            SetSelectedJobMapCommands(new[] { cmd });
        }

        public void SetSelectedJobMapCommands(IEnumerable<IkbJobMapCommand> cmds)
        {
            // Nulls and duplicates are dropped; an empty input clears the selection and leaves the
            // current command unchanged.
            List<IkbJobMapCommand> selected = cmds.Where(c => c != null).Distinct().ToList();
            // Commands leaving the selection are deselected first; those staying keep IsSelected
            // true, so their setter does nothing when set again below.
            foreach (IkbJobMapCommand cmd in m_SelectedJobMapCommands.ToList())
            {
                if (!selected.Contains(cmd))
                {
                    cmd.IsSelected = false;
                }
            }
            m_SelectedJobMapCommands.Clear();
            foreach (IkbJobMapCommand cmd in selected)
            {
                m_SelectedJobMapCommands.Add(cmd);
                cmd.IsSelected = true;
            }

            // a command that becomes selected shows itself in the application (when UpdateSelection)
            if (selected.Count > 0)
            {
                // The last command becomes current; the field is written directly so the
                // CurrentCommand setter does not call back into this method.
                m_CurrentCommand = selected[selected.Count - 1];
                NotifyOfPropertyChange("CurrentCommand");
            }
        }

        public void SetMainToCurrentCommandWithoutUpdatingSelection()
        {
            // The main routine command becomes current without changing the selection.
            m_CurrentCommand = FirstCommand;
            NotifyOfPropertyChange("CurrentCommand");
        }

        #endregion

        #region simulation

        /// <summary>
        /// Moves the robot to where it is when goal starts.
        /// </summary>
        public void RunFromStartToGoal(IkbJobMapCommand goal)
        {
            IMotionTarget target = null;
            try
            {
                // The target created by the overload is owned here: the robot is drawn at it, and
                // it is disposed in finally even when the run throws.
                RunFromStartToGoal(goal, null, ref target);
                m_Robot.UpdateRobotPositionOnScreenRender(target);
            }
            finally
            {
                if (target != null)
                {
                    target.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs the commands from start (from the start of goal's routine when null; start itself only
        /// with includeStart) up to goal, called routines included, into target (created when null).
        /// A routine's start lies before its first command: from there nothing runs to the routine itself.
        /// </summary>
        public void RunFromStartToGoal(IkbJobMapCommand goal, IkbJobMapCommand start, ref IMotionTarget target, bool includeStart = false)
        {
            // A target is created before the checks, so the caller always gets one back to use and
            // dispose.
            if (target == null)
            {
                target = m_Robot.Controller.CreateTarget();
            }
            // Nothing runs when goal is null, or when there is no start and goal is a routine
            // command, since a routine starts before its first command.
            if (goal == null || (start == null && goal.Parent == null))
            {
                return;
            }

            // Without start the run begins at goal's routine command, which is not processed
            // itself because RunUntil starts with the next command.
            IkbJobMapCommand from = start;
            if (from == null)
            {
                from = goal;
                while (from.Parent != null)
                {
                    from = from.Parent;
                }
            }
            else if (includeStart)
            {
                // With includeStart, start itself is processed before the walk; otherwise RunUntil
                // begins after it.
                ProcessCommand(from, ref target);
            }
            RunUntil(from, goal, ref target, 0);
        }

        /// <summary>
        /// Runs one command to its end into target.
        /// </summary>
        public void RunToEnd(IkbJobMapCommand from, IMotionTarget target)
        {
            if (from != null && target != null)
            {
                ProcessCommand(from, ref target);
            }
        }

        /// <summary>
        /// The time the motions of the main routine (with the routines it calls) take, in seconds.
        /// </summary>
        public double CalculateCycleTime()
        {
            // Only the main routine is timed; other routines count only through the calls reached
            // from it.
            IkbJobMapCommand main = FirstCommand;
            if (main == null)
            {
                return 0.0;
            }

            double cycleTime = 0.0;
            // One target carries the position from motion to motion and is disposed at the end,
            // also on an exception.
            IMotionTarget target = m_Robot.Controller.CreateTarget();
            try
            {
                AddCycleTime(main, ref target, ref cycleTime, 0);
            }
            finally
            {
                target.Dispose();
            }
            return cycleTime;
        }

        private void AddCycleTime(IkbJobMapCommand routineCmd, ref IMotionTarget target, ref double cycleTime, int depth)
        {
            // info is passed by ref to FindNextCommand and kept through the walk, which visits the
            // routine's commands in depth-first order.
            eSimulationInfo info = eSimulationInfo.eSIMINFO_NOWAIT;
            IkbJobMapCommand cmd = routineCmd;
            while (FindNextCommand(cmd, out cmd, ref info))
            {
                // The returned length is added as time and interpolated; commands that return 0
                // add nothing but are still ended.
                double time = cmd.StartInterpolation(target);
                if (time > 0)
                {
                    cmd.Interpolate(time, ref target);
                    cycleTime += time;
                }
                cmd.EndInterpolation();

                // After the call's own motion, the called routine is timed from its start with the
                // same target, so the position carries on.
                CallRoutineWrapperCmd call = cmd as CallRoutineWrapperCmd;
                if (call != null && call.RoutineCmd != null && depth < C_MAX_CALL_DEPTH)
                {
                    AddCycleTime(call.RoutineCmd, ref target, ref cycleTime, depth + 1);
                }
            }
        }

        private bool RunUntil(IkbJobMapCommand from, IkbJobMapCommand goal, ref IMotionTarget target, int depth)
        {
            eSimulationInfo info = eSimulationInfo.eSIMINFO_NOWAIT;
            IkbJobMapCommand cmd = from;
            while (FindNextCommand(cmd, out cmd, ref info))
            {
                // goal is not processed: the run stops right before it, leaving target where goal
                // starts.
                if (ReferenceEquals(cmd, goal))
                {
                    return true;
                }
                ProcessCommand(cmd, ref target);

                CallRoutineWrapperCmd call = cmd as CallRoutineWrapperCmd;
                // A call is processed, then entered; if goal lies in the called routine the run
                // ends there, otherwise it continues after the call.
                if (call != null && call.RoutineCmd != null && depth < C_MAX_CALL_DEPTH && RunUntil(call.RoutineCmd, goal, ref target, depth + 1))
                {
                    return true;
                }
            }
            return false;
        }

        private static void ProcessCommand(IkbJobMapCommand cmd, ref IMotionTarget target)
        {
            string message;
            eSimulationState state = eSimulationState.eSIMSTATE_START;
            eSimulationInfo info = eSimulationInfo.eSIMINFO_NOWAIT;
            // The command is stepped with ProcessSimulationNode until it reports eSIMSTATE_END or
            // C_MAX_SIM_STEPS calls are made.
            int steps = 0;

            // Reset before and after, so per-run state such as the points already reported does
            // not carry into or out of this dry run.
            cmd.ResetSimulationNode();
            do
            {
                cmd.ProcessSimulationNode(out message, ref target, ref state, ref info);
            }
            while (state != eSimulationState.eSIMSTATE_END && ++steps < C_MAX_SIM_STEPS);
            cmd.ResetSimulationNode();
        }

        #endregion

        #region validation

        /// <summary>
        /// True when the job can be generated; otherwise the errors the commands report are printed.
        /// </summary>
        public bool ValidateJobMap()
        {
            // Without a program or routine command one error naming the robot is printed.
            if (m_Program == null || FirstCommand == null)
            {
                m_JobMaps.Msg.PrintErrMsg("ERR_NO_RSLPROGRAM_FOUND", Name);
                return false;
            }

            bool valid = true;
            // Every command's Error is read in tree order and each one that is not empty is
            // printed, so all errors are reported, not only the first.
            foreach (IkbJobMapCommand cmd in Commands)
            {
                string error = cmd.Error;
                if (!string.IsNullOrEmpty(error))
                {
                    m_JobMaps.Msg.PrintErrMsg(error, cmd.NodTxt);
                    valid = false;
                }
            }
            return valid;
        }

        #endregion

        #region xml

        /// <summary>
        /// Replaces the job map by the one in a job map XML file (asks for the file when fileName is empty):
        /// job info, robot data, program variables and commands.
        /// </summary>
        public void XmlLoadJobMap(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                // With no file name the user picks one, starting in the job's output directory
                // when it exists.
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = "XML Files|*.xml|All files |*.*";
                dlg.Title = m_JobMaps.LanguageDatabase.GetStr("CAP_LOAD_JOBMAP");
                if (Directory.Exists(JobInfo.OutputDir))
                {
                    dlg.InitialDirectory = JobInfo.OutputDir;
                }
                // ShowDialog returns a nullable bool, so both cancel and null end the load.
                if (dlg.ShowDialog() != true)
                {
                    return;
                }
                fileName = dlg.FileName;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                // A null XmlResolver keeps Load from fetching external entities or DTDs.
                doc.XmlResolver = null;
                doc.Load(fileName);
                XmlElement root = doc.DocumentElement;

                // The existing statements are deleted before anything is read; an exception after
                // this point leaves the job map cleared and only prints the error.
                ClearJobMap();
                m_Robot.xmlGet(root[C_XML_CONTROLLERMAP], new rLoadJobSettings(true));
                if (root[C_XML_VARIABLES] != null)
                {
                    ProgramVariables.xmlGet(root[C_XML_VARIABLES]);
                }

                // Selection is switched off while the commands load and restored in finally, even
                // when loading throws.
                bool updateSelection = m_UpdateSelection;
                m_UpdateSelection = false;
                try
                {
                    if (root[C_XML_JOB] != null)
                    {
                        XmlLoadCommands(root[C_XML_JOB]);
                    }
                }
                finally
                {
                    m_UpdateSelection = updateSelection;
                }
                // the job info of the file goes into the main routine, which the commands have (re)loaded
                if (JobInfo.XmlReadJobInfo(doc))
                {
                    // Assigning the property to itself runs its setter with the values just read.
                    JobInfo.JobInfoStruct = JobInfo.JobInfoStruct;
                }
                // The setter selects the main routine command, now that UpdateSelection is
                // restored.
                CurrentCommand = FirstCommand;
            }
            catch (Exception ex)
            {
                m_JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", fileName + " : " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the command elements one after the other at the current command, each followed by its children.
        /// </summary>
        private List<IkbJobMapCommand> XmlLoadCommands(XmlElement container)
        {
            List<IkbJobMapCommand> loaded = new List<IkbJobMapCommand>();
            // Element children are taken in file order; the first factory that loads an element
            // wins, and an element no factory loads is skipped together with its Commands
            // children.
            foreach (XmlElement element in container.ChildNodes.OfType<XmlElement>().ToList())
            {
                IkbJobMapCommand cmd = null;
                foreach (IkbCommandFactory factory in m_JobMaps.JobMapCommandFactories)
                {
                    if (factory.LoadCommand(this, element, out cmd) && cmd != null)
                    {
                        break;
                    }
                    cmd = null;
                }
                if (cmd == null)
                {
                    continue;
                }
                loaded.Add(cmd);
                (cmd as JobMapCommandBase)?.UpdateNodTxt();

                // Before the children are loaded, current moves inside cmd: onto its placeholder
                // if it has one, else onto its last child when it has a scope and children, else
                // cmd itself.
                XmlElement children = element[C_XML_COMMANDS];
                if (children != null)
                {
                    m_CurrentCommand = cmd.Children.OfType<DummyCmd>().FirstOrDefault()
                        ?? ((cmd.Scope != null && cmd.Children.Count > 0) ? cmd.Children[cmd.Children.Count - 1] : cmd);
                    XmlLoadCommands(children);
                }
                // After its children, cmd becomes current so the next element is loaded after it;
                // these are field writes, so nothing is selected.
                m_CurrentCommand = cmd;
            }
            // Only the commands of this level are returned; those loaded from nested Commands
            // elements are not added.
            return loaded;
        }

        private void XmlSaveJobMap(string fileName)
        {
            // The document holds General (job info and history), ControllerMap, the program
            // variables and Job with the routine commands, in that order.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(C_XML_ROOT);
            doc.AppendChild(root);

            XmlElement general = doc.CreateElement(C_XML_GENERAL);
            root.AppendChild(general);
            JobInfo.XmlAddJobInfo(general, doc);
            JobInfo.XmlAddJobHistory(general, doc);

            XmlElement controllerMap = doc.CreateElement(C_XML_CONTROLLERMAP);
            root.AppendChild(controllerMap);
            m_Robot.xmlAdd(controllerMap, doc);

            ProgramVariables.xmlAdd(root, doc);

            XmlElement job = doc.CreateElement(C_XML_JOB);
            root.AppendChild(job);
            // Routine commands are written in list order, the main routine first, each with its
            // subtree.
            foreach (IkbJobMapCommand cmd in m_RootCommands)
            {
                XmlAddCommand(cmd, job, doc);
            }

            // A save error is printed, not thrown, so GenerateJob goes on to the job file.
            try
            {
                doc.Save(fileName);
                m_JobMaps.Msg.PrintMsg("MSG_FILE_CREATED", fileName);
            }
            catch (Exception ex)
            {
                m_JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_FILE", fileName + " : " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a command and, in its Commands element, its children.
        /// </summary>
        private static void XmlAddCommand(IkbJobMapCommand cmd, XmlElement father, XmlDocument doc)
        {
            XmlElement element = cmd.xmlAdd(father, doc);
            // Nothing more when no element came back, the command has no children, or its xmlAdd
            // already wrote a Commands element.
            if (element == null || cmd.Children.Count == 0 || element[C_XML_COMMANDS] != null)
            {
                return;
            }

            XmlElement children = doc.CreateElement(C_XML_COMMANDS);
            foreach (IkbJobMapCommand child in cmd.Children)
            {
                XmlAddCommand(child, children, doc);
            }
            // A Commands element that got no children is not attached.
            if (children.HasChildNodes)
            {
                element.AppendChild(children);
            }
        }

        #endregion

        #region view commands

        public ICommand getCollapseAllCommand()
        {
            // Each call returns a new RelayCommand that sets IsExpanded on every command of the
            // tree.
            return new RelayCommand(param => SetExpanded(false));
        }

        public ICommand getExpandAllCommand()
        {
            return new RelayCommand(param => SetExpanded(true));
        }

        public ICommand getDeleteSelectedCommand()
        {
            return new RelayCommand(param =>
            {
                // Commands are deleted in tree order with updateCurrent false, so only the
                // current-command field moves until the end.
                foreach (IkbJobMapCommand cmd in OrderedSelection())
                {
                    DeleteCommand(cmd, false);
                }
                // Assigning the field back through the setter selects whatever command the deletes
                // left current.
                CurrentCommand = m_CurrentCommand;
            });
        }

        public ICommand getCopySelectedCommand()
        {
            return new RelayCommand(param => CopySelection());
        }

        public ICommand getPasteSelectedCommand()
        {
            // Can run only once something has been copied into the shared buffer.
            return new RelayCommand(param => Paste(), param => m_CopyBuffer != null);
        }

        public ICommand getDuplicateSelectedCommand()
        {
            return new RelayCommand(param =>
            {
                List<IkbJobMapCommand> selection = OrderedSelection();
                if (selection.Count == 0)
                {
                    return;
                }
                // The shared buffer is saved and put back, so duplicating leaves the copied
                // commands as they were.
                XmlDocument buffer = m_CopyBuffer;
                CopySelection();
                // The copy is pasted after the last selected command in tree order.
                m_CurrentCommand = selection[selection.Count - 1];
                Paste();
                m_CopyBuffer = buffer;
            });
        }

        public ICommand getRunToStartCommand(IkbJobMapCommand cmd)
        {
            return new RelayCommand(param => RunFromStartToGoal(cmd));
        }

        public ICommand getRunToEndCommand(IkbJobMapCommand cmd)
        {
            return new RelayCommand(param =>
            {
                // Runs up to the start of cmd, then cmd itself to its end, and shows the robot
                // there; the target is disposed in finally.
                IMotionTarget target = null;
                try
                {
                    RunFromStartToGoal(cmd, null, ref target);
                    RunToEnd(cmd, target);
                    m_Robot.UpdateRobotPositionOnScreenRender(target);
                }
                finally
                {
                    if (target != null)
                    {
                        target.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// With a command: puts the start marker on it, or the end marker when the start is set (again:
        /// removes it). With null: the markers change between the start/end of their commands.
        /// </summary>
        public ICommand SetRangeMarkerCommand
        {
            get
            {
                if (m_SetRangeMarkerCommand == null)
                {
                    m_SetRangeMarkerCommand = new RelayCommand(param => SetRangeMarker(param as IkbJobMapCommand));
                }
                return m_SetRangeMarkerCommand;
            }
        }

        private void SetRangeMarker(IkbJobMapCommand cmd)
        {
            // Snapshot of the whole tree, routine commands included.
            List<IkbJobMapCommand> all = Flatten(m_RootCommands).ToList();
            if (cmd == null)
            {
                // Null toggles the Inside flag of each marker; a marker that is not set forces its
                // Inside flag false. Example: start marker with Inside false becomes true, and the
                // next call makes it false again.
                foreach (IkbJobMapCommand c in all.Where(c => c.HasStartRangeMarker || c.HasEndRangeMarker))
                {
                    c.HasStartRangeMarkerInside = c.HasStartRangeMarker && !c.HasStartRangeMarkerInside;
                    c.HasEndRangeMarkerInside = c.HasEndRangeMarker && !c.HasEndRangeMarkerInside;
                }
                return;
            }

            // A command that has either marker loses all four flags.
            if (cmd.HasStartRangeMarker || cmd.HasEndRangeMarker)
            {
                cmd.HasStartRangeMarker = cmd.HasEndRangeMarker = false;
                cmd.HasStartRangeMarkerInside = cmd.HasEndRangeMarkerInside = false;
            }
            else if (!all.Any(c => c.HasStartRangeMarker))
            {
                // With no start marker anywhere, this command gets it.
                cmd.HasStartRangeMarker = true;
            }
            else
            {
                // Otherwise the end marker moves here: every existing end marker and its Inside
                // flag are cleared first.
                foreach (IkbJobMapCommand c in all.Where(c => c.HasEndRangeMarker))
                {
                    c.HasEndRangeMarker = c.HasEndRangeMarkerInside = false;
                }
                cmd.HasEndRangeMarker = true;
            }
        }

        private void SetExpanded(bool expanded)
        {
            // Covers every command of the tree, placeholders included.
            foreach (IkbJobMapCommand cmd in Flatten(m_RootCommands))
            {
                cmd.IsExpanded = expanded;
            }
        }

        /// <summary>
        /// The selected commands that have a statement, in the order of the tree.
        /// </summary>
        private List<IkbJobMapCommand> OrderedSelection()
        {
            // Commands without a statement are left out, so routine commands and placeholders are
            // never copied or deleted through the selection.
            return Flatten(m_RootCommands).Where(c => c.Statement != null && m_SelectedJobMapCommands.Contains(c)).ToList();
        }

        private void CopySelection()
        {
            List<IkbJobMapCommand> selection = OrderedSelection();
            if (selection.Count == 0)
            {
                return;
            }
            // The buffer is its own document whose root is a Commands element, the same shape as a
            // command's children, so Paste can load it with XmlLoadCommands.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(C_XML_COMMANDS);
            doc.AppendChild(root);
            // a selected child is copied with its parent
            foreach (IkbJobMapCommand cmd in selection.Where(c => !selection.Contains(c.Parent)))
            {
                XmlAddCommand(cmd, root, doc);
            }
            m_CopyBuffer = doc;
        }

        private void Paste()
        {
            if (m_CopyBuffer == null)
            {
                return;
            }
            // Loaded at the current command like a job map file; the return value holds only the
            // top-level pasted commands.
            List<IkbJobMapCommand> pasted = XmlLoadCommands(m_CopyBuffer.DocumentElement);
            if (pasted.Count > 0)
            {
                // The pasted commands become the selection and the last one becomes current.
                SetSelectedJobMapCommands(pasted);
            }
        }

        #endregion
    }
}
