/*
 * Converts robot poses between rRSLPoint, IMotionTarget, IRrsMotionTarget and IPositionFrame, and
 * moves rotary joint values by whole turns to match turn bits, stay within limits or stay near a
 * reference. An rRSLPoint holds A1–A6, an e6pos with the Cartesian pose and E1–E6, base and tool
 * numbers, a status S and a turn T, where bit k asks joint k to be negative. Configuration numbers
 * pass between a three-character bit string, the Krc number that string spells in binary, and a
 * permuted simulator number. The writers set joints before configuration and matrix, and set those
 * again after any step that rewrites the joints.
 */
using System;
using System.Linq;
using VisualComponents.Create3D;
using NordaVio.Applications.ViewModels;
using NordaVio.Applications.Types;
using Caliburn.Micro;
using VisualComponents.UX.Shared;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using NordaVio.Applications.Services;
using System.Windows;
using VisualComponents.UX.Viewport;
using NordaVio.Applications.Shapes;
using HelixToolkit.Wpf;
using VisualComponents.Create3D.Geometry;
using System.Reflection;
using log4net;
using System.Windows.Media;
using VisualComponents.UX.Krc;
using Matrix = VisualComponents.Create3D.Matrix;

namespace NordaVio.Applications.Helpers
{
    /// <summary>
    /// Static extension methods with no static fields, so each method works only on its arguments.
    /// </summary>
    public static class cksHelpers
    {
        #region RRS point methods

        /// <summary>
        /// Creates a motion target from the controller, reads it into an rRSLPoint through
        /// getRslPointFromMotionTarget, and disposes the target when the using block ends. A null
        /// controller yields the default rRSLPoint. The bool result of the reading step is not
        /// checked.
        /// </summary>
        public static rRSLPoint GetRSLPointFromCurrentPosition(this IRobotController controller, CmoRobotViewModel robotvm)
        {
            if (controller == null)
                return default(rRSLPoint);

            rRSLPoint myrslPoint;
            using (IMotionTarget myTarget = controller.CreateTarget())
            {
                myTarget.getRslPointFromMotionTarget(out myrslPoint, robotvm);

            }
            return myrslPoint;
        }

        /// <summary>
        /// Fills outRslPnt from a motion target and returns false only when the target is null,
        /// which leaves the default value. Base and tool names are turned into numbers through the
        /// robot view model's frame collections. Joint values pass through a fixed 12-slot array:
        /// the first six become A1–A6 and slots 6–11 become E1–E6. A target with fewer values
        /// leaves the missing axes at 0, and values past the twelfth are dropped.
        /// </summary>
        public static bool getRslPointFromMotionTarget(this IMotionTarget motiontarget, out rRSLPoint outRslPnt, CmoRobotViewModel robotvm)
        {
            outRslPnt = default(rRSLPoint);

            if (motiontarget == null)
                return false;

            outRslPnt.BaseNo = robotvm.Bases.GetBaseDataNrFromRobotFrameName(motiontarget.BaseName); // create no info will be discarded if taught
            outRslPnt.ToolNo = robotvm.Tools.GetToolDataNrFromRobotFrameName(motiontarget.ToolName); // create no info will be discarded if taught
            outRslPnt.ExternalTCP = motiontarget.ExternalTcp;

            double[] internaljoints = motiontarget.GetAllJointValues();
            // Always 12 long, so every Length check below passes. Copying at most min(length, 12)
            // values lets a short joint array leave zeros instead of being indexed past its end.
            double[] allJoints = new double[12];

            for (int i = 0; i < Math.Min(internaljoints.Length, 12); i++)
                allJoints[i] = internaljoints[i];

            if (allJoints.Length > 0)
                outRslPnt.A1 = allJoints[0];
            if (allJoints.Length > 1)
                outRslPnt.A2 = allJoints[1];
            if (allJoints.Length > 2)
                outRslPnt.A3 = allJoints[2];
            if (allJoints.Length > 3)
                outRslPnt.A4 = allJoints[3];
            if (allJoints.Length > 4)
                outRslPnt.A5 = allJoints[4];
            if (allJoints.Length > 5)
                outRslPnt.A6 = allJoints[5];

            // transformation
            double[] xform = motiontarget.TargetMatrix.GetArray();

            // The first six entries of the matrix array are taken in order as x, y, z, a, b and c
            // of e6pos.
            outRslPnt.e6pos.x = xform[0];
            outRslPnt.e6pos.y = xform[1];
            outRslPnt.e6pos.z = xform[2];
            outRslPnt.e6pos.a = xform[3];
            outRslPnt.e6pos.b = xform[4];
            outRslPnt.e6pos.c = xform[5];

            // A CurrentConfiguration of -1 is treated as having no current configuration, so the
            // nearest one is used instead. Either simulator number is then mapped to the Krc
            // number; for example, simulator 1 gives 6.
            if (motiontarget.CurrentConfiguration == -1)
                outRslPnt.S = GetKrcConfigNrFromLANDALIASimConfigNr(motiontarget.NearestConfiguration);
            else
                outRslPnt.S = GetKrcConfigNrFromLANDALIASimConfigNr(motiontarget.CurrentConfiguration);
            // T is rebuilt from the signs of the target's first six joint values rather than taken
            // from any stored turn.
            outRslPnt.T = GetKRCTurnFromTarget(motiontarget);

            // external joints
            outRslPnt.e6pos.E1 = allJoints[6]; // position in array must match grouping in interface
            outRslPnt.e6pos.E2 = allJoints[7];
            outRslPnt.e6pos.E3 = allJoints[8];
            outRslPnt.e6pos.E4 = allJoints[9];
            outRslPnt.e6pos.E5 = allJoints[10];
            outRslPnt.e6pos.E6 = allJoints[11];

            return true;
        }

