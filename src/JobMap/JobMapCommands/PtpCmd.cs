/*
 * Represents one joint-interpolated point-to-point move in a job map and carries it through
 * editing, persistence, simulation and menu actions. The move's data lives in named parameters,
 * and the properties below read and write them by name. A run uses one of two paths. One path
 * drives an interpolator on scheduled simulation updates. The other hands the move to the robot's
 * motion controller and waits for its target-reached events. Both paths share the executor and
 * motion fields, which CleanUp resets after a move ends, on reset and on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualComponents.Create3D;
using System.Xml;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Diagnostics;
using NordaVio.Applications.Types;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.ViewModels;
using VisualComponents.Create3D.Rrs;
using VisualComponents.Create3D.Rrs.Kuka;
using Caliburn.Micro;
using VisualComponents.Create3D.Imaging.Rendering;
using System.ComponentModel;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class PtpCmd : ParCmd2Base, IkbTouchupable
    {
        /// <summary>
        /// Keys passed to the base Initialize to register this command's node, image, label, button
        /// file and XML tag.
        /// </summary>
        public const string   C_XMLKEY  = "MotCmd";
        public const string   C_BTNFILE = "applications_ptp.btn";
        public const string   C_IMGKEY  = "imgPTP";
        public const string   C_NODKEY  = "GOTOPT";
        public const string   C_NODTXT  = "PTP";
        public const string C_TOOLTIP   = "TT_COMMAND_PTP";

        /// <summary>
        /// Parameter names used with GetParameterValueByName/SetParameterValueByName; they must
        /// match the parameters the statement defines.
        /// </summary>
        public const string PN_point = "Point";
        public const string PN_VelPtp = "VelPtp";
        public const string PN_Acc = "Acc";
        public const string PN_ApoDist = "ApoDist";
        public const string PN_Continuous = "Continuous";
        public const string PN_PData = "PData";
        public const string PN_CollisionDetectorSet = "CollisionDetectorSet";
        private const double C_TURNCHANGE_TOLERANCE = 0.1;

        #region constructors

        public PtpCmd(CustomStatementBase statement) :
            base(statement)
        {

        }

        public PtpCmd() : base()
        {

        }

        /// <summary>
        /// Counts points already handled by the target-passing ProcessSimulationNode; it is 0 or 1,
        /// and ResetSimulationNode sets it back to 0.
        /// </summary>
        private int m_SimPointIndex = 0;




        /// <summary>
        /// State shared between ProcessSimulationNode(IExecutor) and its update callback: the
        /// moving target, tester, executor, interpolator, the move's duration and the simulation
        /// time it started.
        /// </summary>
        private IMotionTarget       ms_mtar         = null;
        private IMotionTester       ms_mtest        = null;
        private IExecutor           ms_ex           = null;
        private IMotionInterpolator ms_int          = null;
        private double              ms_cyctime      = 0;
        private double              ms_starttime    = 0;

        /* For KUKA.RSS */
        private Queue<int> m_rcsTargetIds = new Queue<int>();

        /// <summary>
        /// Runs once per instance: a repeat call returns true without registering again. The
        /// subscription set up here is undone in Dispose.
        /// </summary>
        public override bool Initialize(JobMapViewModel jobmap)
        {

            if (m_initialized)
            {
                return true;
            }

            base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);

            // Sets the collision-detector property's visibility from the robot's template version
            // and keeps it in step later.
            initKSSDependency();

            // Drops target ids left from an earlier run so TargetReached starts with an empty
            // queue.
            m_rcsTargetIds.Clear();

            return true;
        }

        /// <summary>
        /// Subscribes to changes of the robot's code-generation template property.
        /// </summary>
        private void initKSSDependency()
        {
            var CodeGenTemplatesVersion = Jobmap.Robot.robot.GetProperty("CodeGenTemplatesVersion");
            setCDVisibility(CodeGenTemplatesVersion.Value as string);

            // watch out for changes in codegen templates
            CodeGenTemplatesVersion.PropertyChanged -= CodeGen_PropertyChanged;
            // Removing before adding keeps at most one subscription when this runs again.
            CodeGenTemplatesVersion.PropertyChanged += CodeGen_PropertyChanged;
        }

        /// <summary>
        /// Shows the collision-detector parameter only when the template name starts with the
        /// tested prefix, and hides it otherwise. Returns false when the statement or that
        /// parameter is gone, which the change handler takes as the signal to unsubscribe.
        /// </summary>
        private bool setCDVisibility(string codegentemplatesname)
        {
            if (Statement == null)
            {
                return false;
            }

            var cd = Statement.GetProperty(PN_CollisionDetectorSet);
            if(cd == null)
            {
                return false; // shouldn't happen
            }

            if (codegentemplatesname.StartsWith("KSS 8.5"))
            {
                cd.IsVisible = true;
            }
            else
            {
                cd.IsVisible = false;
            }

            return true; // the property still exists, at least
        }

        /// <summary>
        /// Reacts only to changes of "Value". A false result means the command has lost its
        /// statement, so the handler detaches itself from the property.
        /// </summary>
        private void CodeGen_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var property = sender as IProperty;
            if (e.PropertyName == "Value")
            {
                // find out what changed
                var setOk = setCDVisibility(property.Value as string);
                if (!setOk)
                {
                    // no longer connected - this node has been deleted. Unsubscribe ourselves
                    property.PropertyChanged -= CodeGen_PropertyChanged;
                }

                return;
            }
        }

        /// <summary>
        /// Takes the controller's current state as a new target and disposes it once the point has
        /// been copied out.
        /// </summary>
        public bool InitializeFromCurrentPos(JobMapViewModel jobmap)
        {
            using (IMotionTarget mt = jobmap.Robot.Controller.CreateTarget())
            {
                return InitializeFromMotionTarget(jobmap, mt);
            }
        }

        /// <summary>
        /// Sets the point and the default motion values as one batch. AutoCleanUp is switched on
        /// for the duration and off again afterwards. The velocity, acceleration, approximation
        /// distance and approximation defaults come from the command's button file; where a key is
        /// missing, they fall back to 100, 100, 100 and 0.
        /// </summary>
        public bool InitializeFromRSLPos(JobMapViewModel jobmap, rRSLPoint rslPos, string PointNamex)
        {

            foreach (CParameter p in this.Parameters)
            {
                p.AutoCleanUp = true;
            }

            // Checks the point's base/tool against external settings before the point is stored.
            CheckExternalBaseTool(rslPos);
            // Opens a batched change; MultipleParametersChangeEnd(false) closes it once every
            // value has been set.
            MultipleParametersChangeStart();

            RslPoint = rslPos;
            var IF_OPTIONS = new IniFile(m_FullButtonFileName);
            velperc = IF_OPTIONS.ReadIniLong("Parameters", "VelPerc", 100);
            AccPerc = IF_OPTIONS.ReadIniLong("Parameters", "AccPerc", 100);
            ApoDist = IF_OPTIONS.ReadIniLong("Parameters", PN_ApoDist, 100);
            Approximation = IF_OPTIONS.ReadIniLong("Parameters", "Approximation", 0);

            MultipleParametersChangeEnd(false);
            foreach (CParameter p in this.Parameters)
            {
                p.AutoCleanUp = false;
            }

            // Refreshes the node text so it shows the new values.
            UpdateNodTxt();
            return true;
        }

        /// <summary>
        /// Returns false when the target is null or cannot be turned into a point; otherwise sets
        /// this command from it.
        /// </summary>
        public bool InitializeFromMotionTarget(JobMapViewModel jobmap, IMotionTarget motiontarget, string PointNamex = "")
        {
            if (motiontarget == null)
                return false;

            rRSLPoint rslPos;
            if (!cksHelpers.getRslPointFromMotionTarget(motiontarget, out rslPos, jobmap.Robot))
            {
                return false;
            }

            if (!InitializeFromRSLPos(jobmap, rslPos, PointNamex))
            {
                return false;
            }

            return true;
        }

        #endregion

        #region public properties

        /// <summary>
        /// Reads and writes the point stored in the named-point parameter. The setter fetches the
        /// whole value, replaces only the point part and writes it back, so the point name is kept.
        /// </summary>
        public rRSLPoint RslPoint
        {
            get
            {
                rNamedRslPoint np = (rNamedRslPoint)GetParameterValueByName(PN_point);
                return np.rslPoint;
            }
            set
            {
                rNamedRslPoint np = (rNamedRslPoint)GetParameterValueByName(PN_point);
                np.rslPoint = value;
                SetParameterValueByName(PN_point, np);
            }
        }


        /// <summary>
        /// Setting a name normalises it first. An empty string becomes "P1", and the value is
        /// passed through Strings.KUKAProgName. A name equal, after upper-casing, to any home
        /// position name is also replaced by "P1". The result is then synchronised with the
        /// matching robot variable.
        /// </summary>
        public string PointName
        {
            get
            {
                rNamedRslPoint np = (rNamedRslPoint)GetParameterValueByName(PN_point);
                return np.name;
            }
            set
            {
                if (value == "")
                    value = "P1";

                value = Strings.KUKAProgName(value);
                string PointNameUC = value.ToUpperInvariant();

                //'point names not allowed: HOME / P1 / PHOME / PS... / OUT_P1 / OUT_Pn*/
                foreach (RobotHomePositionViewModel hp in Jobmap.Robot.HomePositions)
                {
                    if (PointNameUC == hp.Name) { value = "P1"; break; }
                }

                //'define default   DEF <name>=<value>
                CPointParameter pointParameter = this.GetParameter(PN_point) as CPointParameter;
                // Looks up the robot variable named by the parameter's declaration prefix plus the
                // new name.
                RobotVariable rv = Jobmap.Robot.RobotVariables[pointParameter.DecPrefix + value];

                rNamedRslPoint rp = (rNamedRslPoint) pointParameter.Value;
                rp.name = value;
                pointParameter.Value = rp;

                // Pulls the parameter from the robot variable and then writes the parameter
                // variable back to the robot, in that order.
                pointParameter.UpdateParameterFromRobotVariable();
                pointParameter.UpdateParameterVariableInRobot();
            }
        }

        /// <summary>
        /// Joint speed in the units the parameter stores. It goes to motion targets as JointSpeed,
        /// and the RCS path applies it to every joint.
        /// </summary>
        public double velperc
        {
            get { return (double)GetParameterValueByName(PN_VelPtp); }
            set { SetParameterValueByName(PN_VelPtp, value); }
        }

        public double AccPerc
        {
            get { return (double)GetParameterValueByName(PN_Acc); }
            set { SetParameterValueByName(PN_Acc, value); }
        }
        public double ApoDist
        {
            get { return (double)GetParameterValueByName(PN_ApoDist); }
            set { SetParameterValueByName(PN_ApoDist, value); }
        }

        /// <summary>
        /// Stores the approximation flag as the text "0" or "1". The getter parses that text back
        /// to an int. Values of zero or below store "0" and values of 1 or above store "1", so 5
        /// reads back as 1 and -3 as 0.
        /// </summary>
        public int Approximation
        {
            get
            {
                return int.Parse((string)GetParameterValueByName(PN_Continuous));
            }
            set
            {
                String val = "0";
                if (value <= 0) { val = "0"; }
                if (value >= 1) { val = "1"; }
                SetParameterValueByName(PN_Continuous, val);
            }
        }

        /// <summary>
        /// Replaces the declaration info with a new object that carries only the given name.
        /// </summary>
        public string PDatName
        {
            get
            {
                rDeclarationInfo extVar = (rDeclarationInfo)GetParameterValueByName(PN_PData);
                return extVar.name;
            }
            set
            {
                CParameter parExtVar = GetParameter(PN_PData);
                rDeclarationInfo extVar;

                extVar = new rDeclarationInfo();
                extVar.name = value;

                parExtVar.Value = extVar;
            }
        }


        #endregion




        #region CreateInterfaceElement_


        /// <summary>
        /// Adds three menu entries after the base class's entries. With a base count of 4, indices
        /// 4, 5 and 6 map to local entries 0, 1 and 2.
        /// </summary>
        public override int CIE_Count
        {
            get { return base.CIE_Count + 3; }
        }

        /// <summary>
        /// All three added entries are always enabled.
        /// </summary>
        public override bool CIE_getEnabled(int Index)
        {
            if (Index < base.CIE_Count)
                return base.CIE_getEnabled(Index);
            return true;
        }

        /// <summary>
        /// Entries below the base count belong to the base; the rest are shifted down to local
        /// indices 0–2 and named from the language database.
        /// </summary>
        public override string CIE_getName(int Index)
        {
            int iiBase = base.CIE_Count;
            if (Index < iiBase)
                return base.CIE_getName(Index);
            Index -= iiBase;
            switch (Index)
            {
                case 0:
                    //Convert to lin
                    return Jobmap.JobMaps.LanguageDatabase.GetStr("MNU_APP_CONVERTPTPTOLIN");
                case 1:
                    //Search previous sibling and set to closest
                    return Jobmap.JobMaps.LanguageDatabase.GetStr("MNU_APP_SETCLOSESTTOPREVIOUS");
                case 2:
                    //Search in all following commands for ptp and set to closest
                    return Jobmap.JobMaps.LanguageDatabase.GetStr("MNU_APP_SETCLOSESTTOPREVIOUSALLFOLLOWING");
                default:
                    Debug.Assert(false);
                    return "";
            }
        }

        /// <summary>
        /// Only the convert entry has its own icon path; the other two return an empty string. An
        /// out-of-range index asserts in debug builds and returns the placeholder path.
        /// </summary>
        public override string CIE_getIcon(int Index)
        {
            int iiBase = base.CIE_Count;
            if (Index < iiBase)
                return base.CIE_getIcon(Index);
            Index -= iiBase;
            const string NOICON = "M0 0 0 16 16 16 16 0z M1 1 1 15 15 15 15 1z";

            switch (Index)
            {
                case 0:
                    return "M0,0z M16,16z M 2,8 l 0,-1 9,0 0,-3 3.5,3.5 -3.5,3.5 0,-3 -9,0 z";
                case 1:
                    return "";
                case 2:
                    return "";
                default:
                    Debug.Assert(false);
                    return NOICON;
            }

        }

        /// <summary>
        /// Dispatches a click using the same index split as CIE_getName, so the local order here
        /// must match there.
        /// </summary>
        public override void CIE_Clicked(int Index)
        {
            int iiBase = base.CIE_Count; //Index start for derived class
            if (Index < iiBase)
            {
                base.CIE_Clicked(Index); //Index in base class
                return;
            }
            Index -= iiBase; //index for derived class
            switch (Index)
            {
                case 0:
                    ConvertToLin();
                    break;
                case 1:
                    SetClosestToPrevious();
                    break;
                case 2:
                    setClosestToPreviousAllFollowing();
                    break;
                default:
                    Debug.Assert(false);
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Replaces this PTP with a LIN carrying the same approximation flag, point and point name.
        /// If building the LIN fails, the half-made LIN is deleted and this command stays
        /// unchanged.
        /// </summary>
        public void ConvertToLin()
        {
            LinCmd newLin = null;
            try
            {
                LinStatement newLinStatement = Jobmap.AddCommandNode<LinStatement>(this) as LinStatement;

                newLin = newLinStatement.LinCommand;
                
                foreach (var p in newLin.Parameters)
                {
                    // AutoCleanUp stays on while the LIN is being filled and is turned off after
                    // this command is deleted.
                    p.AutoCleanUp = true;
                }

                newLin.SetParameterValueByName(PN_Continuous, GetParameterValueByName(PN_Continuous));

                rNamedRslPoint np;
                np = (rNamedRslPoint)this.GetParameterValueByName(PN_point);
                newLin.RslPoint = np.rslPoint;
                newLin.PointName = np.name;
            }
            catch (Exception e)
            {
                if (newLin != null)
                {
                    newLin.Delete();
                }
                Jobmap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", e.Message + " (" + e.StackTrace + ")");
                return;
            }

            try
            {
                // Only after this command is deleted are the LIN's parameter variables pushed to
                // the robot and the statement.
                this.Delete(); //at the end!!! -> Dispose() ==> newLin -> GetMtTarget ==> violation

                foreach (var p in newLin.Parameters)
                {
                    p.AutoCleanUp = false;
                }

                newLin.UpdateParameterVariablesInRobot();

                newLin.UpdateParameterVariablesInStatement();
            }
            catch (Exception e)
            {
                Jobmap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", e.Message + " (" + e.StackTrace + ")");
            }
        }

        /// <summary>
        /// Stores the controller's current position as this point when it can be converted. A
        /// render is requested either way.
        /// </summary>
        public void TouchUp()
        {
            using (var MotionTitp = Jobmap.Robot.Controller.CreateTarget())
            {
                rRSLPoint np;
                if (cksHelpers.getRslPointFromMotionTarget(MotionTitp, out np, Jobmap.Robot))
                {
                    CheckExternalBaseTool(np);
                    RslPoint = np;
                }
            }
            Jobmap.JobMaps.RenderService.RequestRender();
        }

        /// <summary>
        /// Applies closest-turn adjustment to this PTP and then to every PTP that follows in
        /// execution order. restAngle and the motion target are passed along the whole chain, so
        /// each point is adjusted relative to the position the previous one left behind.
        /// </summary>
        public void setClosestToPreviousAllFollowing()
        {
            double restAngle = getRestAngle();
            IMotionTarget MotionTitp = null;
            SetClosestToPrevious(ref restAngle, ref MotionTitp);

            IkbJobMapCommand cmd;
            IkbJobMapCommand searchfrom = this;
            PtpCmd ptpcmd;
            eSimulationInfo search = eSimulationInfo.eSIMINFO_NOWAIT;
            // Stack of routine calls entered so far. When the commands run out inside a routine,
            // the walk resumes after the most recent call.
            Stack<IkbJobMapCommand> parentskotzer = new Stack<IkbJobMapCommand>();

            //next lies, next(jobs;jobs;jobs)
            bool nextfound = JobMapViewModel.FindNextCommand(searchfrom, out cmd, ref search);
            while (nextfound)
            {
                // Steps into a called routine only below C_MAX_CALL_DEPTH. At that depth the call
                // command itself becomes the search start, so its body is skipped.
                if (cmd is CallRoutineWrapperCmd)
                {
                    var rc = cmd as CallRoutineWrapperCmd;
                    if (rc.RoutineCmd != null)
                    {
                        if (parentskotzer.Count < JobMapViewModel.C_MAX_CALL_DEPTH)
                        {
                            parentskotzer.Push(cmd);
                            cmd = rc.RoutineCmd;
                        }
                    }
                }
                else if (cmd is PtpCmd)
                {
                    ptpcmd = cmd as PtpCmd;
                    ptpcmd.SetClosestToPrevious(ref restAngle, ref MotionTitp);
                }
                // The search state in `search` is carried by ref across every FindNextCommand call
                // in this walk.
                searchfrom = cmd; //prepare next search

                //next(jobs;1st;2nd;lastof n) search always starts from first.

                //1. get next comand. For recursive jobroutines, this is the first command of the called routne
                nextfound = JobMapViewModel.FindNextCommand(searchfrom, out cmd, ref search);

                //2. if no next command found, return to Parentmost called jobroutine
                if (!nextfound)
                {
                    // Unwinds the stack until some caller has a next command; if none has, the
                    // loop ends.
                    while (parentskotzer.Count > 0)
                    {
                        searchfrom = parentskotzer.Pop();
                        nextfound = JobMapViewModel.FindNextCommand(searchfrom, out cmd, ref search);
                        if (nextfound)
                            break;
                    }
                }

                // Pumps the UI message queue between steps of a long walk.
                System.Windows.Forms.Application.DoEvents();

            }//while next found

            // The target was created during the walk and is owned here, so it is disposed once the
            // walk ends.
            if (MotionTitp != null)
            {
                MotionTitp.Dispose();
                MotionTitp = null;
            }
        }

        /// <summary>
        /// Single-point variant: -1000 tells the worker to compute the rest angle itself. The
        /// motion target it creates is disposed here.
        /// </summary>
        public void SetClosestToPrevious()
        {
            double restAngle = -1000;
            IMotionTarget MotionTitp = null;
            SetClosestToPrevious(ref restAngle, ref MotionTitp);
            if (MotionTitp != null)
            {
                MotionTitp.Dispose();
                MotionTitp = null;
            }
        }

        /// <summary>
        /// Needs the motion target at the start of this move. When none is passed, the program is
        /// simulated from the nearest earlier PTP or home command up to this one. OldPos is the
        /// position before the move and NewPos the position after it. NewPos is then reshaped to
        /// the turn nearest OldPos, stored, and left in the target for the next call.
        /// </summary>
        public void SetClosestToPrevious(ref double restAngle, ref IMotionTarget motiontarget)
        {
            // -1000 is the sentinel for "not yet computed"; callers that walk a chain pass the
            // real value after the first call.
            if (restAngle == -1000)
                restAngle = getRestAngle();

            rRSLPoint OldPos;
            string PrintMessage;
            eSimulationState state;
            eSimulationInfo info;
            rRSLPoint NewPos;

            if (motiontarget == null)
            {
                // Searches backwards from the previous sibling, or from the parent when this is
                // the first child.
                IkbJobMapCommand prev = JobMapViewModel.GetPreviousSibling(this);
                if (prev == null)
                {
                    prev = Parent;
                }

                IkbJobMapCommand ptpCmd = JobMapViewModel.SearchPrevCommandByType(prev, typeof(PtpCmd), typeof(PtpHomeCmd));
                Jobmap.RunFromStartToGoal(this, ptpCmd, ref motiontarget, true);
            }

            cksHelpers.getRslPointFromMotionTarget(motiontarget, out OldPos, Jobmap.Robot);

            state = eSimulationState.eSIMSTATE_START;
            info = eSimulationInfo.eSIMINFO_NOWAIT;

            // Moves the target to this point, using the same single-point simulation step that
            // normal runs use.
            ProcessSimulationNode(out PrintMessage, ref motiontarget, ref state, ref info);

            cksHelpers.getRslPointFromMotionTarget(motiontarget, out NewPos, Jobmap.Robot);

            // Only six-joint robots are adjusted. Otherwise the method returns after the target
            // has been moved but with this point unchanged.
            if (Jobmap.Robot.Controller.Joints.Count != 6)
            {
                Jobmap.JobMaps.Msg.PrintMsg("", "Not 6 Axis robot : " + Jobmap.Robot.Name);
                return;
            }

            cksHelpers.ChangeTurnClosest2(ref NewPos, OldPos, Jobmap.Robot.Joints, restAngle);

            // Logs old and new wrist values when A4+A5+A6 changed by more than 1 in total, summed
            // as absolute differences. For example, A4 moving by 0.4 and A6 by 0.7 gives 1.1, so
            // both sets are printed; smaller changes print only the current values.
            if (Math.Abs(RslPoint.A4 - NewPos.A4) + Math.Abs(RslPoint.A5 - NewPos.A5) + Math.Abs(RslPoint.A6 - NewPos.A6) > 1)
            {
                Jobmap.JobMaps.Msg.PrintMsg("", PointName + " old = A4: " + Strings.Output(RslPoint.A4, 2) + " A5: " + Strings.Output(RslPoint.A5, 2) + " A6: " + Strings.Output(RslPoint.A6, 2) +
                                                          " new = A4: " + Strings.Output(NewPos.A4, 2) + " A5: " + Strings.Output(NewPos.A5, 2) + " A6: " + Strings.Output(NewPos.A6, 2), false);
            }
            else
            {
                Jobmap.JobMaps.Msg.PrintMsg("", PointName + " A4: " + Strings.Output(RslPoint.A4, 2) + " A5: " + Strings.Output(RslPoint.A5, 2) + " A6: " + Strings.Output(RslPoint.A6, 2), false);
            }

            // Writes the adjusted position back so the next PTP in a chain starts from it.
            cksHelpers.putRslPointInMotionTarget(motiontarget, NewPos, Jobmap.Robot);
            RslPoint = NewPos;
        }

        /// <summary>
        /// Takes the RAngle property of a component whose root's parent component is the robot's
        /// component, adds 90 and wraps it into -270..270; for example RAngle 200 gives 290, which
        /// becomes -70. Returns 0 when no such component exists.
        /// </summary>
        private double getRestAngle()
        {
            double restangle = 0;
            ReadOnlyCollection<ISimComponent> SimComponents = Jobmap.JobMaps.LANDALIASim.World.Components;
            foreach (ISimComponent SimComponent in SimComponents)
            {
                if (Jobmap.Robot.Component.Equals(SimComponent.RootNode.GetParentNode().Component) && cksTokens.HasProperty(SimComponent, "RAngle"))
                {
                    restangle = (double)SimComponent.GetProperty("RAngle").Value;
                    restangle = 90 + restangle;
                    if (restangle > 270) restangle = restangle - 360;
                    else if (restangle < -270) restangle = restangle + 360;

                    return restangle;
                }//Is BASE
            }//foreach SimComponent
            return restangle;
        }


        /// <summary>
        /// pointIndex is not used; the point's joints are chosen closest to the robot's current
        /// joints, so the preview does not jump to another turn.
        /// </summary>
        public override void UpdateRobotPosition(int pointIndex)
        {
            using (IMotionTarget motiontarget = Jobmap.Robot.Controller.CreateTarget())
            {
                double[] oldjv = motiontarget.GetAllJointValues(); //to find the closest value

                cksHelpers.putRslPointInMotionTarget(motiontarget, RslPoint, Jobmap.Robot);
                motiontarget.MotionType = VisualComponents.Create3D.MotionType.JointInterpolation;
                cksHelpers.ApplyTurnWithinLimits(motiontarget, RslPoint, Jobmap.Robot.Controller);
                cksHelpers.setClosestJoints(motiontarget, oldjv, Jobmap.Robot, false);

                Jobmap.Robot.UpdateRobotPositionOnScreenRender(motiontarget);
            }

        }
        /// <summary>
        /// Resets the processed-point counter so the next simulation pass handles the point again.
        /// </summary>
        public override void ResetSimulationNode()
        {
            base.ResetSimulationNode();
            m_SimPointIndex = 0;
        }
        /// <summary>
        /// Chooses the run path. If the executor is a robot executor with an RRS controller that
        /// offers a motion controller, and the robot has a valid RCS configuration, the move goes
        /// to ProcessSimulationNodeRcs. Otherwise it is interpolated here and finished in the
        /// scheduled update callback.
        /// </summary>
        public override void ProcessSimulationNode(IExecutor executor)
        {
            ResetSimulationNode();
            if (executor is IRobotExecutor robotExecutor &&
               robotExecutor.RrsRobotController is IRrsRobotController rrsController &&
               Jobmap.Robot.HasValidRcsConfiguration)
            {
                var rrsMotionController = rrsController.GetMotionController();
                if (rrsMotionController != null)
                {
                    ProcessSimulationNodeRcs(executor, rrsMotionController);
                    return;
                }
            }
            var robotController = Jobmap.Robot.Controller;
            // The callback stays subscribed until CleanUp or the callback itself removes it.
            robotController.CustomSimulationUpdate += ProcessSimulationNode_CustomSimulationUpdate;
            ms_int = Jobmap.Robot.MotionInterpolator;
            ms_ex = executor;

            IMotionTester tester = Jobmap.Robot.MotionTester;

            if (tester != null)
            {
                // Reuses the tester's current target so the move starts where the tester stands;
                // without a tester a new target is created from the controller.
                ms_mtar = tester.CurrentTarget; //calculate and set splines earlier
            }
            else
            {
                ms_mtar = Jobmap.Robot.Controller.CreateTarget();
            }
            ms_mtest = tester;

            // Added before being changed, so the interpolator's first target is the start pose and
            // the second, added below, is this point.
            ms_int.AddTarget(ms_mtar);

            var oldJv = ms_mtar.GetAllJointValues(); //to find the closest value

            cksHelpers.putRslPointInMotionTarget(ms_mtar, RslPoint, Jobmap.Robot);
            cksHelpers.ApplyTurnWithinLimits(ms_mtar, RslPoint, Jobmap.Robot.Controller);

            ms_mtar.MotionType = MotionType.JointInterpolation;
            ms_mtar.JointSpeed = velperc;
            ms_mtar.IsContinuous = Approximation == 1;

            // Of the joint solutions, the one closest to the start joints is chosen so the move
            // does not take an unneeded turn.
            cksHelpers.setClosestJoints(ms_mtar, oldJv, Jobmap.Robot, false);

            CheckReachability(ms_mtar, PointName);
            ms_int.AddTarget(ms_mtar);

            // Duration of the move up to the second target; the callback uses it as the end time.
            ms_cyctime = ms_int.GetCycleTimeAt(1);
            ms_starttime = Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed;

            // Places the target at the start pose, then asks for one update at the expected end
            // time.
            ms_int.Interpolate(0, ref ms_mtar);
            robotController.ScheduleCustomSimulationUpdate(CustomSimulationUpdateType.PostPhysicsUpdate, ms_starttime + ms_cyctime);
        }
        /// <summary>
        /// Resetting the run also drops any half-finished move state and subscriptions.
        /// </summary>
        public override void OnReset()
        {
            base.OnReset();
            CleanUp();
        }

        /// <summary>
        /// Undoes everything a run set up: event subscriptions, tester and interpolator leases, the
        /// moving target, the executed-event flag, the executor and the queued target ids. Each
        /// step checks for null, so it can run more than once.
        /// </summary>
        internal void CleanUp()
        {
            if (Jobmap != null)
            {
                var rrsRobotController = Jobmap.Robot.RrsController;
                var rrsMotionController = rrsRobotController?.GetMotionController();
                if (rrsMotionController != null)
                {
                    rrsMotionController.TargetReached -= TargetReached;
                }

                var robotController = Jobmap.Robot.Controller;
                if (robotController != null && robotController.IsValid)
                {
                    robotController.CustomSimulationUpdate -= ProcessSimulationNode_CustomSimulationUpdate;
                }

                if (ms_mtest != null)
                {
                    Jobmap.Robot.ReleaseMotiontester();
                    ms_mtest = null;
                }

                if (ms_int != null)
                {
                    Jobmap.Robot.ReleaseMotionInterpolator();
                    ms_int = null;
                }
            }

            if (ms_mtar != null)
            {
                ms_mtar.Dispose();
                ms_mtar = null;
            }

            if (Statement != null)
            {
                Statement.ControlExecutedExEvent = false;
            }

            // -1 marks that no move is in progress.
            ms_cyctime = -1;
            ms_ex = null;
            m_rcsTargetIds.Clear();
        }

        /// <summary>
        /// A null executor means the run was already cleaned up, so the handler only unsubscribes.
        /// Otherwise it places the target at the elapsed time and mirrors it to the tester. Once
        /// the end time is reached, within a 1e-6 tolerance, the move finishes and the executor
        /// continues; before that, the handler schedules itself again for the end time.
        /// </summary>
        private void ProcessSimulationNode_CustomSimulationUpdate(object sender, CustomSimulationUpdateEventArgs e)
        {
            if (ms_ex == null)
            {
                var robotController = sender as IRobotController;
                robotController.CustomSimulationUpdate -= ProcessSimulationNode_CustomSimulationUpdate;
                CleanUp();
                return;
            }

            var controller = sender as IRobotController;

            var time = e.Time - ms_starttime;

            ms_int.Interpolate(time, ref ms_mtar);
            CheckReachability(ms_mtar, PointName);
            if (ms_mtest != null)
            {
                ms_mtest.CurrentTarget = ms_mtar;
            }

            if (time >= ms_cyctime - 1e-06)
            {
                // The executor is copied first because CleanUp clears ms_ex, and Continue must be
                // called after cleanup.
                var ex = ms_ex;
                CleanUp();
                ex.Continue();
            }
            else
            {
                controller.ScheduleCustomSimulationUpdate(CustomSimulationUpdateType.PostPhysicsUpdate, ms_starttime + ms_cyctime);
            }
        }

        /// <summary>
        /// Target-passing variant used for offline stepping. It always reports END and processes
        /// the point only once per reset. On the first call it moves the target to this point with
        /// the closest joints and reports OK; any later call before a reset returns END and leaves
        /// the target as it is.
        /// </summary>
        public override void ProcessSimulationNode(out string PrintMessage, ref VisualComponents.Create3D.IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info)
        {
            if (state == eSimulationState.eSIMSTATE_START) //end called too ?
            {
                ResetSimulationNode();
            }

            state = eSimulationState.eSIMSTATE_END;

            PrintMessage = m_nodText;

            if (m_SimPointIndex >= 1) //only for this class 1 point is processed
                return;                 //booster!


            double[] oldjv = motiontarget.GetAllJointValues(); //to find the closest value

            cksHelpers.putRslPointInMotionTarget(motiontarget, RslPoint, Jobmap.Robot);
            motiontarget.MotionType = MotionType.JointInterpolation;
            motiontarget.JointSpeed = velperc;
            cksHelpers.setClosestJoints(motiontarget, oldjv, Jobmap.Robot, false);

            state = eSimulationState.eSIMSTATE_OK;

            m_SimPointIndex = 1;
        }

        /// <summary>
        /// Hands the move to the motion controller instead of interpolating here. Throws if the
        /// executor is not a robot executor with a robot controller, or if the module id is not one
        /// of the two handled ones. The executor is resumed from TargetReached, or at once if
        /// adding the target fails.
        /// </summary>
        private void ProcessSimulationNodeRcs(IExecutor executor, IRrsMotionController rrsMotionController)
        {
            ms_ex = executor;

            var robotExecutor = executor as IRobotExecutor;
            var robotController = robotExecutor?.Controller as IRobotController;
            if (robotExecutor == null || robotController == null)
            {
                throw new InvalidOperationException("Need a robot controller/executor instead of servo");
            }

            var rrsTarget = rrsMotionController.CreateTarget();

            // Starts from the controller's current state, then overrides the motion type, target
            // type, pose, configuration, frames, flyby and speeds.
            rrsTarget.InitializeFrom(Jobmap.Robot.Controller);
            
            /* Use the motion settings */
            rrsTarget.RrsMotionType = RrsMotionType.JointInterpolation;
            rrsTarget.RrsTargetType = RrsTargetType.AbsoluteWrtObject;

            var cartesianTarget = new CartesianTarget(new rFrame(RslPoint.e6pos).GetMatrix());

            rrsTarget.CartesianPosition = cartesianTarget;

            /* Set the configuration in the format of the RCS module */
            switch (rrsMotionController.ModuleId)
            {
                // The configuration format depends on the module id: one case passes a converted
                // configuration number plus the turn of every joint, the other an S/T text built
                // with invariant culture.
                case 1:
                    {
                        var configNr = cksHelpers.GetLANDALIASimConfigNrFromKrcConfigNr(RslPoint.S);
                        var jointTurns = RslPoint.Select(it => robotController.CalculateJointTurn(it)).ToArray();
                        rrsTarget.SetVCRrsConfiguration(configNr, jointTurns);
                        break;
                    }
                case 50:
                    rrsTarget.RrsConfiguration = FormattableString.Invariant($"S {RslPoint.S} T {RslPoint.T}");
                    break;
                default:
                    throw new InvalidOperationException("Unknown RCS type");
            }

            var externalJoints = Jobmap.Robot.Controller.ExternalJoints;
            // Pairs each external joint definition with the leading values of e6pos; Zip stops at
            // the shorter sequence. Prismatic joints are marked prismatic and all others revolute.
            var externalJointValues = Enumerable.Zip(externalJoints, RslPoint.e6pos.Take(externalJoints.Count),
                (definition, value) => 
                {
                    var type = RrsJointTarget.JointType.Revolute;
                    if (definition.Type == JointType.Prismatic)
                    {
                        type = RrsJointTarget.JointType.Prismatic;
                    }
                
                    return new RrsJointTarget(isValid: true, value: value, type: type);
                }).ToArray();
            /* Also initialize the external joints */
            rrsTarget.SetExternalJoints(externalJointValues);

            rrsTarget.BaseName = Jobmap.Robot.Bases.getRobotFrameName(RslPoint.BaseNo);
            rrsTarget.ToolName = Jobmap.Robot.Tools.getRobotFrameName(RslPoint.ToolNo);
            rrsTarget.UseExternalTcp = RslPoint.ExternalTCP;

            // Flyby is on only when Approximation is 1, and then uses ApoDist as its distance.
            // When it is off, the parameter list stays empty and the distance passed is 0.
            var isFlyby = Approximation == 1;
            var flybyQualifier = KukaFlybyQualifier.C_DIS;
            var robotFlybyMethod = AccuracyMethod.EndToEndFlyby;
            var rrsFlybyParameters = new List<FlybyParameterData>();
            if (isFlyby)
            {
                rrsFlybyParameters.Add(new FlybyParameterData(flybyQualifier, 0, ApoDist));
            }
            rrsTarget.RrsFlybyData = new RrsFlybyParameters(flybyQualifier, isFlyby, rrsFlybyParameters);
            rrsTarget.VCFlybyData = new VCFlybyParameters(robotFlybyMethod, isFlyby ? ApoDist : 0.0);

            var jointVelocities = new List<double>();
            var jointAccelerations = new List<double>();
            // Every robot joint and every external joint gets the same velocity and acceleration
            // values.
            for (int i = 0; i < Jobmap.Robot.Controller.Joints.Count; i++)
            {
                jointVelocities.Add(velperc);
                jointAccelerations.Add(AccPerc);
            }
            var externalVelocities = new List<double>();
            var externalAccelerations = new List<double>();
            for (int i = 0; i < Jobmap.Robot.Controller.ExternalJoints.Count; i++)
            {
                externalVelocities.Add(velperc);
                externalAccelerations.Add(AccPerc);
            }

            rrsMotionController.SetJointSpeeds(false, jointVelocities);
            rrsMotionController.SetJointSpeeds(true, externalVelocities);
            rrsMotionController.SetJointAccelerations(false, jointAccelerations);
            rrsMotionController.SetJointAccelerations(true, externalAccelerations);

            // Set before adding the target so TargetReached reports the statement as executed; it
            // is cleared again if adding fails.
            Statement.ControlExecutedExEvent = true;

            var (success, targetId) = rrsMotionController.AddTarget(rrsTarget);
            if (!success)
            {
                // On failure the run does not stall: a warning is posted and the executor
                // continues without this move.
                IoC.Get<IMessageService>().AppendMessage(
                    "Failed to add a robot target",
                    MessageLevel.Warning);
                Statement.ControlExecutedExEvent = false;
                executor.Continue();
                return;
            }

            // Subscribes only when the queue is empty, so several queued targets share one
            // subscription; CleanUp removes it when the queue empties.
            if (m_rcsTargetIds.Count == 0)
            {
                rrsMotionController.TargetReached += TargetReached;
            }
            m_rcsTargetIds.Enqueue(targetId);
            rrsMotionController.StartMotion();
        }

        /// <summary>
        /// Handles only the oldest queued target. An approximate reach lets the executor move on
        /// early for flyby. A full reach reports the statement if flagged, continues only if the
        /// executor is still on this statement, and dequeues. A stop reach reports and dequeues
        /// without continuing. Cleanup runs once no ids remain.
        /// </summary>
        private void TargetReached(object sender, TargetReachedEventArgs e)
        {
            if (e.TargetId != m_rcsTargetIds.Peek())
                return;

            switch (e.EventType)
            {
                case TargetReachedEventType.ApproximateTargetReached:
                    {
                        ms_ex.Continue();
                        break;
                    }
                case TargetReachedEventType.TargetReached:
                    {
                        if (Statement.ControlExecutedExEvent)
                        {
                            ms_ex.NotifyStatementExecutedEx(Statement);
                        }
                        if (ms_ex.CurrentStatement == Statement)
                        {
                            ms_ex.Continue();
                        }
                        m_rcsTargetIds.Dequeue();
                        if (m_rcsTargetIds.Count == 0)
                        {
                            CleanUp();
                        }
                        break;
                    }
                case TargetReachedEventType.StopTargetReached:
                    {
                        if (Statement.ControlExecutedExEvent)
                        {
                            ms_ex.NotifyStatementExecutedEx(Statement);
                        }
                        m_rcsTargetIds.Dequeue();
                        if (m_rcsTargetIds.Count == 0)
                        {
                            CleanUp();
                        }
                        break;
                    }
                default: throw new ArgumentOutOfRangeException(nameof(e.EventType));
            }
        }
        /// <summary>
        /// Separate interpolator for StartInterpolation/Interpolate/EndInterpolation, so this
        /// sequence does not touch the run's ms_int.
        /// </summary>
        private IMotionInterpolator ms_int2 = null;
        /// <summary>
        /// The same target object is added as the start, then set to this point with joint
        /// interpolation and velperc, and added again as the goal. Returns the move's duration;
        /// Interpolate may only be called after this.
        /// </summary>
        public override double StartInterpolation(IMotionTarget from)
        {

            ms_int2 = Jobmap.Robot.Controller.CreateMotionInterpolator();

            ms_int2.AddTarget(from);

            cksHelpers.putRslPointInMotionTarget(from, RslPoint, Jobmap.Robot);
            from.MotionType = VisualComponents.Create3D.MotionType.JointInterpolation;
            from.JointSpeed = velperc;
            ms_int2.AddTarget(from);

            return ms_int2.GetCycleTimeAt(1);
        }

        /// <summary>
        /// Places the target at the given time along the move set up by StartInterpolation.
        /// </summary>
        public override void Interpolate(double length, ref IMotionTarget target)
        {
            ms_int2.Interpolate(length, ref target);
        }

        /// <summary>
        /// Releases the interpolator; calling it again does nothing.
        /// </summary>
        public override void EndInterpolation()
        {
            if (ReferenceEquals(ms_int2, null) == false)
            {
                ms_int2.Dispose();
                ms_int2 = null;
            }
        }
        /// <summary>
        /// Change events are off while loading and come back on at the end. Under "Parameters" the
        /// motion values are read; under "Position" a copy of the point is changed field by field
        /// and written back once. Unknown elements and attributes are ignored. Numbers are parsed
        /// with XmlConvert and so use invariant format.
        /// </summary>
        public override void xmlGet(System.Xml.XmlElement xmlSubElement)
        {
            m_RaiseParametersChangedEvent = false;

            IEnumerator xmlSubElementEnum = xmlSubElement.ChildNodes.GetEnumerator();
            while (xmlSubElementEnum.MoveNext())
            {
                XmlElement xmlElement;
                xmlElement = (XmlElement)xmlSubElementEnum.Current;
                switch (xmlElement.Name)
                {
                    case "Parameters":
                        IEnumerator xmlAttributesEnum = xmlElement.Attributes.GetEnumerator();
                        while (xmlAttributesEnum.MoveNext())
                        {
                            XmlAttribute xmlAttribut;
                            xmlAttribut = (XmlAttribute)xmlAttributesEnum.Current;
                            switch (xmlAttribut.Name)
                            {

                                case "VelPerc":
                                    velperc = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "AccPerc":
                                    AccPerc = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "ApoDist":
                                    ApoDist = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "Approximation":
                                    Approximation = XmlConvert.ToInt32(xmlAttribut.Value);
                                    break;
                                case "PDatName":
                                    PDatName = xmlAttribut.Value;
                                    break;
                            }
                        }
                        break;
                    case "Position":
                        rRSLPoint np = this.RslPoint;
                        IEnumerator PosAttributesEnum = xmlElement.Attributes.GetEnumerator();
                        while (PosAttributesEnum.MoveNext())
                        {
                            XmlAttribute xmlAttribut;
                            xmlAttribut = (XmlAttribute)PosAttributesEnum.Current;
                            switch (xmlAttribut.Name)
                            {
                                case "PointName":
                                    // Goes through the PointName setter, so the loaded name is
                                    // normalised and synchronised with the robot variable like any
                                    // edit.
                                    PointName = xmlAttribut.Value;
                                    break;
                                case "BaseNo":
                                    np.BaseNo = XmlConvert.ToInt32(xmlAttribut.Value);
                                    break;
                                case "ToolNo":
                                    np.ToolNo = XmlConvert.ToInt32(xmlAttribut.Value);
                                    break;
                                case "ExternalTCP":
                                    np.ExternalTCP = XmlConvert.ToInt32(xmlAttribut.Value) != 0;
                                    break;
                                case "A1":
                                    np.A1 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "A2":
                                    np.A2 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "A3":
                                    np.A3 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "A4":
                                    np.A4 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "A5":
                                    np.A5 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "A6":
                                    np.A6 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;

                                case "X":
                                    np.e6pos.x = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "Y":
                                    np.e6pos.y = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "Z":
                                    np.e6pos.z = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "A":
                                    np.e6pos.a = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "B":
                                    np.e6pos.b = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "C":
                                    np.e6pos.c = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;

                                case "S":
                                    np.S = XmlConvert.ToInt32(xmlAttribut.Value);
                                    break;
                                case "T":
                                    np.T = XmlConvert.ToInt32(xmlAttribut.Value);
                                    break;

                                case "E1":
                                    np.e6pos.E1 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "E2":
                                    np.e6pos.E2 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "E3":
                                    np.e6pos.E3 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "E4":
                                    np.e6pos.E4 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "E5":
                                    np.e6pos.E5 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                                case "E6":
                                    np.e6pos.E6 = XmlConvert.ToDouble(xmlAttribut.Value);
                                    break;
                            }
                        }
                        // Stores the edited copy; fields not found in the XML keep their previous
                        // values.
                        RslPoint = np;
                        break;
                }
            }
            // The base reads its own part after the values above are set. The robot and statement
            // variables are refreshed only after that.
            base.xmlGet(xmlSubElement);

            UpdateParameterVariablesInRobot();
            UpdateParameterVariablesInStatement();
            m_RaiseParametersChangedEvent = true;
        }

        public override void Edit()
        {
            base.Edit();
        }

        public override bool GenerateCode(out string outSrc, out string outDat, string TemplateSrc, string templateDat, bool updateRv = true)
        {
            return base.GenerateCode(out outSrc, out outDat, TemplateSrc, templateDat, updateRv);
        }

        /// <summary>
        /// Stops any run in progress, releases the interpolation-preview interpolator and detaches
        /// the template handler. The null-conditional chain keeps disposal working when the job map
        /// or robot is already gone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            CleanUp();
            if(ms_int2 != null)
            {
                ms_int2.Dispose();
                ms_int2 = null;
            }

            var CodeGenTemplatesVersion = Jobmap?.Robot?.robot?.GetProperty("CodeGenTemplatesVersion");
            if(CodeGenTemplatesVersion != null)
            {
                CodeGenTemplatesVersion.PropertyChanged -= CodeGen_PropertyChanged;
            }
            

            base.Dispose(disposing);
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
