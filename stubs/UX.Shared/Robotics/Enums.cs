// Stand-in for the host API (VisualComponents.Create3D): enumerations and event arguments of the robot program,
// executor and motion controller, with the values and members the plug-in uses.
using System;

namespace VisualComponents.Create3D
{
    public enum AccuracyMethod { ApoDistOnly, KssIndistinct, EndToEndFlyby, AxisSpecific }

    public enum CustomSimulationUpdateType { Standard, SetMotorSpeed, AfterServoUpdate, PostPhysicsUpdate, ConcurrentWithMotion, kTimeDriven }

    public enum JointTurnMode { SomeTurnJoints, CalculateTurns }

    /// <summary>Kind of a joint; the aliases name the same two kinds.</summary>
    public enum JointType { Revolute = 0, Rotate = 0, Rotational = 0, Prismatic = 1, Translational = 1, Linear = 1 }

    /// <summary>Flag in a motion target's Status (beside the configuration number).</summary>
    public enum MotionStatus { Ok = 0, Error = 0x100 }

    /// <summary>Motion kind of a target; the joint-interpolated aliases name one kind.</summary>
    public enum MotionType { Joint = 0, PTP = 0, JOINT = 0, JointInterpolation = 0, Linear = 1, Circular = 2 }

    public enum RobotConversionStatus { NoConversionNeeded, NeedsConversion }

    public enum RobotFrameIpoMode { None, Base, Tool, TCP, External, ExtremityFlange, Cartesian }

    /// <summary>
    /// Event of the RRS motion controller for a target. Three kinds, each under the names the plug-in's commands use:
    /// the approximation (flyby) of the target started, the target was reached with an exact stop, and the target
    /// was passed in an approximated motion.
    /// </summary>
    public enum TargetReachedEventType
    {
        ApproximateTargetReached = 0, Reset = 0, StopProgram = 0, Overcut = 0,
        TargetReached = 1, Reached = 1, Trigger = 1, PositionReached = 1, End = 1,
        StopTargetReached = 2, Touch = 2, FlybyActive = 2, Reachable = 2
    }

    public enum TimerStatementMode { Start, Wait, Measure }

    public class CustomSimulationUpdateEventArgs : EventArgs
    {
        public CustomSimulationUpdateEventArgs(CustomSimulationUpdateType type, double time) { Type = type; Time = time; }
        public CustomSimulationUpdateType Type { get; }
        public double Time { get; }
    }

    public class RoutineAddedEventArgs : EventArgs
    {
        public RoutineAddedEventArgs(IRoutine routine) { Routine = routine; }
        public IRoutine Routine { get; }
    }

    public class RoutineRemovingEventArgs : EventArgs
    {
        public RoutineRemovingEventArgs(IRoutine routine) { Routine = routine; }
        public IRoutine Routine { get; }
    }

    public class StatementAddedEventArgs : EventArgs
    {
        public StatementAddedEventArgs(IStatement statement) { Statement = statement; }
        public IStatement Statement { get; }
    }

    public class StatementRemovingEventArgs : EventArgs
    {
        public StatementRemovingEventArgs(IStatement statement) { Statement = statement; }
        public IStatement Statement { get; }
    }

    public class StatementMovedEventArgs : EventArgs
    {
        public StatementMovedEventArgs(IStatement statement, IStatementScope oldScope, int oldIndex, int newIndex)
        {
            Statement = statement; OldScope = oldScope; OldIndex = oldIndex; NewIndex = newIndex;
        }
        public IStatement Statement { get; }
        public IStatementScope OldScope { get; }
        public int OldIndex { get; }
        public int NewIndex { get; }
    }

    public class StatementExecutingEventArgs : EventArgs
    {
        public StatementExecutingEventArgs(IExecutor executor, bool isImmediate) { Executor = executor; IsImmediate = isImmediate; }
        public IExecutor Executor { get; }
        public bool IsImmediate { get; }
    }

    public class StatementExecutedEventArgs : EventArgs
    {
        public StatementExecutedEventArgs(IExecutor executor, IStatement statement) { Executor = executor; Statement = statement; }
        public IExecutor Executor { get; }
        public IStatement Statement { get; }
    }

    public class TargetReachedEventArgs : EventArgs
    {
        public TargetReachedEventArgs(TargetReachedEventType eventType, int targetId) { EventType = eventType; TargetId = targetId; }
        public TargetReachedEventType EventType { get; }
        public int TargetId { get; }
    }

    public class TimerResultUpdatedEventArgs : EventArgs { }

    public class RcsConfigurationChangedEventArgs : EventArgs { }
}