        /// <summary>
        /// Converts an rRSLPoint into a MotionTarget, applying its status and turn.
        /// </summary>
        /// <param name="outmotiontarget"></param>
        /// <param name="rslPoint"></param>
        /// <param name="robotvm"></param>
        public static void putRslPointInMotionTarget(this IMotionTarget outmotiontarget, rRSLPoint rslPoint, CmoRobotViewModel robotvm)
        {

            if (outmotiontarget == null)
                return;
            if (robotvm == null)
                return;

            Matrix matconvert = Matrix.Identity;

            // Gathers A1–A6 and then E1–E6 in the same 12-slot order that
            // getRslPointFromMotionTarget reads, so each axis keeps its slot in a round trip.
            double[] xallJoints = new double[12];
            xallJoints[0] = rslPoint.A1;
            xallJoints[1] = rslPoint.A2;
            xallJoints[2] = rslPoint.A3;
            xallJoints[3] = rslPoint.A4;
            xallJoints[4] = rslPoint.A5;
            xallJoints[5] = rslPoint.A6;
            xallJoints[6] = rslPoint.e6pos.E1;
            xallJoints[7] = rslPoint.e6pos.E2;
            xallJoints[8] = rslPoint.e6pos.E3;
            xallJoints[9] = rslPoint.e6pos.E4;
            xallJoints[10] = rslPoint.e6pos.E5;
            xallJoints[11] = rslPoint.e6pos.E6;


            // Starts from the target's own joint array, so values beyond the twelfth stay as they
            // are. A target with fewer than 12 values takes only the leading ones.
            double[] internaljoints = outmotiontarget.GetAllJointValues();

            for (int i = 0; i < Math.Min(internaljoints.Length, 12); i++)
                internaljoints[i] = xallJoints[i];

            // Base number 0 means no base: the name is cleared and the base matrix is reset to
            // identity. Any other number sets only the name, which is looked up from the view
            // model's bases.
            if (rslPoint.BaseNo == 0)
            {
                outmotiontarget.BaseName = "";
                outmotiontarget.BaseMatrix = matconvert;
            }
            else
                outmotiontarget.BaseName = robotvm.Bases.getRobotFrameName(rslPoint.BaseNo);

            // Tool number 0 is handled like base 0, giving an empty name and an identity tool
            // matrix.
            if (rslPoint.ToolNo == 0)
            {
                outmotiontarget.ToolName = "";
                outmotiontarget.ToolMatrix = matconvert;
            }
            else
                outmotiontarget.ToolName = robotvm.Tools.getRobotFrameName(rslPoint.ToolNo);

            outmotiontarget.ExternalTcp = rslPoint.ExternalTCP;

           

            outmotiontarget.SetAllJointValues(internaljoints);  // set axis values to fill Joint Target for turn, may be different from current axis values !
            // Converts the Krc status number S to the simulator numbering; for example, S = 6
            // becomes configuration 1.
            outmotiontarget.CurrentConfiguration = GetLANDALIASimConfigNrFromKrcConfigNr(rslPoint.S);
            // The matrix is built once and kept so that the same value can be assigned again after
            // ApplyTurn.
            Matrix TargetMatrix = new rFrame(rslPoint.e6pos).GetMatrix();
            outmotiontarget.TargetMatrix = TargetMatrix;

            // Moves each rotary internal joint by whole turns so its sign matches the bit it has
            // in T.
            outmotiontarget.ApplyTurn(rslPoint, robotvm.Controller);
            // Because of the possible changes to target due to applying turn, we must also set the config and transformation of the target again
            outmotiontarget.CurrentConfiguration = GetLANDALIASimConfigNrFromKrcConfigNr(rslPoint.S);
            outmotiontarget.TargetMatrix = TargetMatrix;

        }

        
        /// <summary>
        /// Writes values enumerated from rslPoint into the internal joint targets and values
        /// enumerated from rslPoint.e6pos into the external ones, in the order those enumerators
        /// yield them. Each written target is flagged true and keeps its slot's existing joint
        /// type. A null destination or view model leaves the target unchanged.
        /// </summary>
        public static void SetJointTargets(this IRrsMotionTarget destination, rRSLPoint rslPoint, CmoRobotViewModel robotVM)
        {
            if (destination == null)
                return;
            if (robotVM == null)
                return;

            // Working on a copy lets the slots that are not written keep their current targets.
            // The list must hold at least n entries for the indexer below.
            List<RrsJointTarget> jointValues = new List<RrsJointTarget>(destination.InternalJoints);    // copy current joint values
            // With a 7-axis controller n is 6, so the seventh internal joint keeps its current
            // target.
            int n = Math.Min(robotVM.Controller.Joints.Count, 6);
            int index = 0;
            
            foreach(double value in rslPoint)
            {
                // Stops after n values. If the enumeration yields fewer, the remaining slots keep
                // their copied targets.
                if (index >= n)
                    break;
                jointValues[index] = new RrsJointTarget(true, value, jointValues[index].TypeOfJoint);
                index++;
            }
            destination.SetInternalJoints(jointValues);

            
            // Same pattern for external joints, capped at six and at the controller's external
            // joint count. With 2 external joints, only the first two enumerated e6pos values are
            // used.
            List<RrsJointTarget> externalJointValues = new List<RrsJointTarget>(destination.ExternalJoints);    // copy current joint values
            int e = Math.Min(robotVM.Controller.ExternalJoints.Count, 6);
            index = 0;

            foreach (double value in rslPoint.e6pos)
            {
                if (index >= e)
                    break;
                externalJointValues[index] = new RrsJointTarget(true, value, externalJointValues[index].TypeOfJoint);
                index++;
            }
            destination.SetExternalJoints(externalJointValues);


        }
        /// <summary>
        /// Works like putRslPointInMotionTarget but leaves out S and T. Joints, base, tool,
        /// external TCP and target matrix are set, while no configuration or turn is applied. Base
        /// or tool number 0 clears that name and resets its matrix to identity.
        /// </summary>
        public static void putRslPointInMotionTargetNoStatusTurn(this IMotionTarget outmotiontarget, rRSLPoint rslPoint, CmoRobotViewModel robotvm)
        {

            if (outmotiontarget == null)
                return;
            if (robotvm == null)
                return;

            Matrix matconvert = Matrix.Identity;

            double[] xallJoints = new double[12];
            xallJoints[0] = rslPoint.A1;
            xallJoints[1] = rslPoint.A2;
            xallJoints[2] = rslPoint.A3;
            xallJoints[3] = rslPoint.A4;
            xallJoints[4] = rslPoint.A5;
            xallJoints[5] = rslPoint.A6;
            xallJoints[6] = rslPoint.e6pos.E1;
            xallJoints[7] = rslPoint.e6pos.E2;
            xallJoints[8] = rslPoint.e6pos.E3;
            xallJoints[9] = rslPoint.e6pos.E4;
            xallJoints[10] = rslPoint.e6pos.E5;
            xallJoints[11] = rslPoint.e6pos.E6;

            int numberOfControllerJoints = robotvm.Controller.Joints.Count;
            int numberOfControllerExternalJoints = robotvm.Controller.ExternalJoints.Count;

            double[] internaljoints = outmotiontarget.GetAllJointValues();

            // Slots past the twelfth keep the target's current values, and a shorter target takes
            // only the leading entries.
            for (int i = 0; i < Math.Min(internaljoints.Length, 12); i++)
                internaljoints[i] = xallJoints[i];

            if (rslPoint.BaseNo == 0)
            {
                outmotiontarget.BaseName = "";
                outmotiontarget.BaseMatrix = matconvert;
            }
            else
                outmotiontarget.BaseName = robotvm.Bases.getRobotFrameName(rslPoint.BaseNo);

            if (rslPoint.ToolNo == 0)
            {
                outmotiontarget.ToolName = "";
                outmotiontarget.ToolMatrix = matconvert;
            }
            else
                outmotiontarget.ToolName = robotvm.Tools.getRobotFrameName(rslPoint.ToolNo);


            
            outmotiontarget.ExternalTcp = rslPoint.ExternalTCP;

            outmotiontarget.SetAllJointValues(internaljoints);  // set axis values to fill Joint Target for turn, may be different from current axis values

           
            Matrix TargetMatrix = new rFrame(rslPoint.e6pos).GetMatrix();
            // The matrix is assigned after the joints, the same order putRslPointInMotionTarget
            // uses before its turn step.
            outmotiontarget.TargetMatrix = TargetMatrix;

        }
        #endregion

