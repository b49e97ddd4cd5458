// Stand-in for the host API (VisualComponents.Create3D, .Rrs, .Rrs.Kuka): the RRS (realistic robot simulation)
// controller behaviour, its motion controller and targets, joint targets and flyby data. Plain in-memory classes:
// StartMotion moves the robot to each queued target in turn (joint values, or the Cartesian position solved with
// the controller's kinematics) and reports it through TargetReached. No real controller module is simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using VisualComponents.Create3D.Rrs;

namespace VisualComponents.Create3D
{
    public interface IRrsRobotController : IBehavior
    {
        bool IsValid { get; }
        bool UseRcs { get; }
        IRrsMotionController GetMotionController();
        IList<double> GetAxisLoads();
        IList<double> GetToolLoads();
        event EventHandler ObjectInvalidated;
        event EventHandler<RcsConfigurationChangedEventArgs> RcsConfigurationChanged;
    }

    public interface IRrsMotionController
    {
        int ModuleId { get; }
        int TargetCount { get; }
        IRrsMotionTarget CreateTarget();
        (bool, int) AddTarget(IRrsMotionTarget target);
        void StartMotion();
        void SetJointSpeeds(bool useDefaults, List<double> speeds);
        void SetJointAccelerations(bool useDefaults, List<double> accelerations);
        void SetCartesianPositionDynamics(double speed, double acceleration, double deceleration);
        void SetCartesianOrientationDynamics(double speed1, double acceleration1, double deceleration1,
            double speed2, double acceleration2, double deceleration2);
        event EventHandler<TargetReachedEventArgs> TargetReached;
    }

    public interface IRrsMotionTarget
    {
        RrsMotionType RrsMotionType { get; set; }
        RrsTargetType RrsTargetType { get; set; }
        string BaseName { get; set; }
        string ToolName { get; set; }
        bool UseExternalTcp { get; set; }
        CartesianTarget CartesianPosition { get; set; }
        RrsFlybyParameters RrsFlybyData { get; set; }
        VCFlybyParameters VCFlybyData { get; set; }
        RrsOrientationInterpolationMode RrsOrientationInterpolationMode { get; set; }
        string RrsConfiguration { get; set; }
        IList<RrsJointTarget> InternalJoints { get; }
        IList<RrsJointTarget> ExternalJoints { get; }
        void SetInternalJoints(IEnumerable<RrsJointTarget> joints);
        void SetExternalJoints(IEnumerable<RrsJointTarget> joints);
        void SetVCRrsConfiguration(int configuration, int[] turns);
        void InitializeFrom(IRobotController controller);
    }

    /// <summary>Value of one joint of an RRS target.</summary>
    public class RrsJointTarget
    {
        public enum JointType { Rotational = 0, Revolute = 0, Linear = 1, Translational = 1, Prismatic = 1 }

        public RrsJointTarget(bool isValid, double value, JointType type)
        {
            IsValid = isValid;
            AbsoluteValue = value;
            TypeOfJoint = type;
        }

        public bool IsValid { get; }
        public double AbsoluteValue { get; }
        public JointType TypeOfJoint { get; }
    }

    public static class RrsExtensions
    {
        /// <summary>Fills destination with the joint targets of source, their values replaced by values.</summary>
        public static void CopyFrom(List<RrsJointTarget> destination, IList<RrsJointTarget> source, List<double> values)
        {
            destination.Clear();
            for (int i = 0; i < source.Count; i++)
                destination.Add(new RrsJointTarget(source[i].IsValid, i < values.Count ? values[i] : source[i].AbsoluteValue, source[i].TypeOfJoint));
        }
    }

    /// <summary>One flyby parameter of an RRS target: qualifier (see Rrs.Kuka.KukaFlybyQualifier), index, value.</summary>
    public class FlybyParameterData
    {
        public FlybyParameterData(int qualifier, int index, double value)
        {
            Qualifier = qualifier; Index = index; Value = value;
        }
        public int Qualifier { get; }
        public int Index { get; }
        public double Value { get; }
    }

    public class RrsFlybyParameters
    {
        public RrsFlybyParameters(int qualifier, bool isFlyby, List<FlybyParameterData> parameters)
        {
            Qualifier = qualifier; IsFlyby = isFlyby; Parameters = parameters;
        }
        public int Qualifier { get; }
        public bool IsFlyby { get; }
        public List<FlybyParameterData> Parameters { get; }
    }

