// Stand-in for the host API (VisualComponents.Create3D, .Rrs, .Rrs.Kuka): the RRS (realistic robot simulation)
// controller behaviour, its motion controller and targets as interfaces, and the joint targets, flyby data and
// orientation modes the plug-in hands to them. The stand-in's robots carry no RRS controller (no real controller
// module is simulated), so a robot executor's RrsRobotController is null.
using System;
using System.Collections.Generic;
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
            {
                destination.Add(new RrsJointTarget(source[i].IsValid, i < values.Count ? values[i] : source[i].AbsoluteValue, source[i].TypeOfJoint));
            }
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
}

namespace VisualComponents.Create3D.Rrs
{
    public enum RrsMotionType { JointInterpolation, LinearInterpolation, Circular, CircularVia }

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