        /// <summary>
        /// Avoids unnecessary rotation if target has one more full turn.
        /// </summary>
        /// <param name="ms_mtar"></param>
        public static void setClosestJoints(this IMotionTarget ms_mtar, double[] oldjoints, CmoRobotViewModel robot, bool nonEndlessAxes = false)
        {
            if (robot == null)
                return;
            if (ms_mtar == null)
                return;

            // Records whether any value moved, so the target is rewritten only when something
            // changed.
            bool settarg = false;
            double[] tgtjvals = ms_mtar.GetAllJointValues();
            // Visits only joints present in both the target and the view model's joint list.
            // oldjoints must have at least that many entries.
            for (int i = 0; i < Math.Min(tgtjvals.Length, robot.Joints.Count); i++)
            {
                RobotJointViewModel joint = robot.Joints[i];

                if (joint.Joint.Type == JointType.Rotate)
                {
                    // A rotary joint is adjusted only when nonEndlessAxes is set or when its range
                    // MaxValue minus MinValue is at least 10000 degrees.
                    if (nonEndlessAxes || !(joint.Joint.MaxValue - joint.Joint.MinValue < 10000.0))
                    {
                        double minbound = robot.Joints[i].Min;
                        double maxbound = robot.Joints[i].Max;

                        // Steps the target down by full turns while it is more than 180 degrees
                        // above the old value and the step stays at or above Min. Example: old 10,
                        // target 350 and Min -360 give 340 > 180 and -10 >= -360, so the target
                        // becomes -10. The next test, -10 - 10 = -20, stops the loop.
                        while (tgtjvals[i] - oldjoints[i] > 180.0 && tgtjvals[i] - 360.0 >= minbound)
                        {
                            tgtjvals[i] -= 360.0;
                            settarg = true;
                        }
                        // Mirror case: steps up while the target is more than 180 degrees below
                        // the old value and the result stays at or below Max. For example, old 170
                        // and target -170 with Max 360 become 190.
                        while (tgtjvals[i] - oldjoints[i] < -180.0 && tgtjvals[i] + 360.0 <= maxbound)
                        {
                            tgtjvals[i] += 360.0;
                            settarg = true;
                        }
                    }
                }
            }
            if (settarg)
            {
                // The matrix is saved before the joints are set and assigned again afterwards, so
                // the target ends with its original matrix alongside the new joint values.
                Matrix tm = ms_mtar.TargetMatrix;
                ms_mtar.SetAllJointValues(tgtjvals);
                ms_mtar.TargetMatrix = tm;
            }
        }

        public static int GetJointTurn(double jointvalue)
        {
            // Gives the number of whole turns the value lies away from the band -180 to 180, with
            // the lower bound included. 179 gives 0, 190 gives floor(370 / 360) = 1, -180 gives 0,
            // and -190 gives floor(-10 / 360) = -1.
            return (int)Math.Floor((jointvalue + 180.0) / 360.0);
        }

        /// <summary>
        /// returns the KRC Turn Nr from the current joint configuration (Targetname not taken into account). Could make a choice between A3 and A5.
        /// </summary>
        /// <param name="motiontarget"></param>
        /// <returns></returns>
        public static int GetKRCTurnFromTarget(this IMotionTarget motiontarget)
        {
            if (motiontarget == null)
                return 0;

            int krctn = 0;
            int exponent = 1;
            double[] jointvalues = motiontarget.GetAllJointValues();

            // Bit i is set when joint i is negative, and zero counts as positive. Joints [10, -20,
            // 30, -5, 0, -90] give 2 + 8 + 32 = 42. Only the first six values are examined, so
            // external joints never add bits.
            for (int i = 0; i < Math.Min(6, jointvalues.Length); i++)
            {
                if (jointvalues[i] < 0)
                    krctn = krctn | exponent;

                exponent *= 2;
            }

            return krctn;

        }