    public class VCFlybyParameters
    {
        public VCFlybyParameters(AccuracyMethod method, double value)
        {
            Method = method; Value = value;
        }
        public AccuracyMethod Method { get; }
        public double Value { get; }
    }

    /// <summary>RRS target: joint values and/or a Cartesian position with base, tool and flyby data.</summary>
    public class RrsMotionTarget : IRrsMotionTarget
    {
        private readonly List<RrsJointTarget> m_Internal = new List<RrsJointTarget>();
        private readonly List<RrsJointTarget> m_External = new List<RrsJointTarget>();

        public RrsMotionType RrsMotionType { get; set; }
        public RrsTargetType RrsTargetType { get; set; }
        public string BaseName { get; set; } = "";
        public string ToolName { get; set; } = "";
        public bool UseExternalTcp { get; set; }
        public CartesianTarget CartesianPosition { get; set; }
        public RrsFlybyParameters RrsFlybyData { get; set; }
        public VCFlybyParameters VCFlybyData { get; set; }
        public RrsOrientationInterpolationMode RrsOrientationInterpolationMode { get; set; }
        public string RrsConfiguration { get; set; }
        public int Configuration { get; private set; }
        public int[] Turns { get; private set; }
        public IList<RrsJointTarget> InternalJoints => m_Internal;
        public IList<RrsJointTarget> ExternalJoints => m_External;

        public void SetInternalJoints(IEnumerable<RrsJointTarget> joints)
        {
            var list = joints.ToList();
            m_Internal.Clear();
            m_Internal.AddRange(list);
        }

        public void SetExternalJoints(IEnumerable<RrsJointTarget> joints)
        {
            var list = joints.ToList();
            m_External.Clear();
            m_External.AddRange(list);
        }

        public void SetVCRrsConfiguration(int configuration, int[] turns)
        {
            Configuration = configuration;
            Turns = turns;
        }

        /// <summary>Takes the controller's current joint values, base and tool.</summary>
        public void InitializeFrom(IRobotController controller)
        {
            SetInternalJoints(controller.Joints.Select(j => new RrsJointTarget(true, j.Value, ToRrs(j.Type))));
            SetExternalJoints(controller.ExternalJoints.Select(j => new RrsJointTarget(true, j.Value, ToRrs(j.Type))));
            BaseName = controller.CurrentBase?.Name ?? "";
            ToolName = controller.CurrentTool?.Name ?? "";
        }

        private static RrsJointTarget.JointType ToRrs(JointType type) =>
            type == JointType.Prismatic ? RrsJointTarget.JointType.Prismatic : RrsJointTarget.JointType.Revolute;

        internal bool IsFlyby => RrsFlybyData != null && RrsFlybyData.IsFlyby;
    }

    /// <summary>
    /// Motion controller of an RRS controller: queued targets, run by StartMotion. A target with a Cartesian
    /// position is solved from the robot's current joint values; otherwise its internal joint values are taken.
    /// Each target reports TargetReached (exact stop) or, when approximated, ApproximateTargetReached and then
    /// StopTargetReached.
    /// </summary>
    public class RrsMotionController : IRrsMotionController
    {
        private readonly RobotController m_Controller;
        private readonly Queue<Tuple<int, RrsMotionTarget>> m_Targets = new Queue<Tuple<int, RrsMotionTarget>>();
        private int m_NextId = 1;

