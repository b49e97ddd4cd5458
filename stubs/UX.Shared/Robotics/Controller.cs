// Stand-in for the host API (VisualComponents.Create3D): the robot controller behaviour, its joints, tool and base
// frames, the kinematics behaviour and IRobot. Plain in-memory classes: the controller drives a simple 6-axis serial
// chain (SerialChain in Motion.cs): setting a joint value moves the link nodes, so the flange node follows.
// Custom simulation updates are a plain schedule that the host program runs with RunCustomSimulationUpdates(time).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VisualComponents.Create3D
{
    public interface IServoController : IBehavior
    {
        ISimNode Node { get; }
        IList<IJoint> Joints { get; }
        IList<IJoint> ExternalJoints { get; }
    }

    public interface IRobotController : IServoController
    {
        ISimNode RobotWorldNode { get; }
        ISimNode FlangeNode { get; }
        ISimNode RootNode { get; }
        IBehavior Kinematics { get; }
        bool IsValid { get; }
        IList<IRobotFrame> Tools { get; }
        IList<IRobotFrame> Bases { get; }
        IRobotFrame CurrentTool { get; set; }
        IRobotFrame CurrentBase { get; set; }
        FrameSet BaseListDefaultFrameSet { get; }
        FrameSet ToolListDefaultFrameSet { get; }
        double MaxCartesianSpeed { get; }
        double MaxCartesianAcceleration { get; }
        double MaxAngularSpeed { get; }
        double MaxAngularAcceleration { get; }
        IMotionTarget CreateTarget();
        IMotionInterpolator CreateMotionInterpolator();
        IMotionTester GetMotionTester();
        int CalculateJointTurn(double jointValue);
        IRobotFrame CreateBase(string name);
        IRobotFrame CreateTool(string name);
        void DeleteBaseAt(int index);
        void DeleteToolAt(int index);
        void ScheduleCustomSimulationUpdate(CustomSimulationUpdateType type, double time);
        event EventHandler<CustomSimulationUpdateEventArgs> CustomSimulationUpdate;
        event EventHandler RobotWorldNodeChanged;
    }

    public interface IJoint
    {
        string Name { get; }
        JointType Type { get; }
        IServoController Controller { get; }
        double Value { get; set; }
        double MinValue { get; set; }
        double MaxValue { get; set; }
        double MaxSpeed { get; set; }
        string MinValueExpression { get; }
        string MaxValueExpression { get; }
    }

    public interface IRobotFrame : IPropertyContainer
    {
        string Name { get; set; }
        RobotFrameIpoMode IpoMode { get; set; }
        ISimNode Node { get; set; }
        ISimNode Parent { get; }
        bool IsValid { get; }
        Matrix TransformationInReference { get; set; }
        Matrix TransformationInWorld { get; set; }
        FrameSet PositionFrameSet { get; }
        void BeginChangeBatch();
        void EndChangeBatch();
        event EventHandler TransformationChanged;
    }

    public interface IRobot
    {
        IRobotController RobotController { get; }
        ISimComponent Component { get; }
    }

    public interface IArticulatedKinematics2 : IBehavior { }

    public interface IParallelogramKinematics : IBehavior { }

    /// <summary>Display settings of a set of frames.</summary>
    public class FrameSet
    {
        public bool ShowLabels { get; set; }
    }

    /// <summary>A joint of a controller; setting Value moves the controller's link nodes.</summary>
    public class Joint : IJoint
    {
        private double m_Value;

        public Joint(RobotController controller, string name, JointType type, double min, double max, double maxSpeed)
        {
            Owner = controller;
            Name = name;
            Type = type;
            MinValue = min;
            MaxValue = max;
            MaxSpeed = maxSpeed;
        }

        internal RobotController Owner { get; }
        public string Name { get; }
        public JointType Type { get; }
        public IServoController Controller => Owner;
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public double MaxSpeed { get; set; }
        public string MinValueExpression => MinValue.ToString(CultureInfo.InvariantCulture);
        public string MaxValueExpression => MaxValue.ToString(CultureInfo.InvariantCulture);

        public double Value
        {
            get { return m_Value; }
            set
            {
                m_Value = value;
                Owner.UpdateLinks();
            }
        }
    }

    /// <summary>
    /// A base or tool frame: a transformation relative to a node (bases: robot world node, tools: flange). Its name,
    /// node and interpolation mode are the properties "Name", "Node" and "InterpolationMode" of its property store.
    /// </summary>
    public class RobotFrame : PropertyContainer, IRobotFrame, INamed
    {
        private readonly IProperty m_Name;
        private readonly IProperty m_Node;
        private readonly IProperty m_IpoMode;
        private Matrix m_Transformation = Matrix.Identity;
        private int m_Batch;

        public RobotFrame(string name, ISimNode node)
        {
            m_Name = CreateProperty(typeof(string), PropertyConstraintType.None, "Name");
            m_Name.Value = name;
            m_Node = CreateProperty(typeof(ISimNode), PropertyConstraintType.None, "Node");
            m_Node.Value = node;
            m_IpoMode = CreateProperty(typeof(RobotFrameIpoMode), PropertyConstraintType.None, "InterpolationMode");
        }

        public string Name
        {
            get { return m_Name.Value as string; }
            set { m_Name.Value = value; }
        }

        public RobotFrameIpoMode IpoMode
        {
            get { return (RobotFrameIpoMode)m_IpoMode.Value; }
            set { m_IpoMode.Value = value; }
        }

        public ISimNode Node
        {
            get { return m_Node.Value as ISimNode; }
            set { m_Node.Value = value; }
        }

        public ISimNode Parent => Node;
        public bool IsValid { get; internal set; } = true;
        public FrameSet PositionFrameSet { get; } = new FrameSet();

        public Matrix TransformationInReference
        {
            get { return new Matrix(m_Transformation); }
            set
            {
                m_Transformation = new Matrix(value);
                OnTransformationChanged();
            }
        }

        public Matrix TransformationInWorld
        {
            get { return Node == null ? new Matrix(m_Transformation) : Node.TransformationInWorld * m_Transformation; }
            set { TransformationInReference = Node == null ? value : Node.TransformationInWorld.Inverse() * value; }
        }

        /// <summary>Changes between BeginChangeBatch and EndChangeBatch raise TransformationChanged once, at the end.</summary>
        public void BeginChangeBatch() { m_Batch++; }

        public void EndChangeBatch()
        {
            if (m_Batch > 0 && --m_Batch == 0)
            {
                TransformationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnTransformationChanged()
        {
            if (m_Batch == 0)
            {
                TransformationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler TransformationChanged;
    }

    /// <summary>The kinematics behaviour of a robot (serial chain); its properties are what the plug-in reads.</summary>
    public class SerialKinematics : Behavior, IArticulatedKinematics2
    {
        public SerialKinematics() : base("KinematicsBehavior", BehaviorType.SerialKinematic)
        {
            CreateProperty(typeof(bool), PropertyConstraintType.None, "PalletizingMode").Value = false;
        }
    }

    /// <summary>
    /// Robot controller behaviour: six revolute joints of SerialChain, link nodes A1..A6 and a flange node, base and
    /// tool frames, motion targets, and the custom simulation update schedule.
    /// </summary>
    public class RobotController : Behavior, IRobotController
    {
        private readonly List<IJoint> m_Joints = new List<IJoint>();
        private readonly List<IJoint> m_ExternalJoints = new List<IJoint>();
        private readonly List<IRobotFrame> m_Bases = new List<IRobotFrame>();
        private readonly List<IRobotFrame> m_Tools = new List<IRobotFrame>();
        private readonly List<ISimNode> m_Links = new List<ISimNode>();
        private readonly List<Tuple<CustomSimulationUpdateType, double>> m_Scheduled = new List<Tuple<CustomSimulationUpdateType, double>>();
        private MotionTester m_Tester;

        /// <summary>
        /// Builds the controller on a robot component: link nodes A1..A6 under worldNode and the flange node
        /// "mountplate" under A6.
        /// </summary>
        public RobotController(SimComponent component, ISimNode worldNode, IBehavior kinematics) : base("Controller")
        {
            RobotWorldNode = worldNode;
            Kinematics = kinematics;
            ISimNode parent = worldNode;
            for (int i = 0; i < SerialChain.JointCount; i++)
            {
                var j = SerialChain.Joints[i];
                m_Joints.Add(new Joint(this, j.Name, JointType.Revolute, j.Min, j.Max, j.MaxSpeed));
                parent = component.CreateNode(j.Name, parent);
                m_Links.Add(parent);
            }
            FlangeNode = component.CreateNode("mountplate", parent);
            FlangeNode.TransformationInReference = SerialChain.FlangeOffset;

            CreateProperty(typeof(ISimNode), PropertyConstraintType.ReadOnly, "FlangeNode").Value = FlangeNode;
            CreateProperty(typeof(double), PropertyConstraintType.None, "MaxCartesianSpeed").Value = 2000.0;
            CreateProperty(typeof(double), PropertyConstraintType.None, "MaxCartesianAccel").Value = 5000.0;
            CreateProperty(typeof(double), PropertyConstraintType.None, "MaxAngularSpeed").Value = 360.0;
            CreateProperty(typeof(double), PropertyConstraintType.None, "MaxAngularAccel").Value = 720.0;
            UpdateLinks();
        }

        public IList<IJoint> Joints => m_Joints;
        public IList<IJoint> ExternalJoints => m_ExternalJoints;
        public ISimNode RobotWorldNode { get; }
        public ISimNode FlangeNode { get; }
        public ISimNode RootNode => RobotWorldNode;
        public IBehavior Kinematics { get; }
        public bool IsValid => Component != null;
        public IList<IRobotFrame> Tools => m_Tools;
        public IList<IRobotFrame> Bases => m_Bases;
        public IRobotFrame CurrentTool { get; set; }
        public IRobotFrame CurrentBase { get; set; }
        public FrameSet BaseListDefaultFrameSet { get; } = new FrameSet();
        public FrameSet ToolListDefaultFrameSet { get; } = new FrameSet();
        public double MaxCartesianSpeed => Convert.ToDouble(GetProperty("MaxCartesianSpeed").Value);
        public double MaxCartesianAcceleration => Convert.ToDouble(GetProperty("MaxCartesianAccel").Value);
        public double MaxAngularSpeed => Convert.ToDouble(GetProperty("MaxAngularSpeed").Value);
        public double MaxAngularAcceleration => Convert.ToDouble(GetProperty("MaxAngularAccel").Value);

        public event EventHandler<CustomSimulationUpdateEventArgs> CustomSimulationUpdate;
        public event EventHandler RobotWorldNodeChanged;

        /// <summary>Current joint values (internal joints, then external joints).</summary>
        internal double[] JointValues => m_Joints.Concat(m_ExternalJoints).Select(j => j.Value).ToArray();

        /// <summary>Moves the link nodes to the joint values.</summary>
        internal void UpdateLinks()
        {
            for (int i = 0; i < m_Links.Count; i++)
            {
                m_Links[i].TransformationInReference = SerialChain.LinkTransform(i, m_Joints[i].Value);
            }
        }

        /// <summary>Base frame relative to the robot world node (identity without a base of that name).</summary>
        internal Matrix BaseMatrixOf(string name)
        {
            var frame = m_Bases.FirstOrDefault(b => b.Name == name);
            return frame == null ? Matrix.Identity : RobotWorldNode.TransformationInWorld.Inverse() * frame.TransformationInWorld;
        }

        /// <summary>Tool frame relative to the flange node (identity without a tool of that name).</summary>
        internal Matrix ToolMatrixOf(string name)
        {
            var frame = m_Tools.FirstOrDefault(t => t.Name == name);
            return frame == null ? Matrix.Identity : FlangeNode.TransformationInWorld.Inverse() * frame.TransformationInWorld;
        }

        public IMotionTarget CreateTarget()
        {
            var target = new MotionTarget(this);
            if (CurrentBase != null)
            {
                target.BaseName = CurrentBase.Name;
            }
            if (CurrentTool != null)
            {
                target.ToolName = CurrentTool.Name;
            }
            return target;
        }

        public IMotionInterpolator CreateMotionInterpolator() => new MotionInterpolator(this);

        /// <summary>The controller's motion tester (one per controller).</summary>
        public IMotionTester GetMotionTester()
        {
            if (m_Tester == null || !m_Tester.IsValid)
            {
                m_Tester = new MotionTester(this);
            }
            return m_Tester;
        }

        /// <summary>Turn of a joint value: 1 for a negative value, 0 otherwise (one bit of a turn number).</summary>
        public int CalculateJointTurn(double jointValue) => jointValue < 0 ? 1 : 0;

        public IRobotFrame CreateBase(string name)
        {
            var frame = new RobotFrame(name, RobotWorldNode) { IpoMode = RobotFrameIpoMode.Base };
            m_Bases.Add(frame);
            return frame;
        }

        public IRobotFrame CreateTool(string name)
        {
            var frame = new RobotFrame(name, FlangeNode) { IpoMode = RobotFrameIpoMode.Tool };
            m_Tools.Add(frame);
            return frame;
        }

        public void DeleteBaseAt(int index) => DeleteAt(m_Bases, index);

        public void DeleteToolAt(int index) => DeleteAt(m_Tools, index);

        private static void DeleteAt(List<IRobotFrame> frames, int index)
        {
            if (index < 0 || index >= frames.Count)
            {
                return;
            }
            ((RobotFrame)frames[index]).IsValid = false;
            frames.RemoveAt(index);
        }

        public void ScheduleCustomSimulationUpdate(CustomSimulationUpdateType type, double time)
        {
            m_Scheduled.Add(Tuple.Create(type, time));
        }

        /// <summary>
        /// Raises CustomSimulationUpdate for every scheduled update due at the given simulation time, in time order
        /// (updates scheduled by a handler for a due time run too). The host program calls it as time advances.
        /// </summary>
        public void RunCustomSimulationUpdates(double time)
        {
            while (true)
            {
                var next = m_Scheduled.Where(s => s.Item2 <= time).OrderBy(s => s.Item2).FirstOrDefault();
                if (next == null)
                {
                    return;
                }
                m_Scheduled.Remove(next);
                CustomSimulationUpdate?.Invoke(this, new CustomSimulationUpdateEventArgs(next.Item1, next.Item2));
            }
        }

        /// <summary>Runs the scheduled updates as the simulation clock advances; a simulation reset drops the schedule.</summary>
        public void Follow(Simulation simulation)
        {
            simulation.Updated += (s, e) => RunCustomSimulationUpdates(simulation.Elapsed);
            simulation.SimulationReset += (s, e) => m_Scheduled.Clear();
        }
    }

    /// <summary>The robot of a robot component: its controller and the component.</summary>
    public class Robot : IRobot
    {
        public Robot(ISimComponent component, IRobotController controller)
        {
            Component = component;
            RobotController = controller;
        }

        public IRobotController RobotController { get; }
        public ISimComponent Component { get; }
    }
}