        /// <summary>
        /// Applies the KRC TurnNumber to a motiontarget
        /// </summary>
        /// <param name="target"></param>
        /// <param name="rslPoint"></param>
        /// <param name="controller"></param>
        public static void ApplyTurn(this IMotionTarget target, rRSLPoint rslPoint, IRobotController controller)
        {
            int t = rslPoint.T;
            double[] jvals = target.GetAllJointValues();
            int numValues = jvals.Length;
            //	first specify the joint at each index (since we do not need OrderedJoints)

            IJoint[] indexjoints = new IJoint[numValues];
            // Pairs each position of the joint array with a controller joint, internal ones first
            // and then external ones, and stops when the array is full. Positions with no
            // controller joint stay null.
            int index = 0;
            foreach (var j in controller.Joints)
            {
                if (index < numValues)
                {
                    indexjoints[index] = j;
                    index++;
                }
            }
            foreach (var j in controller.ExternalJoints)
            {
                if (index < numValues)
                {
                    indexjoints[index] = j;
                    index++;
                }
            }

            int exponent = 1;

            // Visits only the internal joints. exponent doubles on every step, rotary or not, so
            // bit k always belongs to joint k. A non-rotary joint keeps its value and its bit is
            // ignored.
            for (index = 0; index < Math.Min(controller.Joints.Count, numValues); exponent *= 2, index++)
            {
                if (indexjoints[index].Type == JointType.Rotate)
                {
                    // With the bit set, the value is brought into the range -360 up to but not
                    // including 0: 30 becomes -330 and -400 becomes -40. With the bit clear, it is
                    // brought into 0 up to but not including 360: -30 becomes 330 and 400 becomes
                    // 40. Joint limits play no part here.
                    if ((exponent & t) == exponent)
                    {
                        // should be negative
                        while (jvals[index] < -360)
                            jvals[index] += 360;

                        while (jvals[index] >= 0)
                            jvals[index] -= 360;

                    }
                    else
                    {
                        // should be positive
                        while (jvals[index] >= 360)
                            jvals[index] -= 360;

                        while (jvals[index] < 0)
                            jvals[index] += 360;

                    }
                }
            }
            // All values are written back together, including the external ones, which were read
            // and left unchanged.
            target.SetAllJointValues(jvals);

        }

        /// <summary>
        /// Applies Turn, making sure that the result remains within joint limits
        /// </summary>
        /// <param name="target"></param>
        /// <param name="rslPoint"></param>
        /// <param name="controller"></param>
        public static void ApplyTurnWithinLimits(this IMotionTarget target, rRSLPoint rslPoint, IRobotController controller)
        {
            // Uses the same pairing and normalization as ApplyTurn, plus a limit check that can
            // move a value one turn back across zero.
            int t = rslPoint.T;
            double[] jvals = target.GetAllJointValues();
            int numValues = jvals.Length;
            //	first specify the joint at each index (since we do not need OrderedJoints)

            IJoint[] indexjoints = new IJoint[numValues];
            int index = 0;
            foreach (var j in controller.Joints)
            {
                if (index < numValues)
                {
                    indexjoints[index] = j;
                    index++;
                }
            }
            foreach (var j in controller.ExternalJoints)    // should not have any effect since turn bits are no more than 6, with added up to 4
            {
                if (index < numValues)
                {
                    indexjoints[index] = j;
                    index++;
                }
            }

            int exponent = 1;
            // ol is a two-degree allowance. A result may cross zero against its turn bit by up to
            // 2 degrees when that brings it back inside the joint limits.
            double ol = 2.0;


            for (index = 0; index < Math.Min(controller.Joints.Count, numValues); exponent *= 2, index++)
            {
                if (indexjoints[index].Type == JointType.Rotate)
                {
                    if ((exponent & t) == exponent)
                    {
                        // should be negative
                        while (jvals[index] < -360)
                            jvals[index] += 360;

                        while (jvals[index] >= 0)
                            jvals[index] -= 360;

                        // After normalizing to negative, a value below MinValue moves up one turn
                        // only if it then lands at 2 or less. For example, -359 with MinValue -350
                        // becomes 1, while -300 with MinValue -250 would give 60, so it stays
                        // -300.
                        if (jvals[index] < indexjoints[index].MinValue && jvals[index] + 360 <= ol)
                            jvals[index] += 360;

                    }
                    else
                    {
                        // should be positive
                        while (jvals[index] >= 360)
                            jvals[index] -= 360;

                        while (jvals[index] < 0)
                            jvals[index] += 360;

                        // In the positive case, a value above MaxValue moves down one turn only if
                        // the result is -2 or more. For example, 359 with MaxValue 350 becomes -1,
                        // while 300 with MaxValue 250 stays 300.
                        if (jvals[index] > indexjoints[index].MaxValue && jvals[index] - 360 >= -ol)
                            jvals[index] -= 360;

                    }
                }
            }
            target.SetAllJointValues(jvals);
        }

        /// <summary>
        /// Applies the the rRSLPoint's turn bits. The result is selected between values nearest the current one
        /// and those within the limits of the maximum turn bits.
        /// Joints without turn bits are not changed.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="rslPoint"></param>
        /// <param name="controller"></param>
        public static void ApplyJointTurnsWithinLimits(this IRrsMotionTarget target, rRSLPoint rslPoint, IRobotController controller)
        {
            // the four turn bits in the rRSLPoint refer to internal joints only
            int t = rslPoint.T;

            // A small state machine runs the same body twice, first on the internal joint targets
            // and then on the external ones, and stops at Done.
            InternalExternalJointOperationState state = InternalExternalJointOperationState.Internal;

            while(state != InternalExternalJointOperationState.Done)
            {
                // Each pass pairs the target's joint collection with the controller's matching
                // joint list.
                var jointTargetCollection = state == InternalExternalJointOperationState.Internal ? target.InternalJoints : target.ExternalJoints;
                int numberOfJointTargets = jointTargetCollection.Count;
                var jointList = state == InternalExternalJointOperationState.Internal ? controller.Joints : controller.ExternalJoints;
                // Extra controller joints are cut off with Take so the indices line up. More joint
                // targets than joints throws InvalidOperationException; in the external pass, the
                // internal joints have already been set by that point.
                if (numberOfJointTargets < jointList.Count)
                    jointList = jointList.Take(jointTargetCollection.Count).ToList();
                else if (numberOfJointTargets > jointList.Count)
                    throw new InvalidOperationException("Cannot have more joint targets than joints");
                // Works on the AbsoluteValue of each joint target.
                var jvals = new List<double>(jointTargetCollection.Select((RrsJointTarget it) => it.AbsoluteValue));
                int exponent = 1;
                double ol = 2.0; // for outside limit


                for (int index = 0; index < numberOfJointTargets; ++index)
                {
                    // Turn bits act only in the internal pass and only on rotary joints, with the
                    // same normalization and 2-degree allowance as ApplyTurnWithinLimits. For
                    // example, a set bit turns 30 into -330, which stays there when MinValue is
                    // -350.
                    if (state == InternalExternalJointOperationState.Internal && jointList[index].Type == JointType.Rotate)
                    {
                        if ((exponent & t) == exponent)
                        {
                            // should be negative
                            while (jvals[index] < -360)
                                jvals[index] += 360;

                            while (jvals[index] >= 0)
                                jvals[index] -= 360;

                            if (jvals[index] < jointList[index].MinValue && jvals[index] + 360 <= ol)
                                jvals[index] += 360;

                        }
                        else
                        {
                            // should be positive
                            while (jvals[index] >= 360)
                                jvals[index] -= 360;

                            while (jvals[index] < 0)
                                jvals[index] += 360;

                            if (jvals[index] > jointList[index].MaxValue && jvals[index] - 360 >= -ol)
                                jvals[index] -= 360;

                        }

                    }
                    // Doubling on every index, outside the rotary test, keeps bit k tied to joint
                    // k.
                    exponent *= 2;
                }
                var newTargets = new List<RrsJointTarget>(numberOfJointTargets);
                // Builds the new targets from the old collection with the adjusted numbers. In the
                // external pass no step changes jvals, so the values carry over unchanged.
                RrsExtensions.CopyFrom(newTargets, jointTargetCollection, jvals);
                // Each pass writes its collection and then advances the state, from Internal to
                // External and from External to Done.
                switch(state)
                {
                    case InternalExternalJointOperationState.Internal:
                        target.SetInternalJoints(newTargets);
                        state = InternalExternalJointOperationState.External;
                        break;
                    case InternalExternalJointOperationState.External:
                        target.SetExternalJoints(newTargets);
                        state = InternalExternalJointOperationState.Done;
                        break;
                }
            }
        }
        /// <summary>
        /// Return A copy of rRSL point corrected for turn, if it was not defined correctly.
        /// </summary>

