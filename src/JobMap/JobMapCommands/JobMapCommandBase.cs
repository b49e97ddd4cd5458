using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.Services;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// Base of every job map command: the node of the job map tree that wraps one statement of the robot program
    /// (or a routine, a scope or a placeholder).
    /// It holds the place of the command in the tree (Parent, Children), the statement it belongs to,
    /// the job map it belongs to, the keys and texts of the node, and the default behaviour of the
    /// xml, code generation and simulation hooks that the commands override.
    /// </summary>
    /// <remarks>
    /// Life cycle: the command is created with its statement (or with the job map for placeholders),
    /// the job map calls Initialize(jobmap) when it registers the command and OnAddInitialize() when the command
    /// joins the tree (new or loaded). Commands of scope statements follow their scope from there on.
    /// </remarks>
    public abstract class JobMapCommandBase : Caliburn.Micro.PropertyChangedBase, IkbJobMapCommand
    {
        #region Members

        private const double C_SINGULARITY_TOLERANCE = 0.5;   // degrees of A5 next to 0 (wrist singularity)
        private static int m_KeyCounter;

        protected JobMapViewModel m_Jobmap;
        protected bool m_initialized;
        protected string m_nodText = string.Empty;
        protected string m_FullButtonFileName = string.Empty;
        protected string m_KeyWordJM = string.Empty;
        protected string m_ImageSvg = string.Empty;
        protected string m_ToolTip = string.Empty;
        protected bool m_AutoPopup;
        protected ObservableCollection<IkbJobMapCommand> m_Children = new ObservableCollection<IkbJobMapCommand>();

        private IStatement m_Statement;
        private IkbJobMapCommand m_Parent;
        private string m_nodKey = string.Empty;
        private string m_ImgKey = string.Empty;
        private string m_xmlElementKey = string.Empty;
        private string m_key;

        private bool m_IsExpanded;
        private bool m_IsSelected;
        private bool m_HasStartRangeMarker;
        private bool m_HasEndRangeMarker;
        private bool m_HasStartRangeMarkerInside;
        private bool m_HasEndRangeMarkerInside;
        private bool m_IsExecuting;
        private double m_ExecutionStart;
        private double m_ProcessTimeSEC;
        private IExecutor m_Executor;
        private ISimulation m_Simulation;

        private IStatementScope m_RegisteredScope;
        private readonly HashSet<string> m_ReportedPoints = new HashSet<string>();
        private bool m_disposed;

        #endregion

        #region Constructors

        protected JobMapCommandBase()
        {
        }

        /// <summary>
        /// Command of a statement of the robot program
        /// </summary>
        protected JobMapCommandBase(IStatement statement)
        {
            m_Statement = statement;
            if (m_Statement != null)
            {
                m_Statement.Executing += Statement_Executing;
            }
        }

        /// <summary>
        /// Command without statement (root, placeholders), initialized at once
        /// </summary>
        protected JobMapCommandBase(JobMapViewModel jm, string xmlKey, string nodKey, string imgKey, string keyWordJM, string btnFile)
        {
            SetKeys(jm, xmlKey, nodKey, imgKey, keyWordJM, btnFile);
        }

        #endregion

        #region Initialisation

        /// <summary>
        /// Joins the command to the job map. Called by the job map when the command is registered.
        /// </summary>
        public abstract bool Initialize(JobMapViewModel jobmap);

        /// <summary>
        /// Sets the job map and the keys of the command.
        /// </summary>
        /// <param name="btnFile">button file of the command (full name for the ParCmd2Base commands)</param>
        public virtual void Initialize(JobMapViewModel jm, string xmlKey, string nodKey, string imgKey, string keyWordJM, string btnFile)
        {
            SetKeys(jm, xmlKey, nodKey, imgKey, keyWordJM, btnFile);
        }

        private void SetKeys(JobMapViewModel jm, string xmlKey, string nodKey, string imgKey, string keyWordJM, string btnFile)
        {
            m_Jobmap = jm;
            m_xmlElementKey = xmlKey ?? string.Empty;
            m_nodKey = nodKey ?? string.Empty;
            m_ImgKey = imgKey ?? string.Empty;
            m_KeyWordJM = keyWordJM ?? string.Empty;
            m_FullButtonFileName = btnFile ?? string.Empty;
            m_initialized = true;
        }

        /// <summary>
        /// Called by the job map when the command joins the tree (new or loaded).
        /// The command of a scope statement takes the statements of its scope as children.
        /// </summary>
        public virtual void OnAddInitialize()
        {
            if (CanHaveChildren && Scope != null)
            {
                RegisterStatementScope(Scope);
            }
        }

        /// <summary>
        /// Makes the commands of the statements of the scope the children of this command, and keeps
        /// the children in step with the scope (statements added, moved, removed).
        /// </summary>
        protected void RegisterStatementScope(IStatementScope scope)
        {
            if (scope == null || ReferenceEquals(scope, m_RegisteredScope))
            {
                return;
            }
            UnregisterStatementScope();

            m_RegisteredScope = scope;
            scope.StatementAdded += Scope_StatementAdded;
            scope.StatementMoved += Scope_StatementMoved;
            scope.StatementRemoving += Scope_StatementRemoving;

            if (m_Jobmap == null)
            {
                return;
            }
            foreach (IStatement statement in scope.Statements)
            {
                IkbJobMapCommand cmd = m_Jobmap.GetOrCreateWrapperCommand(statement);
                if (cmd == null || m_Children.Contains(cmd))
                {
                    continue;
                }
                cmd.Parent = this;
                m_Children.Add(cmd);
                m_Jobmap.RegisterCommand(cmd);
            }
        }

        private void UnregisterStatementScope()
        {
            if (m_RegisteredScope == null)
            {
                return;
            }
            m_RegisteredScope.StatementAdded -= Scope_StatementAdded;
            m_RegisteredScope.StatementMoved -= Scope_StatementMoved;
            m_RegisteredScope.StatementRemoving -= Scope_StatementRemoving;
            m_RegisteredScope = null;
        }

        private void Scope_StatementAdded(object sender, StatementAddedEventArgs e)
        {
            if (m_Jobmap == null || e.Statement == null)
            {
                return;
            }
            IkbJobMapCommand cmd = m_Jobmap.GetOrCreateWrapperCommand(e.Statement);
            if (cmd == null)
            {
                return;
            }

            int location = m_RegisteredScope.Statements.IndexOf(e.Statement);
            cmd.Parent = this;
            m_Children.Insert(Math.Max(0, Math.Min(location, m_Children.Count)), cmd);
            m_Jobmap.RegisterCommand(cmd);
            m_Jobmap.RemoveDummyNode(this);
        }

        private void Scope_StatementMoved(object sender, StatementMovedEventArgs e)
        {
            if (m_Jobmap == null)
            {
                return;
            }
            IkbJobMapCommand cmd = m_Jobmap.GetJobmapCommand(e.Statement);
            if (cmd == null)
            {
                return;
            }

            IkbJobMapCommand oldParent = cmd.Parent;
            if (!ReferenceEquals(oldParent, this))
            {
                // moved in from another scope
                m_Jobmap.CompoundOperation = true;
                if (oldParent != null)
                {
                    oldParent.Children.Remove(cmd);
                }
                m_Jobmap.CompoundOperation = false;
                if (oldParent != null)
                {
                    m_Jobmap.AddDummyNode(oldParent);
                }
                m_Jobmap.CompoundOperation = true;
                cmd.Parent = this;
                m_Children.Insert(Math.Max(0, Math.Min(e.NewIndex, m_Children.Count)), cmd);
                m_Jobmap.RemoveDummyNode(this);
                m_Jobmap.CompoundOperation = false;
                return;
            }

            // moved within this scope
            int oldIndex = m_Children.IndexOf(cmd);
            m_Children.Move(oldIndex, Math.Max(0, Math.Min(e.NewIndex, m_Children.Count - 1)));
        }

        private void Scope_StatementRemoving(object sender, StatementRemovingEventArgs e)
        {
            if (m_Jobmap == null)
            {
                return;
            }
            IkbJobMapCommand cmd = m_Jobmap.GetJobmapCommand(e.Statement);
            if (cmd == null || !m_Children.Contains(cmd))
            {
                return;
            }
            m_Children.Remove(cmd);
            m_Jobmap.Commands.Remove(cmd);
            cmd.Dispose();

            m_Jobmap.AddDummyNode(this);
        }

        #endregion

        #region Keys and texts

        public string nodKey
        {
            get { return m_nodKey; }
        }

        /// <summary>
        /// Key of the command in the job map: the node key and a number ("WAIT2_#12").
        /// </summary>
        public virtual string key
        {
            get
            {
                if (string.IsNullOrEmpty(m_key))
                {
                    m_key = m_nodKey + "#" + System.Threading.Interlocked.Increment(ref m_KeyCounter).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                return m_key;
            }
            set { m_key = value; }
        }

        public string ImgKey
        {
            get { return m_ImgKey; }
        }

        /// <summary>
        /// Text of the node in the job map
        /// </summary>
        public string NodTxt
        {
            get { return m_nodText; }
            set
            {
                if (string.Equals(m_nodText, value))
                {
                    return;
                }
                m_nodText = value;
                NotifyOfPropertyChange("NodTxt");
            }
        }

        public string KeyWordJM
        {
            get { return m_KeyWordJM; }
        }

        public bool AutoPopup
        {
            get { return m_AutoPopup; }
        }

        /// <summary>
        /// Name of the xml element of the command
        /// </summary>
        public string xmlElementKey
        {
            get { return m_xmlElementKey; }
            set { m_xmlElementKey = value; }
        }

        public virtual string ToolTip
        {
            get { return m_ToolTip; }
        }

        public virtual string ImageSvg
        {
            get { return m_ImageSvg; }
        }

        /// <summary>
        /// Sets NodTxt from the state of the command. By default the key word.
        /// </summary>
        public virtual void UpdateNodTxt()
        {
            NodTxt = m_KeyWordJM;
        }

        #endregion

        #region Tree

        public JobMapViewModel Jobmap
        {
            get { return m_Jobmap; }
        }

        public IStatement Statement
        {
            get { return m_Statement; }
        }

        /// <summary>
        /// The scope whose statements are the children of this command
        /// </summary>
        public virtual IStatementScope Scope
        {
            get { return m_Statement as IStatementScope; }
        }

        /// <summary>
        /// The object selected in the host when the command is selected
        /// </summary>
        public virtual object EncapsulatedObject
        {
            get { return m_Statement; }
        }

        public ObservableCollection<IkbJobMapCommand> Children
        {
            get { return m_Children; }
        }

        public IkbJobMapCommand Parent
        {
            get { return m_Parent; }
            set
            {
                if (ReferenceEquals(m_Parent, value))
                {
                    return;
                }
                m_Parent = value;
                NotifyOfPropertyChange("Parent");
                NotifyOfPropertyChange("Level");
            }
        }

        /// <summary>
        /// Depth in the tree: 0 for a command without parent
        /// </summary>
        public int Level
        {
            get { return m_Parent == null ? 0 : m_Parent.Level + 1; }
        }

        public virtual bool CanHaveChildren
        {
            get { return false; }
        }

        /// <summary>
        /// By default a command lives inside another command (a routine, a scope)
        /// </summary>
        public virtual bool CanHaveAsParent(IkbJobMapCommand newParent)
        {
            return newParent != null;
        }

        /// <summary>
        /// By default a command that can have children takes any command but itself
        /// </summary>
        public virtual bool CanHaveAsChild(IkbJobMapCommand newChild)
        {
            return CanHaveChildren && newChild != null && !ReferenceEquals(newChild, this);
        }

        public bool IsExpanded
        {
            get { return m_IsExpanded; }
            set
            {
                if (m_IsExpanded == value)
                {
                    return;
                }
                m_IsExpanded = value;
                NotifyOfPropertyChange("IsExpanded");
            }
        }

        public bool IsSelected
        {
            get { return m_IsSelected; }
            set
            {
                if (m_IsSelected == value)
                {
                    return;
                }
                m_IsSelected = value;
                NotifyOfPropertyChange("IsSelected");
                if (value)
                {
                    SetSelection();
                }
            }
        }

        /// <summary>
        /// Shows the selected command in the host: selects its encapsulated object
        /// </summary>
        protected virtual void SetSelection()
        {
            if (m_Jobmap == null || !m_Jobmap.UpdateSelection || EncapsulatedObject == null)
            {
                return;
            }
            m_Jobmap.JobMaps.LANDALIASim.SelectionManager.SetSelection(EncapsulatedObject);
        }

        /// <summary>
        /// Removes the command (and its statement) from the job map
        /// </summary>
        public virtual void Delete()
        {
            if (m_Jobmap != null)
            {
                m_Jobmap.DeleteCommand(this, false);
            }
        }

        public bool HasStartRangeMarker
        {
            get { return m_HasStartRangeMarker; }
            set { m_HasStartRangeMarker = value; NotifyOfPropertyChange("HasStartRangeMarker"); }
        }

        public bool HasEndRangeMarker
        {
            get { return m_HasEndRangeMarker; }
            set { m_HasEndRangeMarker = value; NotifyOfPropertyChange("HasEndRangeMarker"); }
        }

        public bool HasStartRangeMarkerInside
        {
            get { return m_HasStartRangeMarkerInside; }
            set { m_HasStartRangeMarkerInside = value; NotifyOfPropertyChange("HasStartRangeMarkerInside"); }
        }

        public bool HasEndRangeMarkerInside
        {
            get { return m_HasEndRangeMarkerInside; }
            set { m_HasEndRangeMarkerInside = value; NotifyOfPropertyChange("HasEndRangeMarkerInside"); }
        }

        #endregion

        #region Xml

        /// <summary>
        /// Reads the command from its xml element. The base part holds nothing to read back:
        /// the key is given by the job map.
        /// </summary>
        public virtual void xmlGet(XmlElement xmlSubElement)
        {
        }

        /// <summary>
        /// Adds the xml element of the command, with its job map key, to the father element
        /// </summary>
        /// <returns>the element of the command</returns>
        public virtual XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument document)
        {
            XmlElement xmlElement = document.CreateElement(xmlElementKey);
            xmlFatherElement.AppendChild(xmlElement);

            XmlElement xmlJobMap = document.CreateElement("JobMap");
            xmlJobMap.SetAttribute("Key", key);
            xmlElement.AppendChild(xmlJobMap);

            return xmlElement;
        }

        #endregion

        #region Code generation

        public virtual void Edit()
        {
        }

        /// <summary>
        /// Adds the entries of the command to the job file. Nothing by default.
        /// </summary>
        public virtual void GenerateJob(string jobFileName)
        {
        }

        /// <summary>
        /// Code written before the children. No code by default.
        /// </summary>
        public virtual bool GenerateCodeHeader(out string Src, out string Dat, out string templateFileName)
        {
            Src = string.Empty;
            Dat = string.Empty;
            templateFileName = string.Empty;
            return true;
        }

        /// <summary>
        /// Code written after the children. No code by default.
        /// </summary>
        public virtual bool GenerateCodeFooter(out string Src, out string Dat, out string templateFileName)
        {
            Src = string.Empty;
            Dat = string.Empty;
            templateFileName = string.Empty;
            return true;
        }

        #endregion

        #region Simulation

        /// <summary>
        /// Moves the robot to a point of the command. A command without points does not move the robot.
        /// </summary>
        public virtual void UpdateRobotPosition(int pointIndex)
        {
        }

        /// <summary>
        /// Starts the interpolation of the motion from the given target.
        /// </summary>
        /// <returns>length of the motion; 0 for a command without motion</returns>
        public virtual double StartInterpolation(IMotionTarget from)
        {
            return 0.0;
        }

        public virtual void Interpolate(double length, ref IMotionTarget target)
        {
        }

        public virtual void EndInterpolation()
        {
        }

        /// <summary>
        /// Prepares the command for a new simulation run
        /// </summary>
        public virtual void ResetSimulationNode()
        {
            m_ReportedPoints.Clear();
        }

        /// <summary>
        /// Dry run of the command: a command without motion ends at once.
        /// </summary>
        public virtual void ProcessSimulationNode(out string PrintMessage, ref IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info)
        {
            state = eSimulationState.eSIMSTATE_END;
            PrintMessage = m_nodText;
        }

        /// <summary>
        /// Runs the command in the simulation; by default the program goes on.
        /// </summary>
        public virtual void ProcessSimulationNode(IExecutor executor)
        {
            ((IStatementExecutor)executor).Continue();
        }

        /// <summary>
        /// Runs the header (footer == false) or the footer of the command in the simulation
        /// </summary>
        public virtual void ProcessSimulationNode(IExecutor executor, bool footer)
        {
            if (footer)
            {
                ((IStatementExecutor)executor).Continue();
                return;
            }
            ProcessSimulationNode(executor);
        }

        /// <summary>
        /// The statement runs in the program (not immediately): the command is executing until the executor
        /// reports the statement executed or the simulation is reset, which resets the command (OnReset).
        /// </summary>
        private void Statement_Executing(object sender, StatementExecutingEventArgs e)
        {
            if (e.IsImmediate || e.Executor == null)
            {
                return;
            }
            IsExecuting = true;
            StopFollowingExecution();
            m_Executor = e.Executor;
            m_Executor.StatementExecuted += Executor_StatementExecuted;
            m_Simulation = Simulation;
            if (m_Simulation != null)
            {
                m_Simulation.SimulationReset += Simulation_SimulationReset;
            }
        }

        private void Executor_StatementExecuted(object sender, StatementExecutedEventArgs e)
        {
            if (m_Executor == null || !ReferenceEquals(e.Statement, m_Statement))
            {
                return;
            }
            m_Executor.StatementExecuted -= Executor_StatementExecuted;
            m_Executor = null;
            IsExecuting = false;
        }

        private void Simulation_SimulationReset(object sender, EventArgs e)
        {
            StopFollowingExecution();
            OnReset();
        }

        private void StopFollowingExecution()
        {
            if (m_Executor != null)
            {
                m_Executor.StatementExecuted -= Executor_StatementExecuted;
                m_Executor = null;
            }
            if (m_Simulation != null)
            {
                m_Simulation.SimulationReset -= Simulation_SimulationReset;
                m_Simulation = null;
            }
        }

        /// <summary>
        /// The simulation is reset
        /// </summary>
        public virtual void OnReset()
        {
            IsExecuting = false;
            ResetSimulationNode();
        }

        /// <summary>
        /// True while the command runs in the simulation; the time it ran is kept in ProcessTimeSEC
        /// </summary>
        public bool IsExecuting
        {
            get { return m_IsExecuting; }
            set
            {
                if (m_IsExecuting == value)
                {
                    return;
                }
                m_IsExecuting = value;
                double now = SimulationTime;
                if (value)
                {
                    m_ExecutionStart = now;
                }
                else
                {
                    m_ProcessTimeSEC = Math.Max(0.0, now - m_ExecutionStart);
                    NotifyOfPropertyChange("ProcessTimeSEC");
                }
                NotifyOfPropertyChange("IsExecuting");
            }
        }

        /// <summary>
        /// Simulated seconds of the last run of the command
        /// </summary>
        public double ProcessTimeSEC
        {
            get { return m_ProcessTimeSEC; }
        }

        private double SimulationTime
        {
            get
            {
                ISimulation simulation = Simulation;
                return simulation == null ? 0.0 : simulation.Elapsed;
            }
        }

        private ISimulation Simulation
        {
            get
            {
                if (m_Jobmap == null || m_Jobmap.JobMaps == null || m_Jobmap.JobMaps.LANDALIASim == null)
                {
                    return null;
                }
                return m_Jobmap.JobMaps.LANDALIASim.Simulation;
            }
        }

        /// <summary>
        /// Reports once per simulation run that the named point cannot be reached
        /// </summary>
        protected void CheckReachability(IMotionTarget t, string pointName)
        {
            if (t == null || ((int)t.Status & (int)MotionStatus.Error) == 0)
            {
                return;
            }
            ReportPoint("ERR_POINT_NOT_REACHABLE", pointName, eHelpID.eIDH_ERR_POSITIONS);
        }

        /// <summary>
        /// Reports once per simulation run that the named point is in the wrist singularity (A5 next to 0)
        /// </summary>
        protected void CheckSingularity(IMotionTarget t, string pointName)
        {
            if (t == null)
            {
                return;
            }
            double[] joints = t.GetAllJointValues();
            if (joints == null || joints.Length < 5 || Math.Abs(joints[4]) >= C_SINGULARITY_TOLERANCE)
            {
                return;
            }
            ReportPoint("ERR_SINGULARITY", pointName, eHelpID.eIDH_ERR_SINGULARITY);
        }

        private void ReportPoint(string message, string pointName, eHelpID helpId)
        {
            if (!m_ReportedPoints.Add(message + "|" + pointName) || m_Jobmap == null)
            {
                return;
            }
            m_Jobmap.JobMaps.Msg.PrintErrMsg(message, pointName, helpId);
        }

        #endregion

        #region IDataErrorInfo

        public virtual string Error
        {
            get { return string.Empty; }
        }

        public virtual string this[string columnName]
        {
            get { return string.Empty; }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Raised when the command is disposed
        /// </summary>
        public event EventHandler OnDisposing;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Leaves the scope and the job map. A disposed command has no job map.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;

            if (disposing)
            {
                OnDisposing?.Invoke(this, EventArgs.Empty);
                UnregisterStatementScope();
                if (m_Statement != null)
                {
                    m_Statement.Executing -= Statement_Executing;
                }
                StopFollowingExecution();
            }
            m_Jobmap = null;
        }

        #endregion
    }
}
