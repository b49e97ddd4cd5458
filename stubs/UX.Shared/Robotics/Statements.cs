// Stand-in for the host API (VisualComponents.Create3D): robot program statements and statement scopes.
// Plain in-memory classes: a statement carries a property store, lives in a scope (a routine or the scope of a
// scope statement) and is executed by an executor (see Executor.cs). The plug-in derives its own statements from
// CustomStatementBase / CustomScopeStatementBase; AddStatement<T>() creates them by type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualComponents.Create3D
{
    public interface IStatement : IPropertyContainer
    {
        string Name { get; }
        IStatementScope ParentScope { get; }
        IRoutine Routine { get; }
        bool ControlExecutedExEvent { get; set; }
        IProperty CreateProperty(Type type, PropertyConstraintType constraint, string name);
        event EventHandler<StatementExecutingEventArgs> Executing;
        void ExecuteImmediate();
    }

    public interface IStatementScope
    {
        IList<IStatement> Statements { get; }
        T AddStatement<T>() where T : IStatement;
        void MoveStatement(IStatement statement, int index);
        void DeleteStatement(IStatement statement);
        event EventHandler<StatementAddedEventArgs> StatementAdded;
        event EventHandler<StatementMovedEventArgs> StatementMoved;
        event EventHandler<StatementRemovingEventArgs> StatementRemoving;
    }

    public interface IPositionStatement : IStatement
    {
        IList<IPositionFrame> Positions { get; }
        IRobotFrame Tool { get; }
        IRobotFrame Base { get; }
        bool IsValid { get; }
        void AddPositionFromProgram(IPositionFrame position);
        void DeletePosition(IPositionFrame position);
    }

    public interface IJointMotionStatement : IPositionStatement { void ReadIn(); }
    public interface ILinearMotionStatement : IPositionStatement { void ReadIn(); }
    public interface IPrintStatement : IStatement { string Message { get; } }
    public interface ICallStatement : IStatement { IRoutine CallRoutine { get; set; } }
    public interface IDelayStatement : IStatement { }
    public interface IHaltStatement : IStatement { }
    public interface ISetDigitalOutputStatement : IStatement { }
    public interface IWaitDigitalInputStatement : IStatement { }
    public interface ISetPropertyStatement : IStatement { }

    public interface IIfStatement : IStatement
    {
        IStatementScope ThenScope { get; }
        IStatementScope ElseScope { get; }
    }

    public interface IWhileStatement : IStatement, IStatementScope { }

    public interface ISetBaseStatement : IStatement
    {
        RobotFrameIpoMode InterpolationMode { get; set; }
        Matrix Position { get; }
        ISimNode Node { get; }
    }

    public interface ISetToolStatement : IStatement
    {
        RobotFrameIpoMode InterpolationMode { get; set; }
        Matrix Position { get; }
        ISimNode Node { get; }
    }

    public interface ITimerStatement : IStatement
    {
        TimerStatementMode Mode { get; }
        int TimerNumber { get; }
        (double, double) LatestResult { get; }
        event EventHandler<TimerResultUpdatedEventArgs> ResultUpdated;
    }

    public interface IUnknownStatement : IStatement
    {
        string Data { get; set; }
        string TypeString { get; set; }
    }

    /// <summary>
    /// The statements of one scope, with the add/move/delete operations shared by routines and scope statements.
    /// The owner raises the events.
    /// </summary>
    internal class StatementList
    {
        private readonly IStatementScope m_Owner;
        private readonly Action<StatementAddedEventArgs> m_Added;
        private readonly Action<StatementMovedEventArgs> m_Moved;
        private readonly Action<StatementRemovingEventArgs> m_Removing;

        public StatementList(IStatementScope owner, Action<StatementAddedEventArgs> added,
            Action<StatementMovedEventArgs> moved, Action<StatementRemovingEventArgs> removing)
        {
            m_Owner = owner; m_Added = added; m_Moved = moved; m_Removing = removing;
        }

        public List<IStatement> Items { get; } = new List<IStatement>();

        /// <summary>Built-in statement classes, for AddStatement of a statement interface.</summary>
        private static readonly Type[] s_BuiltIn =
        {
            typeof(JointMotionStatement), typeof(LinearMotionStatement), typeof(PrintStatement), typeof(CallStatement),
            typeof(DelayStatement), typeof(HaltStatement), typeof(SetDigitalOutputStatement), typeof(WaitDigitalInputStatement),
            typeof(SetPropertyStatement), typeof(IfStatement), typeof(WhileStatement), typeof(SetBaseStatement),
            typeof(SetToolStatement), typeof(TimerStatement), typeof(UnknownStatement)
        };

        public T Add<T>() where T : IStatement
        {
            Type type = typeof(T);
            if (type.IsInterface || type.IsAbstract)
            {
                type = s_BuiltIn.FirstOrDefault(t => typeof(T).IsAssignableFrom(t));
                if (type == null)
                {
                    throw new NotSupportedException("No statement class implements " + typeof(T).FullName);
                }
            }
            var statement = (T)Activator.CreateInstance(type);
            Insert(statement, Items.Count);
            return statement;
        }

        public void Insert(IStatement statement, int index)
        {
            var sb = (StatementBase)statement;
            sb.ParentScope = m_Owner;
            if (string.IsNullOrEmpty(sb.Name))
            {
                sb.Name = UniqueName(sb.DefaultName);
            }
            Items.Insert(Math.Max(0, Math.Min(index, Items.Count)), statement);
            m_Added(new StatementAddedEventArgs(statement));
        }

        private string UniqueName(string baseName)
        {
            int n = 1;
            while (Items.Any(s => s.Name == baseName + n))
            {
                n++;
            }
            return baseName + n;
        }

        public void Move(IStatement statement, int index)
        {
            var sb = (StatementBase)statement;
            IStatementScope oldScope = sb.ParentScope;
            int oldIndex = oldScope == null ? -1 : oldScope.Statements.IndexOf(statement);
            if (oldScope == m_Owner)
            {
                Items.RemoveAt(oldIndex);
            }
            else if (oldScope != null)
            {
                (oldScope as IStatementListOwner)?.List.Items.Remove(statement);
            }
            index = Math.Max(0, Math.Min(index, Items.Count));
            Items.Insert(index, statement);
            sb.ParentScope = m_Owner;
            m_Moved(new StatementMovedEventArgs(statement, oldScope, oldIndex, index));
        }

        public void Delete(IStatement statement)
        {
            if (!Items.Contains(statement))
            {
                return;
            }
            m_Removing(new StatementRemovingEventArgs(statement));
            Items.Remove(statement);
            ((StatementBase)statement).ParentScope = null;
        }
    }

    internal interface IStatementListOwner
    {
        StatementList List { get; }
    }

    /// <summary>A plain scope: the then/else scope of an if statement.</summary>
    public class StatementScope : IStatementScope, IStatementListOwner
    {
        private readonly StatementList m_List;

        public StatementScope(IStatement owner)
        {
            Owner = owner;
            m_List = new StatementList(this, e => StatementAdded?.Invoke(this, e),
                e => StatementMoved?.Invoke(this, e), e => StatementRemoving?.Invoke(this, e));
        }

        /// <summary>The statement the scope belongs to.</summary>
        public IStatement Owner { get; }
        StatementList IStatementListOwner.List => m_List;
        public IList<IStatement> Statements => m_List.Items;
        public T AddStatement<T>() where T : IStatement => m_List.Add<T>();
        public void MoveStatement(IStatement statement, int index) => m_List.Move(statement, index);
        public void DeleteStatement(IStatement statement) => m_List.Delete(statement);
        public event EventHandler<StatementAddedEventArgs> StatementAdded;
        public event EventHandler<StatementMovedEventArgs> StatementMoved;
        public event EventHandler<StatementRemovingEventArgs> StatementRemoving;
    }

    /// <summary>
    /// Common part of every statement: a property store holding at least "Name", the parent scope, and execution.
    /// As the host's statements, it is an IWrapper whose Pointer is the statement itself.
    /// </summary>
    public abstract class StatementBase : PropertyContainer, IStatement, INamed, IWrapper
    {
        private readonly IProperty m_Name;

        protected StatementBase()
        {
            m_Name = CreateProperty(typeof(string), PropertyConstraintType.None, "Name");
        }

        public string Name
        {
            get { return m_Name.Value as string; }
            set { m_Name.Value = value; }
        }

        /// <summary>Name given to a statement added without one (a number is appended).</summary>
        internal virtual string DefaultName => GetType().Name.Replace("Statement", "");

        public IStatementScope ParentScope { get; internal set; }

        public object Pointer => this;

        public IRoutine Routine
        {
            get
            {
                IStatementScope scope = ParentScope;
                while (scope != null)
                {
                    if (scope is IRoutine routine)
                    {
                        return routine;
                    }
                    if (scope is StatementScope ss)
                    {
                        scope = ss.Owner?.ParentScope;
                    }
                    else if (scope is IStatement st)
                    {
                        scope = st.ParentScope;
                    }
                    else
                    {
                        return null;
                    }
                }
                return null;
            }
        }

        /// <summary>When true the statement itself reports its completion (IExecutor.NotifyStatementExecutedEx).</summary>
        public bool ControlExecutedExEvent { get; set; }

        public event EventHandler<StatementExecutingEventArgs> Executing;

        /// <summary>Called by the executor: raises Executing, then runs the statement.</summary>
        internal void Run(IExecutor executor, bool immediate)
        {
            Executing?.Invoke(this, new StatementExecutingEventArgs(executor, immediate));
            Execute(executor);
        }

        /// <summary>
        /// Runs the statement. It must call executor.Continue() when it is done (at once or later, e.g. from a
        /// simulation update). The executor is null for an immediate execution outside a program run.
        /// </summary>
        public virtual void Execute(IExecutor executor)
        {
            executor?.Continue();
        }

        public void ExecuteImmediate()
        {
            Run(Routine?.Program?.Executor, true);
        }

        /// <summary>Controller of the robot that runs this statement's program (null when there is none).</summary>
        protected IRobotController RobotController => (Routine?.Program?.Executor as IRobotExecutor)?.Controller as IRobotController;

        public override string ToString() => GetType().Name;
    }

    /// <summary>Base of statements defined by a plug-in (created by type through AddStatement&lt;T&gt;()).</summary>
    public abstract class CustomStatementBase : StatementBase
    {
    }

    /// <summary>Base of plug-in statements that hold statements of their own.</summary>
    public abstract class CustomScopeStatementBase : CustomStatementBase, IStatementScope, IStatementListOwner
    {
        private readonly StatementList m_List;

        protected CustomScopeStatementBase()
        {
            m_List = new StatementList(this, e => StatementAdded?.Invoke(this, e),
                e => StatementMoved?.Invoke(this, e), e => StatementRemoving?.Invoke(this, e));
        }

        StatementList IStatementListOwner.List => m_List;
        public IList<IStatement> Statements => m_List.Items;
        public T AddStatement<T>() where T : IStatement => m_List.Add<T>();
        public void MoveStatement(IStatement statement, int index) => m_List.Move(statement, index);
        public void DeleteStatement(IStatement statement) => m_List.Delete(statement);
        public event EventHandler<StatementAddedEventArgs> StatementAdded;
        public event EventHandler<StatementMovedEventArgs> StatementMoved;
        public event EventHandler<StatementRemovingEventArgs> StatementRemoving;

        /// <summary>Default: runs the statements of the scope.</summary>
        public override void Execute(IExecutor executor)
        {
            if (executor == null)
            {
                return;
            }
            executor.JumpToScope(this);
            executor.Continue();
        }
    }

    // ---- built-in statements -------------------------------------------------------------------------------------

    /// <summary>Motion statement: one position frame, reached by joint values; base and tool by name.</summary>
    public abstract class MotionStatementBase : StatementBase, IPositionStatement
    {
        private readonly List<IPositionFrame> m_Positions = new List<IPositionFrame>();
        private readonly IProperty m_Base;
        private readonly IProperty m_Tool;

        protected MotionStatementBase()
        {
            m_Base = CreateProperty(typeof(string), PropertyConstraintType.None, "Base");
            m_Tool = CreateProperty(typeof(string), PropertyConstraintType.None, "Tool");
            m_Base.Value = "";
            m_Tool.Value = "";
            m_Positions.Add(new PositionFrame(this) { Name = "Position" });
        }

        public IList<IPositionFrame> Positions => m_Positions;

        public IRobotFrame Base => FindFrame(RobotController?.Bases, m_Base.Value as string);
        public IRobotFrame Tool => FindFrame(RobotController?.Tools, m_Tool.Value as string);

        private static IRobotFrame FindFrame(IEnumerable<IRobotFrame> frames, string name)
        {
            if (frames == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            return frames.FirstOrDefault(f => f.Name == name);
        }

        public bool IsValid => ParentScope != null;

        public void AddPositionFromProgram(IPositionFrame position)
        {
            if (position is PositionFrame pf)
            {
                pf.Owner = this;
            }
            m_Positions.Add(position);
        }

        public void DeletePosition(IPositionFrame position)
        {
            m_Positions.Remove(position);
        }

        /// <summary>Stores the robot's current joint values and flange position (in the statement's base) in the first position.</summary>
        public void ReadIn()
        {
            var controller = RobotController;
            if (controller == null || m_Positions.Count == 0)
            {
                return;
            }
            using (IMotionTarget target = controller.CreateTarget())
            {
                target.BaseName = m_Base.Value as string;
                target.ToolName = m_Tool.Value as string;
                m_Positions[0].SetJoints(target.GetAllJointValues());
                m_Positions[0].TransformationInReference = target.TargetMatrix;
            }
        }

        /// <summary>Moves the robot to the first position's joint values.</summary>
        public override void Execute(IExecutor executor)
        {
            // The stub sets the joints to the first position's values at once and uses neither
            // Base nor Tool here. The host's motion statements instead move the robot over
            // simulation time along a joint or linear path.
            var controller = (executor as IRobotExecutor)?.Controller as IRobotController ?? RobotController;
            if (controller != null && m_Positions.Count > 0 && m_Positions[0].JointValues.Count > 0)
            {
                int i = 0;
                foreach (IJoint joint in controller.Joints)
                {
                    if (i >= m_Positions[0].JointValues.Count)
                    {
                        break;
                    }
                    joint.Value = m_Positions[0].JointValues[i++];
                }
            }
            executor?.Continue();
        }
    }

    public class JointMotionStatement : MotionStatementBase, IJointMotionStatement
    {
        internal override string DefaultName => "PTP";
    }

    public class LinearMotionStatement : MotionStatementBase, ILinearMotionStatement
    {
        internal override string DefaultName => "LIN";
    }

    /// <summary>
    /// Running this stub prints nothing: it inherits Execute, which only continues. The host's
    /// print statement writes Message to its output.
    /// </summary>
    public class PrintStatement : StatementBase, IPrintStatement
    {
        private readonly IProperty m_Message;
        public PrintStatement()
        {
            m_Message = CreateProperty(typeof(string), PropertyConstraintType.None, "Message");
            m_Message.Value = "";
        }
        public string Message => m_Message.Value as string;
    }

    public class CallStatement : StatementBase, ICallStatement
    {
        private readonly IProperty m_Routine;
        public CallStatement()
        {
            m_Routine = CreateProperty(typeof(string), PropertyConstraintType.None, "Routine");
            m_Routine.Value = "";
        }

        /// <summary>The called routine, found by name in the statement's program.</summary>
        public IRoutine CallRoutine
        {
            get
            {
                string name = m_Routine.Value as string;
                return Routine?.Program?.Routines.FirstOrDefault(r => r.Name == name);
            }
            set { m_Routine.Value = value?.Name ?? ""; }
        }

        public override void Execute(IExecutor executor)
        {
            var routine = CallRoutine;
            if (executor != null && routine != null)
            {
                executor.JumpToScope(routine);
            }
            executor?.Continue();
        }
    }

    /// <summary>
    /// The "Delay" property is only stored. Execute is inherited and continues at once, whereas the
    /// host's delay statement holds the program for the delay before the next statement runs.
    /// </summary>
    public class DelayStatement : StatementBase, IDelayStatement
    {
        public DelayStatement()
        {
            CreateProperty(typeof(double), PropertyConstraintType.None, "Delay").Value = 0.0;
        }
    }

    public class HaltStatement : StatementBase, IHaltStatement
    {
        /// <summary>Stops the program run.</summary>
        public override void Execute(IExecutor executor)
        {
            (executor as RobotExecutor)?.Halt();
        }
    }

    /// <summary>
    /// This stub writes no signal: the inherited Execute only continues. The host's statement sets
    /// the output port to the output value.
    /// </summary>
    public class SetDigitalOutputStatement : StatementBase, ISetDigitalOutputStatement
    {
        public SetDigitalOutputStatement()
        {
            CreateProperty(typeof(int), PropertyConstraintType.None, "OutputPort").Value = 0;
            CreateProperty(typeof(bool), PropertyConstraintType.None, "OutputValue").Value = false;
        }
    }

    /// <summary>
    /// This stub never waits: the inherited Execute continues at once. The host's statement holds
    /// the program until the input port has the input value.
    /// </summary>
    public class WaitDigitalInputStatement : StatementBase, IWaitDigitalInputStatement
    {
        public WaitDigitalInputStatement()
        {
            CreateProperty(typeof(int), PropertyConstraintType.None, "InputPort").Value = 0;
            CreateProperty(typeof(bool), PropertyConstraintType.None, "InputValue").Value = false;
        }
    }

    /// <summary>
    /// This stub has no properties of its own and changes nothing when run. The host's set-property
    /// statement assigns a value to a property.
    /// </summary>
    public class SetPropertyStatement : StatementBase, ISetPropertyStatement
    {
    }

    public class IfStatement : StatementBase, IIfStatement
    {
        private readonly IProperty m_Condition;

        public IfStatement()
        {
            m_Condition = CreateProperty(typeof(bool), PropertyConstraintType.None, "Condition");
            m_Condition.Value = true;
            ThenScope = new StatementScope(this);
            ElseScope = new StatementScope(this);
        }

        public IStatementScope ThenScope { get; }
        public IStatementScope ElseScope { get; }

        public override void Execute(IExecutor executor)
        {
            if (executor == null)
            {
                return;
            }
            executor.JumpToScope(Convert.ToBoolean(m_Condition.Value) ? ThenScope : ElseScope);
            executor.Continue();
        }
    }

    public class WhileStatement : StatementBase, IWhileStatement, IStatementListOwner
    {
        private readonly StatementList m_List;
        private readonly IProperty m_Condition;

        public WhileStatement()
        {
            m_Condition = CreateProperty(typeof(bool), PropertyConstraintType.None, "Condition");
            m_Condition.Value = false;
            m_List = new StatementList(this, e => StatementAdded?.Invoke(this, e),
                e => StatementMoved?.Invoke(this, e), e => StatementRemoving?.Invoke(this, e));
        }

        StatementList IStatementListOwner.List => m_List;
        public IList<IStatement> Statements => m_List.Items;
        public T AddStatement<T>() where T : IStatement => m_List.Add<T>();
        public void MoveStatement(IStatement statement, int index) => m_List.Move(statement, index);
        public void DeleteStatement(IStatement statement) => m_List.Delete(statement);
        public event EventHandler<StatementAddedEventArgs> StatementAdded;
        public event EventHandler<StatementMovedEventArgs> StatementMoved;
        public event EventHandler<StatementRemovingEventArgs> StatementRemoving;

        /// <summary>While the condition holds, runs the body and then this statement again.</summary>
        public override void Execute(IExecutor executor)
        {
            if (executor == null)
            {
                return;
            }
            if (Convert.ToBoolean(m_Condition.Value))
            {
                (executor as RobotExecutor)?.Repeat();
                executor.JumpToScope(this);
            }
            executor.Continue();
        }
    }

    /// <summary>
    /// Common part of the set-base and set-tool statements: the robot frame set ("Base" / "Tool", an IRobotFrame),
    /// the "IsRelative" flag (a bool), and the frame's position ("Position", relative to the node) and node.
    /// </summary>
    public abstract class SetFrameStatementBase : StatementBase
    {
        private readonly IProperty m_Position;

        protected SetFrameStatementBase(string frameProperty)
        {
            CreateProperty(typeof(IRobotFrame), PropertyConstraintType.None, frameProperty);
            CreateProperty(typeof(bool), PropertyConstraintType.None, "IsRelative");
            m_Position = CreateProperty(typeof(Matrix), PropertyConstraintType.None, "Position");
        }

        /// <summary>
        /// InterpolationMode and Node are only stored. Neither set-frame statement overrides
        /// Execute, so running one continues at once without changing the robot's base or tool
        /// frame, which the host's set-base and set-tool statements do change.
        /// </summary>
        public RobotFrameIpoMode InterpolationMode { get; set; }
        public Matrix Position => new Matrix((Matrix)m_Position.Value);
        public ISimNode Node { get; set; }
    }

    public class SetBaseStatement : SetFrameStatementBase, ISetBaseStatement
    {
        public SetBaseStatement() : base("Base") { InterpolationMode = RobotFrameIpoMode.Base; }
    }

    public class SetToolStatement : SetFrameStatementBase, ISetToolStatement
    {
        public SetToolStatement() : base("Tool") { InterpolationMode = RobotFrameIpoMode.Tool; }
    }

    public class TimerStatement : StatementBase, ITimerStatement
    {
        private readonly IProperty m_Mode;
        private readonly IProperty m_Number;
        private static readonly Dictionary<int, DateTime> s_Started = new Dictionary<int, DateTime>();

        public TimerStatement()
        {
            m_Mode = CreateProperty(typeof(string), PropertyConstraintType.None, "Mode");
            m_Mode.Value = TimerStatementMode.Start.ToString();
            m_Number = CreateProperty(typeof(int), PropertyConstraintType.None, "TimerNumber");
            m_Number.Value = 1;
        }

        public TimerStatementMode Mode => (TimerStatementMode)Enum.Parse(typeof(TimerStatementMode), Convert.ToString(m_Mode.Value));
        public int TimerNumber => Convert.ToInt32(m_Number.Value);
        public (double, double) LatestResult { get; private set; }
        public event EventHandler<TimerResultUpdatedEventArgs> ResultUpdated;

        /// <summary>Start remembers the time of the timer number; Measure reports the seconds since then.</summary>
        public override void Execute(IExecutor executor)
        {
            if (Mode == TimerStatementMode.Start)
            {
                s_Started[TimerNumber] = DateTime.Now;
            }
            else if (Mode == TimerStatementMode.Measure && s_Started.TryGetValue(TimerNumber, out DateTime start))
            {
                double elapsed = (DateTime.Now - start).TotalSeconds;
                LatestResult = (elapsed, elapsed);
                ResultUpdated?.Invoke(this, new TimerResultUpdatedEventArgs());
            }
            executor?.Continue();
        }
    }

    public class UnknownStatement : StatementBase, IUnknownStatement
    {
        public string Data { get; set; }
        public string TypeString { get; set; }
    }
}