        public static rRSLPoint FixTurn(this rRSLPoint rslPoint, CmoRobotViewModel robot)
        {
            // Loads the point into a temporary target with putRslPointInMotionTarget, which
            // already applies the turn bits. A1–A6 are then normalized again against the full
            // joint limits, and T is rebuilt from where each value ends up. The temporary target
            // is disposed on return.
            int t = rslPoint.T;
            using (IMotionTarget target = robot.Controller.CreateTarget())
            {
                target.putRslPointInMotionTarget(rslPoint, robot); 

                double[] jvals = target.GetAllJointValues();


                // Only the internal controller joints are entered, although the array is sized for
                // every joint value.
                IJoint[] indexjoints = new IJoint[jvals.Length];
                int index = 0;
                foreach (var j in robot.Controller.Joints)
                {
                    indexjoints[index] = j;
                    index++;
                }

                int turnint = 0;
                int exponent = 1;

                // For a set bit, a value below MinValue moves up one turn if it then stays within
                // MaxValue, and the bit is dropped; otherwise the bit is kept. For a clear bit, a
                // value above MaxValue that moves down one turn gets the bit set. Example: bit
                // clear, 350 with limits -300 to 300 becomes -10 and sets the bit.
                for (index = 0; index < Math.Min(robot.Controller.Joints.Count, jvals.Length); exponent *= 2, index++)
                {
                    if (indexjoints[index].Type == JointType.Rotate)
                    {
                        if ((exponent & t) == exponent)
                        {
                            // should be negative
                            while (jvals[index] < -360)
                                jvals[index] += 360;

                            while (jvals[index] >= 0)
                                jvals[index] -= 360;
                            if (jvals[index] < indexjoints[index].MinValue && jvals[index] + 360 <= indexjoints[index].MaxValue)
                                jvals[index] += 360;
                            else
                                turnint += exponent;

                        }
                        else
                        {
                            // should be positive
                            while (jvals[index] >= 360)
                                jvals[index] -= 360;

                            while (jvals[index] < 0)
                                jvals[index] += 360;
                            if (jvals[index] > indexjoints[index].MaxValue && jvals[index] - 360 >= indexjoints[index].MinValue)
                            {
                                jvals[index] -= 360;
                                turnint += exponent;
                            }
                        }
                    }
                }
                // Only A1–A6 are written back; the external values, pose, S and other fields pass
                // through unchanged.
                if (jvals.Length > 0)
                    rslPoint.A1 = jvals[0];
                if (jvals.Length > 1)
                    rslPoint.A2 = jvals[1];
                if (jvals.Length > 2)
                    rslPoint.A3 = jvals[2];
                if (jvals.Length > 3)
                    rslPoint.A4 = jvals[3];
                if (jvals.Length > 4)
                    rslPoint.A5 = jvals[4];
                if (jvals.Length > 5)
                    rslPoint.A6 = jvals[5];
                // T now reflects the sign each rotary joint ended with. Joints that are not rotary
                // have their bits cleared.
                rslPoint.T = turnint;
                return rslPoint;
            }
        }
        /// <summary>
        /// Maps a three-character configuration string to the simulator numbering, and unknown
        /// strings give 0. The table gives the same result as reading the string as a Krc number
        /// and passing it through GetLANDALIASimConfigNrFromKrcConfigNr; for example, "110" is Krc
        /// 6 and simulator 1.
        /// </summary>
        public static int GetKUKAsimConfigNrFromConfigName(string configName)
        {
            switch (configName)
            {
                case "010":
                    return 0;
                case "110":
                    return 1;
                case "000":
                    return 2;
                case "100":
                    return 3;
                case "011":
                    return 4;
                case "111":
                    return 5;
                case "001":
                    return 6;
                case "101":
                    return 7;
                default:
                    return 0;
            }

        }
        /// <summary>
        /// Reads the string as a three-bit binary number, so "101" gives 5. Any other string, null
        /// included, falls back to 2.
        /// </summary>
        public static int GetKrcConfigNrFromConfigName(string configName)
        {
            switch (configName)
            {
                case "000":
                    return 0;
                case "001":
                    return 1;
                case "010":
                    return 2;
                case "011":
                    return 3;
                case "100":
                    return 4;
                case "101":
                    return 5;
                case "110":
                    return 6;
                case "111":
                    return 7;
                default:
                    return 2;
            }

        }

        /// <summary>
        /// Inverse of GetKrcConfigNrFromConfigName for 0 to 7. Any other number, negatives
        /// included, gives "010", the string for the fallback value 2.
        /// </summary>
        public static string GetConfigNameFromKrcConfigNr(int krcConfigNr)
        {
            switch (krcConfigNr)
            {
                case 0:
                    return "000";
                case 1:
                    return "001";
                case 2:
                    return "010";
                case 3:
                    return "011";
                case 4:
                    return "100";
                case 5:
                    return "101";
                case 6:
                    return "110";
                case 7:
                    return "111";
                default:
                    return "010";
            }

        }

