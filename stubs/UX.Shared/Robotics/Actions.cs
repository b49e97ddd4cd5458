// Stand-in for the host API (VisualComponents.Create3D): the host's path teach / path smoothing actions and the
// robot conversion services, as the plug-in calls them (the host implements them; this stand-in has no
// implementation, the host program registers one if it offers the action), and the PathTeachPoint data class.
using System;
using System.Collections.Generic;
using Caliburn.Micro;

namespace VisualComponents.Create3D
{
    public interface IPathTeachAction
    {
        IRobot TargetRobot { get; }
        IRobotFrame SelectedBase { get; }
        IRobotFrame SelectedTool { get; }
        double MotionSpeed { get; }
        List<PathTeachPoint> SelectedPathPoints { get; }
        void StartAction(Action<object, ResultCompletionEventArgs> completed);
        void CancelAction();
    }

    public interface IPathSmoothAction
    {
        IStatementScope TargetFolder { set; }
        object TargetTcp { set; }
        int ReferencePointCount { get; }
        int LockAxis { set; }
        bool LockAxisCompensation { set; }
        bool InterpolateEuclidian { set; }
        bool InterpolateTravel { set; }
        bool InterpolateTravelClosest { set; }
        bool InterpolateOrientation { set; }
        bool InterpolateExternalAxes { set; }
        bool InterpolateInWorldSpace { set; }
        double NozzleOffset { set; }
        bool ApplyPathSmoothing();
        bool ApplyNozzleOffset();
    }

    /// <summary>A point picked on a curve by the path teach action.</summary>
    public class PathTeachPoint
    {
        public PathTeachPoint(Matrix rightHandedPosition, IEdge originalEdge, int originalCurveDistance, ISimNode originalVisual)
        {
            RightHandedPosition = rightHandedPosition;
            OriginalEdge = originalEdge;
            OriginalCurveDistance = originalCurveDistance;
            OriginalVisual = originalVisual;
        }

        public Matrix RightHandedPosition { get; }
        public IEdge OriginalEdge { get; }
        public int OriginalCurveDistance { get; }
        public ISimNode OriginalVisual { get; }
    }

    public interface IRobotConversionHelper
    {
        bool CheckAndConvert(IRobot robot, bool silent);
    }

    public interface IRobotConverter
    {
        RobotConversionStatus NeedsConversion(IRobot robot);
        void ConvertRobot(IRobot robot);
    }
}