        public RrsMotionController(RobotController controller, int moduleId)
        {
            m_Controller = controller;
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
        public int TargetCount => m_Targets.Count;
        public List<double> JointSpeeds { get; private set; }
        public List<double> JointAccelerations { get; private set; }
        public double[] CartesianPositionDynamics { get; private set; }
        public double[] CartesianOrientationDynamics { get; private set; }

        public event EventHandler<TargetReachedEventArgs> TargetReached;

        public IRrsMotionTarget CreateTarget() => new RrsMotionTarget();

        public (bool, int) AddTarget(IRrsMotionTarget target)
        {
            var t = target as RrsMotionTarget;
            if (t == null) return (false, -1);
            int id = m_NextId++;
            m_Targets.Enqueue(Tuple.Create(id, t));
            return (true, id);
        }

        public void SetJointSpeeds(bool useDefaults, List<double> speeds) { JointSpeeds = useDefaults ? null : speeds; }
        public void SetJointAccelerations(bool useDefaults, List<double> accelerations) { JointAccelerations = useDefaults ? null : accelerations; }

        public void SetCartesianPositionDynamics(double speed, double acceleration, double deceleration)
        {
            CartesianPositionDynamics = new[] { speed, acceleration, deceleration };
        }

        public void SetCartesianOrientationDynamics(double speed1, double acceleration1, double deceleration1,
            double speed2, double acceleration2, double deceleration2)
        {
            CartesianOrientationDynamics = new[] { speed1, acceleration1, deceleration1, speed2, acceleration2, deceleration2 };
        }

        public void StartMotion()
        {
            while (m_Targets.Count > 0)
            {
                var item = m_Targets.Dequeue();
                MoveTo(item.Item2);
                if (item.Item2.IsFlyby)
                {
                    TargetReached?.Invoke(this, new TargetReachedEventArgs(TargetReachedEventType.ApproximateTargetReached, item.Item1));
                    TargetReached?.Invoke(this, new TargetReachedEventArgs(TargetReachedEventType.StopTargetReached, item.Item1));
                }
                else
                {
                    TargetReached?.Invoke(this, new TargetReachedEventArgs(TargetReachedEventType.TargetReached, item.Item1));
                }
            }
        }

        private void MoveTo(RrsMotionTarget target)
        {
            double[] joints;
            if (target.CartesianPosition != null)
            {
                var mt = (MotionTarget)m_Controller.CreateTarget();
                mt.BaseName = target.BaseName;
                mt.ToolName = target.ToolName;
                mt.TargetMatrix = target.CartesianPosition.Position;
                joints = mt.GetAllJointValues();
            }
            else
            {
                joints = target.InternalJoints.Select(j => j.AbsoluteValue).ToArray();
            }
            for (int i = 0; i < Math.Min(joints.Length, m_Controller.Joints.Count); i++)
                m_Controller.Joints[i].Value = joints[i];
            for (int i = 0; i < Math.Min(target.ExternalJoints.Count, m_Controller.ExternalJoints.Count); i++)
                m_Controller.ExternalJoints[i].Value = target.ExternalJoints[i].AbsoluteValue;
        }
    }

    /// <summary>RRS controller behaviour of a robot (properties "UseRcs" and "Rcs"), with one motion controller.</summary>
    public class RrsRobotController : Behavior, IRrsRobotController
    {
        private readonly RrsMotionController m_MotionController;

        public RrsRobotController(RobotController controller, int moduleId = 1) : base("RrsController")
        {
            m_MotionController = new RrsMotionController(controller, moduleId);
            CreateProperty(typeof(bool), PropertyConstraintType.None, "UseRcs").Value = true;
            CreateProperty(typeof(string), PropertyConstraintType.None, "Rcs").Value = "";
        }

        public bool IsValid => Component != null;
        public bool UseRcs => Convert.ToBoolean(GetProperty("UseRcs").Value);
        public IRrsMotionController GetMotionController() => m_MotionController;
        public IList<double> GetAxisLoads() => new List<double>();
        public IList<double> GetToolLoads() => new List<double>();
        public event EventHandler ObjectInvalidated;
        public event EventHandler<RcsConfigurationChangedEventArgs> RcsConfigurationChanged;
    }
}

namespace VisualComponents.Create3D.Rrs
{
    public enum RrsMotionType { JointInterpolation, LinearInterpolation, CircularVia }

    public enum RrsTargetType { AbsoluteWrtObject }

    /// <summary>Orientation interpolation of an RRS target: mode (StandardInterpolationModes) and constness option.</summary>
    public class RrsOrientationInterpolationMode
    {
        public RrsOrientationInterpolationMode(int mode, int constnessOption)
        {
            Mode = mode; ConstnessOption = constnessOption;
        }
        public int Mode { get; }
        public int ConstnessOption { get; }
    }

    public static class StandardInterpolationModes
    {
        public const int TwoAngle = 1;
        public const int TwoAnglesCircularSlicing = 2;
        public const int WristInJoint = 3;
    }

    public static class StandardOrientationConstnessOption
    {
        public const int Variant = 0;
    }
}

namespace VisualComponents.Create3D.Rrs.Kuka
{
    public static class KukaFlybyQualifier
    {
        public const int C_DIS = 1;
    }

    public static class KukaOrientationConstnessOption
    {
        public const int Var = 0;
        public const int Const = 1;
        public const int Joint = 2;
    }
}