        /// <summary>
        /// Permutes Krc numbers into simulator numbers by swapping 0 and 2, 1 and 6, 3 and 4, and 5
        /// and 7. The table is therefore its own inverse and matches
        /// GetKrcConfigNrFromLANDALIASimConfigNr. Out-of-range input gives 0.
        /// </summary>
        public static int GetLANDALIASimConfigNrFromKrcConfigNr(int krcConfigNr)
        {
            switch(krcConfigNr)
            {
                case 0: return 2;
                case 1: return 6;
                case 2: return 0;
                case 3: return 4;
                case 4: return 3;
                case 5: return 7;
                case 6: return 1;
                case 7: return 5;
                default: return 0;
            }
        }

        /// <summary>
        /// Reverse mapping with the same pairs. Out-of-range input, such as -1, gives 2, which is
        /// the Krc number that simulator 0 maps to, so the two fallbacks agree.
        /// </summary>
        public static int GetKrcConfigNrFromLANDALIASimConfigNr(int LANDALIASimConfigNr)
        {
            switch (LANDALIASimConfigNr)
            {
                case 0: return 2;
                case 1: return 6;
                case 2: return 0;
                case 3: return 4;
                case 4: return 3;
                case 5: return 7;
                case 6: return 1;
                case 7: return 5;
                default: return 2;
            }
        }

        /// <summary>
        /// Reads the frame's "Configuration" property as a string and converts it, and a frame
        /// without that property gives 2. A property value that is not a string makes the cast
        /// throw.
        /// </summary>
        public static int GetKrcConfigNr(this IPositionFrame pos)
        {
            IProperty config = pos.GetProperty("Configuration");
            if (config != null)
            {
                return GetKrcConfigNrFromConfigName((string)config.Value);
            }

            return 2;    // something wrong
        }

        /// <summary>
        /// Writes the bit string for krcConfigNr into the "Configuration" property and does nothing
        /// when the frame lacks it. Numbers outside 0–7 are written as "010".
        /// </summary>
        public static void SetKrcConfigNr(this IPositionFrame pos, int krcConfigNr)
        {
            IProperty config = pos.GetProperty("Configuration");
            if (config != null)
                config.Value = GetConfigNameFromKrcConfigNr(krcConfigNr);
        }

      
        // Free functions to convert between rRslPoint and IPosition

        public static void FillFromPositionFrame(this IMotionTarget mt, IPositionFrame pos, IPositionStatement statement)
        {
            // Base and tool are taken from the statement by name, and a missing one clears the
            // name.
            if (pos == null || mt == null)
                return;

            if (statement.Base != null)
                mt.BaseName = statement.Base.Name;
            else
                mt.BaseName = "";

            if (statement.Tool != null)
                mt.ToolName = statement.Tool.Name;
            else
                mt.ToolName = "";



            double[] internaljoints = mt.GetAllJointValues();
            var jointValues = pos.JointValues;
            // Fills every slot of the target's joint array, using the frame's values where it has
            // them and 0 where it runs short. A frame with 6 values on an 8-value target therefore
            // leaves the last two at 0.
            for(int i = 0; i < internaljoints.Length; i++)
            {
                if (i < jointValues.Count)
                    internaljoints[i] = jointValues[i];
                else
                    internaljoints[i] = 0; // should not happen but can be fixed up by MotionTargetXYZABC.CreateAvoidingOutOfBounds

            }

            // The joints are set before TargetMatrix, so the frame's transformation is the last
            // thing assigned.
            mt.SetAllJointValues(internaljoints);
            mt.TargetMatrix = pos.TransformationInReference;
        }

        /// <summary>
        /// Copies transformation, joints, configuration and status from a motion target into a
        /// frame. A null argument leaves the frame unchanged.
        /// </summary>
        public static void FillFromMotionTarget(this IPositionFrame pos, IMotionTarget mt)
        {
            if (pos == null || mt == null)
                return;

            pos.TransformationInReference = mt.TargetMatrix;
            pos.SetJoints(mt.GetAllJointValues());

            // The nested if/else sits under the property check, so nothing is written when the
            // frame has no "Configuration" property. Otherwise the simulator configuration (the
            // nearest one when current is -1) becomes Krc and then its bit string; for example,
            // simulator 3 gives Krc 4 and "100".
            IProperty config = pos.GetProperty("Configuration");
            if (config != null)
                if (mt.CurrentConfiguration == -1)
                    config.Value = GetConfigNameFromKrcConfigNr(GetKrcConfigNrFromLANDALIASimConfigNr(mt.NearestConfiguration));
                else
                    config.Value = GetConfigNameFromKrcConfigNr(GetKrcConfigNrFromLANDALIASimConfigNr(mt.CurrentConfiguration));

            pos.Status = mt.Status;
        }

        /// <summary>
        /// Writes an rRSLPoint into a frame. A1–A6 are first shifted by one turn to agree with
        /// their T bits, E1–E6 go into slots 6–11, and then the pose and S are applied. The joints
        /// and transformation are written twice in a fixed order, so the point's transformation is
        /// the last value set.
        /// </summary>
        public static void FillFromRslPoint(this IPositionFrame pos, rRSLPoint rslPoint)
        {
            if (pos == null)
                return;

            double[] internaljoints = new double[6];
            Matrix tmtar = Matrix.Identity;

            double[] xallJoints = new double[12];
            // The values 1, 2, 4, 8, 0x10 and 0x20 select the T bit of A1 to A6. With T = 2 and A2
            // = 40, A2 becomes -320.
            xallJoints[0] = CorrectAxisValueForTurn(rslPoint.A1, rslPoint.T, 1);
            xallJoints[1] = CorrectAxisValueForTurn(rslPoint.A2, rslPoint.T, 2);
            xallJoints[2] = CorrectAxisValueForTurn(rslPoint.A3, rslPoint.T, 4);
            xallJoints[3] = CorrectAxisValueForTurn(rslPoint.A4, rslPoint.T, 8);
            xallJoints[4] = CorrectAxisValueForTurn(rslPoint.A5, rslPoint.T, 0x10);
            xallJoints[5] = CorrectAxisValueForTurn(rslPoint.A6, rslPoint.T, 0x20);
            xallJoints[6] = rslPoint.e6pos.E1;
            xallJoints[7] = rslPoint.e6pos.E2;
            xallJoints[8] = rslPoint.e6pos.E3;
            xallJoints[9] = rslPoint.e6pos.E4;
            xallJoints[10] = rslPoint.e6pos.E5;
            xallJoints[11] = rslPoint.e6pos.E6;


            // first, initialize matrix
            pos.SetJoints(pos.JointValues);
            // The frame's current joint array is the starting point, so slots beyond the twelfth
            // keep their values. A frame with fewer than 12 joints takes only the leading ones.
            var jointArr = new double[pos.JointValues.Count];
            pos.JointValues.CopyTo(jointArr, 0);

            for (int i = 0; i < Math.Min(jointArr.Length, 12); i++)
                jointArr[i] = xallJoints[i];

            pos.SetJoints(jointArr);

            // The transformation is set after the joints and before the configuration.
            pos.TransformationInReference = new rFrame(rslPoint.e6pos).GetMatrix();

            // The configuration string is set only after the joints and transformation are in
            // place.
            pos.SetKrcConfigNr(rslPoint.S);

            // again, initialize matrix
            pos.JointValues.CopyTo(jointArr, 0);
            // jointArr has just been refilled from the frame, so this writes back what the frame
            // now holds. The transformation that follows leaves the point's pose as the last one
            // set.
            pos.SetJoints(jointArr);
            pos.TransformationInReference = new rFrame(rslPoint.e6pos).GetMatrix();
            var s = pos.Status;    // otherwise we get an error, the OK button is not clickable etc ??

        }

