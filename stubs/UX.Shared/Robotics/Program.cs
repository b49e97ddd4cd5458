// Stand-in for the host API (VisualComponents.Create3D): a robot program of routines, and position frames.
// Plain in-memory classes with property stores; the executor (Executor.cs) runs them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualComponents.Create3D
{
    public interface IProgram : IPropertyContainer
    {
        IRoutine MainRoutine { get; }
        IList<IRoutine> Routines { get; }
        IExecutor Executor { get; }
        IList<IPositionFrame> Positions { get; }
        IRoutine AddRoutine(string name);
        IPositionFrame CreatePosition(string name);
        void DeletePosition(IPositionFrame position);
        event EventHandler PropertyContainerChanged;
        event EventHandler<RoutineAddedEventArgs> RoutineAdded;
        event EventHandler<RoutineRemovingEventArgs> RoutineRemoving;
    }

    public interface IRoutine : IStatementScope, IPropertyContainer
    {
        string Name { get; set; }
        IProgram Program { get; }
        event EventHandler PropertyContainerChanged;
    }

    public interface IPositionFrame : IPropertyContainer
    {
        string Name { get; set; }
        IList<double> JointValues { get; }
        IList<IStatement> Statements { get; }
        void SetJoints(IEnumerable<double> values);
        int Status { get; set; }
        bool IsValid { get; }
        Matrix TransformationInReference { get; set; }
        Matrix TransformationInWorld { get; }
        event EventHandler TransformationChanged;
    }

    /// <summary>A robot program ("Name" property): a main routine and sub routines, plus program-level positions.</summary>
    public class Program : PropertyContainer, IProgram
    {
        private readonly List<IRoutine> m_Routines = new List<IRoutine>();
        private readonly List<IPositionFrame> m_Positions = new List<IPositionFrame>();

        public Program()
        {
            CreateProperty(typeof(string), PropertyConstraintType.None, "Name");
            MainRoutine = new Routine(this, "Main");
            m_Routines.Add(MainRoutine);
        }

        public IRoutine MainRoutine { get; }

        /// <summary>Main routine first, then the added routines.</summary>
        public IList<IRoutine> Routines => m_Routines.AsReadOnly();

        /// <summary>The executor that runs this program (set when it is given to a RobotExecutor).</summary>
        public IExecutor Executor { get; internal set; }

        public IList<IPositionFrame> Positions => m_Positions.AsReadOnly();

        public event EventHandler<RoutineAddedEventArgs> RoutineAdded;
        public event EventHandler<RoutineRemovingEventArgs> RoutineRemoving;

        public IRoutine AddRoutine(string name)
        {
            var routine = new Routine(this, name);
            m_Routines.Add(routine);
            RoutineAdded?.Invoke(this, new RoutineAddedEventArgs(routine));
            return routine;
        }

        public IPositionFrame CreatePosition(string name)
        {
            var position = new PositionFrame(this) { Name = name };
            m_Positions.Add(position);
            return position;
        }

        public void DeletePosition(IPositionFrame position)
        {
            m_Positions.Remove(position);
        }
    }

    /// <summary>A named routine of a program: a scope of statements with a property store ("Name").</summary>
    public class Routine : PropertyContainer, IRoutine, IStatementListOwner
    {
        private readonly StatementList m_List;
        private readonly IProperty m_Name;

        public Routine(IProgram program, string name)
        {
            Program = program;
            m_Name = CreateProperty(typeof(string), PropertyConstraintType.None, "Name");
            m_Name.Value = name;
            m_List = new StatementList(this, e => StatementAdded?.Invoke(this, e),
                e => StatementMoved?.Invoke(this, e), e => StatementRemoving?.Invoke(this, e));
        }

        public string Name
        {
            get { return m_Name.Value as string; }
            set { m_Name.Value = value; }
        }

        public IProgram Program { get; }

        StatementList IStatementListOwner.List => m_List;
        public IList<IStatement> Statements => m_List.Items;
        public T AddStatement<T>() where T : IStatement => m_List.Add<T>();
        public void MoveStatement(IStatement statement, int index) => m_List.Move(statement, index);
        public void DeleteStatement(IStatement statement) => m_List.Delete(statement);
        public event EventHandler<StatementAddedEventArgs> StatementAdded;
        public event EventHandler<StatementMovedEventArgs> StatementMoved;
        public event EventHandler<StatementRemovingEventArgs> StatementRemoving;

        public override string ToString() => Name;
    }

    /// <summary>
    /// A position of a statement (or of the program): joint values and a frame relative to the statement's base.
    /// </summary>
    public class PositionFrame : PropertyContainer, IPositionFrame, INamed
    {
        private readonly IProperty m_Name;
        private readonly List<double> m_Joints = new List<double>();
        private Matrix m_Transformation = Matrix.Identity;

        public PositionFrame(IStatement owner)
        {
            Owner = owner;
            m_Name = CreateProperty(typeof(string), PropertyConstraintType.None, "Name");
        }

        internal PositionFrame(Program program)
        {
            m_Program = program;
            m_Name = CreateProperty(typeof(string), PropertyConstraintType.None, "Name");
        }

        private readonly Program m_Program;

        /// <summary>The statement that created this position (null for a program position).</summary>
        public IStatement Owner { get; internal set; }

        /// <summary>The position statements of the program that hold this position.</summary>
        public IList<IStatement> Statements
        {
            get
            {
                IProgram program = m_Program ?? Owner?.Routine?.Program;
                if (program == null)
                {
                    return Owner == null ? new List<IStatement>() : new List<IStatement> { Owner };
                }
                return program.Routines.SelectMany(r => AllStatements(r.Statements))
                    .Where(s => s is IPositionStatement ps && ps.Positions.Contains(this)).ToList();
            }
        }

        private static IEnumerable<IStatement> AllStatements(IEnumerable<IStatement> statements)
        {
            foreach (IStatement s in statements)
            {
                yield return s;
                var inner = new List<IStatement>();
                if (s is IStatementScope scope)
                {
                    inner.AddRange(scope.Statements);
                }
                if (s is IIfStatement ifs) { inner.AddRange(ifs.ThenScope.Statements); inner.AddRange(ifs.ElseScope.Statements); }
                foreach (IStatement i in AllStatements(inner))
                {
                    yield return i;
                }
            }
        }

        public string Name
        {
            get { return m_Name.Value as string; }
            set { m_Name.Value = value; }
        }

        public IList<double> JointValues => m_Joints;

        public void SetJoints(IEnumerable<double> values)
        {
            var copy = values == null ? new List<double>() : values.ToList();
            m_Joints.Clear();
            m_Joints.AddRange(copy);
        }

        /// <summary>Configuration of the position (as a motion target's configuration).</summary>
        public int Status { get; set; }

        /// <summary>
        /// Whether the position still belongs to its program: a program position until the program deletes it, a
        /// statement's own position while the statement holds it and is in a routine.
        /// </summary>
        public bool IsValid => m_Program != null ? m_Program.Positions.Contains(this)
            : Owner is IPositionStatement statement && statement.Positions.Contains(this) && statement.Routine != null;

        public Matrix TransformationInReference
        {
            get { return new Matrix(m_Transformation); }
            set
            {
                m_Transformation = new Matrix(value);
                TransformationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The frame in world: relative to the holding statement's base frame, or without one to the robot world node
        /// of the program's robot (the world origin without a robot).
        /// </summary>
        public Matrix TransformationInWorld
        {
            get
            {
                IRobotFrame baseFrame = (Owner as IPositionStatement)?.Base;
                if (baseFrame != null)
                {
                    return baseFrame.TransformationInWorld * m_Transformation;
                }
                IProgram program = m_Program ?? Owner?.Routine?.Program;
                var controller = (program?.Executor as IRobotExecutor)?.Controller as IRobotController;
                return controller != null ? controller.RobotWorldNode.TransformationInWorld * m_Transformation : new Matrix(m_Transformation);
            }
        }

        public event EventHandler TransformationChanged;
    }
}