        /// <summary>
        /// Fills Any PositionFrame from an existing one.
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="OriginalPos"></param>
        public static void FillFromPositionFrame(this IPositionFrame pos, IPositionFrame OriginalPos)
        {
            // Copies joints, transformation, status and, when both frames have it, the
            // "Configuration" value from OriginalPos. Only pos is tested for null, so OriginalPos
            // must be given.
            if (pos == null)
                return;

            pos.SetJoints(OriginalPos.JointValues);

            pos.TransformationInReference = OriginalPos.TransformationInReference;

            IProperty config = pos.GetProperty("Configuration");
            IProperty OriginalPosconfig = OriginalPos.GetProperty("Configuration");
            if (config != null && OriginalPosconfig != null)
                config.Value = OriginalPosconfig.Value;

            pos.Status = OriginalPos.Status;

        }


        /// <summary>
        /// index is the T bit mask for one axis. A non-negative value with its bit set loses one
        /// turn, and a negative value with its bit clear gains one. Only a single 360-degree step
        /// is taken: 30 with the bit set gives -330, while -400 with the bit clear gives -40, still
        /// negative.
        /// </summary>
        private static double CorrectAxisValueForTurn(double oldJointValue, int turn, int index)
        {
            if (oldJointValue >= 0 && (turn & index) == index)
                return oldJointValue = oldJointValue - 360;
            if (oldJointValue < 0 && (turn & index) == 0)
                return oldJointValue = oldJointValue + 360;
            return oldJointValue;
        }

        /// <summary>
        /// Frame version of GetKRCTurnFromTarget: bit i is set for each of the first six joint
        /// values below zero, and a null frame gives 0.
        /// </summary>
        public static int GetKrcTurnFromJoints(this IPositionFrame pos)
        {
            if (pos == null)
                return 0;

            int krctn = 0;
            int exponent = 1;

            for (int i = 0; i < Math.Min(6, pos.JointValues.Count); i++)
            {
                if (pos.JointValues[i] < 0)
                    krctn = krctn | exponent;

                exponent *= 2;
            }

            return krctn;

        }


        /// <summary>
        /// Chooses a joint solution for rslPoint close to referencepoint by searching wrist
        /// alternatives for A4, A5 and A6 and scoring each with turnScore. The winner is written
        /// back with T and S rebuilt. A1–A3 are only folded into the joint limits. Fewer than six
        /// entries in JointData leave the point unchanged.
        /// </summary>
        public static void ChangeTurnClosest2(ref rRSLPoint rslPoint, rRSLPoint referencepoint, ObservableCollection<RobotJointViewModel> JointData, double restAngle)
        {
            double[] oldjoints = new double[6];
            double[] newjoints = new double[6];
            double[] testjoints = new double[6];
            if (JointData.Count < 6)
                return;

            oldjoints[0] = referencepoint.A1;
            oldjoints[1] = referencepoint.A2;
            oldjoints[2] = referencepoint.A3;
            oldjoints[3] = referencepoint.A4;
            oldjoints[4] = referencepoint.A5;
            oldjoints[5] = referencepoint.A6;


            newjoints[0] = rslPoint.A1;
            newjoints[1] = rslPoint.A2;
            newjoints[2] = rslPoint.A3;
            newjoints[3] = rslPoint.A4;
            newjoints[4] = rslPoint.A5;
            newjoints[5] = rslPoint.A6;

            double scorebest = 1e10, score;
            double[] bestjoints = new double[6];

            // Folds each of the six values toward [Min, Max] by whole turns. For example, 400 with
            // Max 360 becomes 40.
            for (int i = 0; i < 6; i++)
            {
                while (newjoints[i] < JointData[i].Min)
                    newjoints[i] += 360;

                while (newjoints[i] > JointData[i].Max)
                    newjoints[i] -= 360;
            }
            // First family: A5 is kept as is, and the values at indices 3 and 5 are each shifted
            // by -360, 0 or +360, giving nine candidates.
            for (int I5turn = -1; I5turn <= 1; I5turn++)
            {

                for (int I6turn = -1; I6turn <= 1; I6turn++)
                {//The space of configuration with the I6 adn I5 changed is exploited
                    Array.Copy(newjoints, testjoints, 6);
                    testjoints[3] += I5turn * 360.0;// I'm not sure I6 will turn as well with that approch
                    testjoints[5] += I6turn * 360.0;
                    score = turnScore(oldjoints, testjoints, JointData, restAngle);
                    if (score < scorebest)
                    {
                        Array.Copy(testjoints, bestjoints, 6);
                        scorebest = score;
                    }
                }
            }

            // Second family: A5 is negated, and the values at indices 3 and 5 are shifted by -540,
            // -180, 180 or 540 (turn count times 360 plus 180), giving sixteen candidates. Only a
            // strictly lower score replaces the best, so on a tie the earlier candidate wins.
            for (int I5turn = -2; I5turn <= 1; I5turn++)
            {
                for (int I6turn = -2; I6turn <= 1; I6turn++)
                {//The space for configuration with a negatif angle for joint 5 is explored
                    Array.Copy(newjoints, testjoints, 6);
                    testjoints[4] = -testjoints[4];// Here it was not quite clear, but the angles that give you the same position are opposite for teh wrist
                    testjoints[3] += I5turn * 360.0 + 180.0;// Theni t wa niot clear if it is one continuum or two pieces of joints
                    testjoints[5] += I6turn * 360.0 + 180.0;
                    score = turnScore(oldjoints, testjoints, JointData, restAngle);
                    if (score < scorebest)
                    {
                        Array.Copy(testjoints, bestjoints, 6);
                        scorebest = score;
                    }
                }
            }
            // S keeps its two low bits and gets 4 added unless the chosen A5 lies in [0, 180). For
            // example, S = 6 with A5 = -30 gives 2 + 4 = 6, and with A5 = 30 it gives 2.
            int krcConfNr = rslPoint.S & 0x03;
            if (!(bestjoints[4] >= 0 && bestjoints[4] < 180))
                krcConfNr += 4;

            int p = 1;
            int hexTurn = 0;

            // T gets bit j for each negative joint among all six, the same rule
            // GetKRCTurnFromTarget uses.
            for (int j = 0; j < 6; j++)
            {
                if (bestjoints[j] < 0)
                    hexTurn += p;

                p *= 2;
            }

            rslPoint.A1 = bestjoints[0];
            rslPoint.A2 = bestjoints[1];
            rslPoint.A3 = bestjoints[2];
            rslPoint.A4 = bestjoints[3];
            rslPoint.A5 = bestjoints[4];
            rslPoint.A6 = bestjoints[5];
            rslPoint.T = hexTurn;
            rslPoint.S = krcConfNr;
        }
        /// <summary>
        /// Scores a candidate against the reference, and lower is better. Any value outside its
        /// joint's limits gives double.MaxValue. If A4 + A6 lies more than 360 degrees from
        /// restAngle, 1e6 is added. The rest sums the moves of A4, A5 and A6, the distance of A4 +
        /// A6 from restAngle, and half the sizes of A4 and A6. Example: reference (0, 30, 0),
        /// candidate (10, 30, -10) and restAngle 0 give 10 + 0 + 10 + 0 + 5 + 5 = 30.
        /// </summary>
        private static double turnScore(double[] refp, double[] testp, ObservableCollection<RobotJointViewModel> JointData, double restAngle)
        {

            double score = 0.0;
            //Any configuration the overpass the bounds does not woth evaluation
            for (int k = 0; k < 6; k++)
            {
                if ((JointData[k].Min > testp[k]) || (JointData[k].Max < testp[k]))
                    return double.MaxValue;
            }
            //Deviating far from the rest angle is strongly discouraged
            if (Math.Abs(testp[3] + testp[5] - restAngle) > 360)
                score = 1e6;
            //The most important thing is to not have ortso away to the initial join configuration
            // The configuration where the joint does not move is prefered
            // Angle that apeare surronded by restangle are prefered if they get close
            score += Math.Abs(refp[3] - testp[3]) + Math.Abs(refp[4] - testp[4]) + Math.Abs(refp[5] - testp[5]) + Math.Abs(testp[3] + testp[5] - restAngle) + Math.Abs(testp[3] / 2.0) + Math.Abs(testp[5] / 2.0);
            return score;
        }

        /// <summary>
        /// Prints one tab-separated line with the target pose, every joint value, the motion type,
        /// the joint-values flag, and the base and tool names with their poses. InvariantCulture
        /// keeps the decimal point fixed regardless of the machine's locale.
        /// </summary>
        public static void PrintMotionTarget(IMessages msg, string name, IMotionTarget target)
        {
            var culture = CultureInfo.InvariantCulture;

            double[] m_arr = target.TargetMatrix.GetArray();
            double[] m_base = target.BaseMatrix.GetArray();
            double[] m_tool = target.ToolMatrix.GetArray();

            double[] jointValues = target.GetAllJointValues();

            string msgText = name +
                             " \tX: " + m_arr[0].ToString(culture) +
                             "\tY: " + m_arr[1].ToString(culture) +
                             "\tZ: " + m_arr[2].ToString(culture) +
                             "\tA: " + m_arr[3].ToString(culture) +
                             "\tB: " + m_arr[4].ToString(culture) +
                             "\tC: " + m_arr[5].ToString(culture);
            for (int i = 0; i < jointValues.Length; ++i)
                msgText += "\tJ" + i.ToString(culture) + ": " + jointValues[i].ToString(culture);

            msgText += "\ttype: " + target.MotionType.ToString();
            msgText += "\tuJv: " + target.UseJointValues.ToString(culture);
            msgText += "\tbase: " + target.BaseName + "\tBX: " + m_base[0].ToString(culture) +
                         "\tBY: " + m_base[1].ToString(culture) +
                         "\tBZ: " + m_base[2].ToString(culture) +
                         "\tBA: " + m_base[3].ToString(culture) +
                         "\tBB: " + m_base[4].ToString(culture) +
                         "\tBC: " + m_base[5].ToString(culture);
            msgText += "\ttool: " + target.ToolName + "\tTX: " + m_tool[0].ToString(culture) +
                         "\tTY: " + m_tool[1].ToString(culture) +
                         "\tTZ: " + m_tool[2].ToString(culture) +
                         "\tTA: " + m_tool[3].ToString(culture) +
                         "\tTB: " + m_tool[4].ToString(culture) +
                         "\tTC: " + m_tool[5].ToString(culture);

            msg.PrintMsg(msgText);
        }



        /// <summary>
        /// Looks up the window manager from Caliburn.Micro's IoC container, finds the dock panel
        /// with id "VcPropertyEditor" and makes it visible. If the manager or the panel is missing,
        /// nothing happens.
        /// </summary>
        public static void ShowPropertiesWindow()
        {
            var manager = IoC.Get<IDockAwareWindowManager>();
            if (manager is null)
                return;

            var vcPropertyEditor = manager.DockPanels.FirstOrDefault(x => x.PanelId == "VcPropertyEditor");
            if (vcPropertyEditor is null)
                return;

            manager.SetScreenVisibility(vcPropertyEditor, true);
        }

        /// <summary>
        /// Pass markers for ApplyJointTurnsWithinLimits: internal joints, then external joints,
        /// then done.
        /// </summary>
        private enum InternalExternalJointOperationState
        {
            Internal,
            External,
            Done
        }
    }
}
