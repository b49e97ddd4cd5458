/*
 * Represents one linear-motion (LIN) command of the job map, wrapping a LinStatement whose point,
 * speed, acceleration, approximation distance, continuous flag and data-set name live in named
 * base-class parameters. Values come from the robot's current pose, an RSL point with ini
 * defaults, or XML, and GenerateCode marks reference points in the generated source. For a
 * simulation run, ProcessSimulationNode(IExecutor) chooses one of two paths. If an RRS motion
 * controller is available, targets are queued and the executor resumes from TargetReached.
 * Otherwise custom simulation updates step a motion interpolator until the segment's cycle time
 * has elapsed. CleanUp tears down the state that both paths share.
 */
namespace NordaVio.Applications.JobMap.JobMapCommands {
    using Caliburn.Micro;
    using NordaVio.Applications;
    using NordaVio.Applications.Helpers;
    using NordaVio.Applications.Interfaces;
    using NordaVio.Applications.Types;
    using NordaVio.Applications.UserControls;
    using NordaVio.Applications.ViewModels;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Xml;
    using VisualComponents.Create3D;
    using VisualComponents.Create3D.Rrs;
    using VisualComponents.Create3D.Rrs.Kuka;
    using VisualComponents.UX.Shared;

    /// <summary>
    /// Besides the command behaviour, it supports touch-up and receives position-frame and
    /// statement selection messages through the event aggregator subscription made in the
    /// constructor.
    /// </summary>
    public class LinCmd : ParCmd2Base
    , Interfaces.IkbTouchupable
    , IHandle<ItemSelectedMessage<IPositionFrame>>
    , IHandle<ItemSelectedMessage<IStatement>>
    {
        /// <summary>
        /// These identifiers are handed to base.Initialize in the order node key, image key, node
        /// text, button file, XML key.
        /// </summary>
        public const string C_XMLKEY = "MotCmd";
        public const string C_BTNFILE = "applications_lin.btn";
        public const string C_IMGKEY = "imgLIN";
        public const string C_NODKEY = "GOTOLI";
        public const string C_NODTXT = "LIN";
        public const string C_TOOLTIP = "TT_COMMAND_LIN";

        /// <summary>
        /// Parameter names used with the base Get/SetParameter accessors. PN_VelLin, PN_Acc and
        /// PN_ApoDist are also the key names read from the button ini file and from XML attributes,
        /// so changing one string changes all of these lookups.
        /// </summary>
        public const string PN_point = "Point";
        public const string PN_VelLin = "VelAbs";
        public const string PN_Acc = "AccPerc";
        public const string PN_ApoDist = "ApoDist";
        public const string PN_Continuous = "Continuous";
        public const string PN_LData = "LData";
        public const string PN_CollisionDetectorSet = "CollisionDetectorSet";
        public const string PN_OriType = "OriType";

        const double C_TURNCHANGE_TOLERANCE = 0.1;
        /// <summary>
        /// Is 0 until ProcessSimulationNode has placed this command's goal in the current pass,
        /// then 1; a later call in the same pass returns early, and ResetSimulationNode sets it
        /// back to 0.
        /// </summary>
        int m_SimPointIndex;
        /// <summary>
        /// The target, tester, executor, interpolator, cycle time and start time of one fallback
        /// simulation run. They are set in ProcessSimulationNode(IExecutor), read by the custom
        /// update handler and cleared by CleanUp. The RCS path also uses ms_ex.
        /// </summary>
        IMotionTarget ms_mtar;
        IMotionTester ms_mtest;

        IExecutor ms_ex;
        IMotionInterpolator ms_int;
        double ms_cyctime;
        double ms_starttime;
        /// <summary>
        /// A separate interpolator that serves only StartInterpolation, Interpolate and
        /// EndInterpolation, so that call sequence does not disturb the interpolator of a running
        /// simulation.
        /// </summary>
        IMotionInterpolator ms_int2;

        /// <summary>
        /// Holds the ids returned by the RRS motion controller for targets still pending, oldest
        /// first. TargetReached only acts on the id at the front, and CleanUp runs when the queue
        /// drains.
        /// </summary>
        private readonly Queue<int> m_rcsTargetIds = new Queue<int>();

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The subscription routes the two Handle methods below to this instance; Dispose
        /// unsubscribes it again.
        /// </summary>
        public LinCmd(LinStatement statement) : base(statement) {
            var eventAggregator = IoC.Get<IEventAggregator>();
            eventAggregator.Subscribe(this);
        }

        /// <summary>
        /// Runs the base initialization only once; later calls return true at once. The method
        /// returns true on every path.
        /// </summary>
        public override bool Initialize(JobMapViewModel jobmap) {
            if (m_initialized) return true;
            base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);

            initKSSDependency();

            return true;
        }

        /// <summary>
        /// Sets the collision-detector-set visibility from the robot's code-generation template
        /// version and keeps it in step when that value changes.
        /// </summary>
        private void initKSSDependency() {
            var codegenprop = Jobmap.Robot.robot.GetProperty("CodeGenTemplatesVersion");
            // collision detection set is only supported in 8.5
            setCDVisibility(codegenprop.Value as string);

            // register event to notifiy collision detector set visibility chance from property CodeGenTemplate
            codegenprop.PropertyChanged -= CodeGen_PropertyChanged;
            // Removing the handler first means repeated calls leave exactly one subscription.
            codegenprop.PropertyChanged += CodeGen_PropertyChanged;
        }

        /// <summary>
        /// Returns false when there is no statement or the statement lacks the collision detector
        /// property. The change handler uses false to detach itself. The property is shown only for
        /// names starting with "KSS 8.5". For example, "KSS 8.5 x" shows it and "KSS 8.3" hides it.
        /// </summary>
        private bool setCDVisibility(string codegentemplatesname) {
            if (Statement == null) {
                return false;
            }

            var collisiondetection = Statement.GetProperty(PN_CollisionDetectorSet);

            if (collisiondetection == null) {
                // "Collision detection set" is optional so don't treat it as an error
                return false;
            }

            if (codegentemplatesname.StartsWith("KSS 8.5")) {
                collisiondetection.IsVisible = true;
            } else {
                collisiondetection.IsVisible = false;
            }
            return true;
        }

        /// <summary>
        /// Reacts only to changes of the property's Value. When setCDVisibility finds nothing to
        /// update, the handler unsubscribes, so later template changes no longer reach this
        /// command.
        /// </summary>
        private void CodeGen_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            IProperty prop = sender as IProperty;
            if (e.PropertyName == "Value") {
                if (!setCDVisibility(prop.Value as string)) {
                    prop.PropertyChanged -= CodeGen_PropertyChanged;
                }
            }
        }

        // "teach" function
        public bool InitializeFromCurrentPos(JobMapViewModel jobmap) {
            // The target is built from the controller's current state and is disposed when the
            // block exits, including on the early return.
            using (var target = jobmap.Robot.Controller.CreateTarget()) {
                if (InitializeFromMotionTarget(jobmap, target, string.Empty) == false) {
                    return false;
                }

                // Overrides the ini default speed with the controller maximum divided by 1000,
                // e.g. 2000 gives velAbs 2.0. The simulation multiplies velAbs by 1000 again. If
                // any link of the chain is null, the ini value stays.
                var rc = jobmap?.Robot?.robot?.GetRobot().RobotController;
                if (rc != null) {
                    velAbs = rc.MaxCartesianSpeed / 1000.0;
                }

                return true;
            }
        }

        // "open" function
        public bool InitializeFromRSLPos(JobMapViewModel jobmap, rRSLPoint rslPos, string PointNamex) {
            // Stores the point, then resets speed, acceleration, approximation distance and the
            // continuous flag from the "Parameters" section of the button ini file. The defaults
            // are 1, 100, 100 and 0 when a key is missing.
            CheckExternalBaseTool(rslPos);

            // Start/End bracket the five parameter writes as one grouped change, with false passed
            // to the closing call.
            MultipleParametersChangeStart();

            RslPoint = rslPos;

            IniFile ini = new IniFile(m_FullButtonFileName);
            velAbs = ini.ReadIniLong("Parameters", PN_VelLin, 1);
            AccPerc = ini.ReadIniLong("Parameters", PN_Acc, 100);
            ApoDist = ini.ReadIniLong("Parameters", PN_ApoDist, 100);
            Approximation = ini.ReadIniLong("Parameters", "Approximation", 0);
            MultipleParametersChangeEnd(false);

            // Refreshes the node text after the point and parameters have changed.
            UpdateNodTxt();

            return true;
        }

        /// <summary>
        /// Returns false for a null target or when the target cannot be converted to an RSL point.
        /// The conversion uses the command's own Jobmap property, and success leads into
        /// InitializeFromRSLPos.
        /// </summary>
        public bool InitializeFromMotionTarget(JobMapViewModel jobmap, IMotionTarget motiontarget, string PointNamex = "") {
            if (motiontarget == null) {
                return false;
            }

            rRSLPoint rslPos;
            if (!cksHelpers.getRslPointFromMotionTarget(motiontarget, out rslPos, Jobmap.Robot)) {
                return false;
            }

            return InitializeFromRSLPos(jobmap, rslPos, PointNamex);
        }




        /// <summary>
        /// Reads or replaces only the rslPoint part of the named point parameter and keeps its
        /// name. The setter writes the whole value back through SetParameterValueByName.
        /// </summary>
        public rRSLPoint RslPoint {
            get {
                rNamedRslPoint npoint = (rNamedRslPoint)(GetParameterValueByName(PN_point));
                return npoint.rslPoint;
            }

            set {
                rNamedRslPoint npoint = (rNamedRslPoint)(GetParameterValueByName(PN_point));
                npoint.rslPoint = value;
                SetParameterValueByName(PN_point, npoint); ;
            }
        }

        /// <summary>
        /// The setter normalises the name. An empty string becomes "P1", and the rest passes
        /// through Strings.KUKAProgName. A name whose upper-case form equals a robot home position
        /// name is replaced by "P1", so a point never takes a home position's name. The value is
        /// then written to the parameter, which is synced from and then to the robot variable.
        /// </summary>
        public string PointName {
            get {
                rNamedRslPoint npoint = (rNamedRslPoint)(GetParameterValueByName(PN_point));
                return npoint.name;
            }

            set {
                if (value == "") {
                    value = "P1";
                }

                value = Strings.KUKAProgName(value);
                string valupper = value.ToUpperInvariant();

                foreach (var hmpos in Jobmap.Robot.HomePositions) {
                    if (valupper == hmpos.Name) {
                        value = "P1";
                        break;
                    }
                }

                CPointParameter param = GetParameter(PN_point) as CPointParameter;

                rNamedRslPoint npoint = (rNamedRslPoint)(param.Value);
                npoint.name = value;

                param.Value = npoint;
                param.UpdateParameterFromRobotVariable();
                param.UpdateParameterVariableInRobot();
            }
        }

        /// <summary>
        /// Speed as stored in the parameter; simulation and RCS dynamics use velAbs * 1000. The
        /// getter unboxes, so the stored value must be a double.
        /// </summary>
        public double velAbs {
            get {
                return (double)GetParameterValueByName(PN_VelLin);
            }

            set {
                SetParameterValueByName(PN_VelLin, value);
            }
        }

        public double AccPerc {
            get {
                return (double)GetParameterValueByName(PN_Acc);
            }

            set {
                SetParameterValueByName(PN_Acc, value);
            }
        }

        public double ApoDist {
            get {
                return (double)GetParameterValueByName(PN_ApoDist);
            }

            set {
                SetParameterValueByName(PN_ApoDist, value);
            }
        }

        /// <summary>
        /// Stored as the string "0" or "1" under "Continuous". The setter clamps, so -3 or 0 store
        /// "0" and 1 or 5 store "1". The getter parses it back with int.Parse.
        /// </summary>
        public int Approximation {
            get {
                return int.Parse((string)GetParameterValueByName(PN_Continuous));
            }

            set {
                var valueString = "0";
                if (value <= 0) {
                    valueString = "0";
                }

                if (value >= 1) {
                    valueString = "1";
                }

                SetParameterValueByName(PN_Continuous, valueString);
            }
        }

        /// <summary>
        /// The setter replaces the data-set value with a fresh rDeclarationInfo that carries only
        /// the name, leaving every other field at its default. It assigns the parameter's Value
        /// directly rather than calling SetParameterValueByName.
        /// </summary>
        public string LDatName {
            get {
                rDeclarationInfo dataset = (rDeclarationInfo)(GetParameterValueByName(PN_LData));
                return dataset.name;
            }

            set {
                CParameter par = GetParameter(PN_LData);
                rDeclarationInfo dataset = default(rDeclarationInfo);
                dataset.name = value;
                par.Value = dataset;
            }
        }

        /// <summary>
        /// True only when the first position has a visible ReferencePoint property. It decides
        /// whether the second extra menu entry is enabled.
        /// </summary>
        private bool cieIsReferencePointShown {
            get {
                var position = ((LinStatement)this.Statement).Positions[0];
                if (position != null) {
                    var prop = position.GetProperty("ReferencePoint");
                    if (prop != null && prop.IsVisible) {
                        return true;
                }
            }
                return false;
            }
        }

        /// <summary>
        /// Appends two entries after the base entries. With a base count of 3, index 3 converts to
        /// PTP and index 4 toggles the reference point.
        /// </summary>
        public override int CIE_Count {
            get {
                return base.CIE_Count + 2; // convert to PTPcmd + ReferencePoint
            }
        }

        /// <summary>
        /// Indices past the two added entries are reported as disabled.
        /// </summary>
        public override bool CIE_getEnabled(int Index) {
            if (Index < base.CIE_Count) {
                return base.CIE_getEnabled(Index);
            }

            if (Index == base.CIE_Count) { // convert to PTPcmd
                return true;
            }
            if (Index == base.CIE_Count + 1) { // ReferencePoint
                return cieIsReferencePointShown;
            }

            return false;
        }

        /// <summary>
        /// Menu labels for the added entries are looked up in the language database; unknown
        /// indices give an empty string.
        /// </summary>
        public override string CIE_getName(int Index) {
            int cnt = base.CIE_Count;
            if (Index < cnt) {
                return base.CIE_getName(Index);
            }

            switch (Index - cnt) {
                case 0: // convert to PTPcmd
                    return Jobmap.JobMaps.LanguageDatabase.GetStr("MNU_APP_CONVERTLINTOPTP");
                case 1:
                    return Jobmap.JobMaps.LanguageDatabase.GetStr("MNU_APP_LINTOGGLEREFERENCEPOINT");
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns path-geometry strings for the added entries; any index beyond them gets the
        /// default outline shape.
        /// </summary>
        public override string CIE_getIcon(int Index) {
            int cnt = base.CIE_Count;
            if (Index < cnt) {
                return base.CIE_getIcon(Index);
            }

            switch (Index - cnt) {
                case 0: // convert to PTPcmd
                    //                         bottom        ptcmd    down side of PointArrow to part of G1 ... up side of pointarrow
                    return "M0,0z M16,16z M 11,8 c -1,0 -1,2 -3,2 -1,0 -2,-2.5 -3,-2.5 -2,0 -1,2.5 -4,2.5 0,-0.5 0,-0.5 0,-1 3,0 2,-2.5 4,-2.5 1,0 2,2.5 3,2.5 2,0 2,-2 3,-2 0,0 0,0 0,-2 3,3 3,3 3,3 0,0 0,0 -3,3 0,0 0,-2 0,-3 z";
                case 1:
                    return "M0 0z M16 16z M8,15 9,15 9,4 8,4 z "; // Line is referencePoint, so we don't care about CIRCMOD
                default:
                    return "M0 0 0 16 16 16 16 0z M1 1 1 15 15 15 15 1z";
            }
        }

        /// <summary>
        /// Base indices are forwarded. For those, Index - cnt is negative, so no case in the switch
        /// matches and only the two added entries trigger this class's actions.
        /// </summary>
        public override void CIE_Clicked(int Index) {
            int cnt = base.CIE_Count;
            if (Index < cnt) {
                base.CIE_Clicked(Index);
            }

            switch (Index - cnt) {
                case 0: // convert to PTPcmd
                    ConvertToPtp();
                    break;
                case 1:
                    ToggleReferencePoint();
                    break;
            }
        }

        /// <summary>
        /// Replaces this LIN with a PTP at the same point. The point is first resaved through
        /// UpdateStatusTurn so that its status and turn reflect the approach from the previous PTP.
        /// Then a PTP node is added and given this command's continuous flag, point and name. If
        /// anything fails, the new PTP is deleted and this command is kept.
        /// </summary>
        public void ConvertToPtp() {
            PtpCmd ptp = null;
            try {
                IMotionTarget target = null;
                try {
                    UpdateStatusTurn(out target, true);
                }

                finally {
                    target?.Dispose();
                }

                // AddCommandNode is called with this command as the reference node and false, and
                // returns the new PTP statement's command.
                ptp = Jobmap.AddCommandNode<PtpStatement>(this, false).PtpCommand;

                // if we don't do this, the parameters will be permanently deleted from robot, and Undo will not be able to restore
                // it when it adds us again.
                foreach (CParameter param in ptp.Parameters) {
                    param.AutoCleanUp = true;
                }
                // The raw "Continuous" string is copied as is, so the PTP gets the same "0"/"1"
                // value.
                ptp.SetParameterValueByName(PN_Continuous, GetParameterValueByName(PN_Continuous));
                var x = (rNamedRslPoint)GetParameterValueByName(PN_point);
                ptp.RslPoint = x.rslPoint;
                ptp.PointName = x.name;
            }
            catch (Exception e) {
                ptp?.Delete();

                // we've opened the BackTrace before calling ConvertToPtp, this means UserAbort could set us to cancelled
                // even though we're operating normally, so simply log all exceptions here
                Jobmap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", e.Message + " (" + e.StackTrace + ")");
                return;
            }

            // This command is removed only after the PTP is fully set up. The PTP's parameters
            // then lose AutoCleanUp and have their variables pushed into the robot and the
            // statement.
            try {
                Delete();
                
                foreach (CParameter param in ptp.Parameters) {
                    param.AutoCleanUp = false;
                }
                ptp.UpdateParameterVariablesInRobot();
                ptp.UpdateParameterVariablesInStatement();
            }
            catch (Exception e) {
                Jobmap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", e.Message + " (" + e.StackTrace + ")");
            }
        }

        /// <summary>
        /// Flips the ReferencePoint flag of the first position. When the property is missing or
        /// hidden, it does nothing.
        /// </summary>
        public void ToggleReferencePoint() {
            var position = ((LinStatement)this.Statement).Positions[0];
            if (position != null) {
                var prop = position.GetProperty("ReferencePoint");
                if (prop != null && prop.IsVisible) {
                    bool currVal = (bool)prop.Value;
                    prop.Value = !currVal;
                }
            }
        }

        /// <summary>
        /// Replaces the point with the controller's current pose. If the conversion fails, the
        /// point stays unchanged, but a render is still requested.
        /// </summary>
        public void TouchUp() {
            using (var target = Jobmap.Robot.Controller.CreateTarget()) {
                rRSLPoint p;
                if (cksHelpers.getRslPointFromMotionTarget(target, out p, Jobmap.Robot)) {
                    CheckExternalBaseTool(p);
                    RslPoint = p;
                }
            }
            Jobmap.JobMaps.RenderService.RequestRender();
        }

        /// <summary>
        /// Recomputes the pose reached along the program up to this command, shows it on screen and
        /// copies its status to the first position. The target is disposed even if an exception is
        /// thrown.
        /// </summary>
        public override void UpdateRobotPosition(int pointIndex) {
            base.UpdateRobotPosition(pointIndex);

            // prev point might change which configuration to use, so release any old one
            IMotionTarget target = null;
            try {
                UpdateStatusTurn(out target, false);

                Jobmap.Robot.UpdateRobotPositionOnScreenRender(target);
                var position = ((LinStatement)(Statement)).Positions[0];

                position.Status = target.Status;
            }
            finally { 
                target?.Dispose();
            }
        }

        /// <summary>
        /// Creates a new target that the caller owns and must dispose. The target is driven from
        /// the previous PtpCmd or PtpHomeCmd through the commands in between, and then through this
        /// command. Without a previous PTP, a message is printed and the fresh target is used as
        /// the start.
        /// </summary>
        private void UpdateStatusTurn(out IMotionTarget motiontarget, bool resaveRslPoint) {
            motiontarget = Jobmap.Robot.Controller.CreateTarget();
            string rePrintMessage;
            var prevptp = JobMapViewModel.SearchPrevCommandByType(this, typeof(PtpCmd), typeof(PtpHomeCmd));
            var info = eSimulationInfo.eSIMINFO_NOINFO;
            var state = eSimulationState.eSIMSTATE_START;
            if (prevptp == null) {
                Jobmap.JobMaps.Msg.PrintMsg("ERR_NO_PREVIOUS_PTP_POINT_FOUND");
            } else {
                // reset since we're not simulating, but want delayed commands (resetLastInterpolationLength)
                // to be invoked before we calculate the next position
                prevptp.ResetSimulationNode();
                prevptp.ProcessSimulationNode(out rePrintMessage, ref motiontarget, ref state, ref info);
            }
            // Passes the target through the commands from the previous PTP to this command;
            // prevptp may be null at this point.
            Jobmap.RunFromStartToGoal(this, prevptp, ref motiontarget);

            info = eSimulationInfo.eSIMINFO_NOINFO;
            state = eSimulationState.eSIMSTATE_START;
            // Starting from eSIMSTATE_START makes ProcessSimulationNode reset m_SimPointIndex, so
            // this command's goal is always applied here.
            ProcessSimulationNode(out rePrintMessage, ref motiontarget, ref state, ref info);

            // Update RslPoint
            if (resaveRslPoint) {
                rRSLPoint resultPos;
                cksHelpers.getRslPointFromMotionTarget(motiontarget, out resultPos, Jobmap.Robot);
                RslPoint = resultPos;
            }
        }

        /// <summary>
        /// Clearing the index makes the next ProcessSimulationNode call apply this command's goal
        /// again.
        /// </summary>
        public override void ResetSimulationNode() {
            base.ResetSimulationNode();
            m_SimPointIndex = 0;
        }

        // Called when simulation run start
        public override void ProcessSimulationNode(IExecutor executor) {
            // Resets the pass state, then chooses between the RCS path and the interpolator
            // fallback.
            ResetSimulationNode();

            var rrsController = (executor as IRobotExecutor)?.RrsRobotController;
            // The RCS path needs a robot executor with an RRS controller, a valid RCS
            // configuration and a motion controller; if any is missing, the fallback runs.
            if (rrsController != null && Jobmap.Robot.HasValidRcsConfiguration) {
                var rrsMotionController = rrsController.GetMotionController();
                if (rrsMotionController != null) {
                    ProcessSimulationNodeRcs(executor, rrsMotionController);
                    return;
                }
            }

            // The fallback subscribes to custom simulation updates and interpolates one linear
            // segment from the current pose to this command's point.
            WarnForUnsupportedParameterValue();

            var controller = Jobmap.Robot.Controller;
            controller.CustomSimulationUpdate += ProcessSimulationNode_CustomSimulationUpdate;

            ms_int = this.Jobmap.Robot.MotionInterpolator;

            ms_ex = executor;

            var mtest = this.Jobmap.Robot.MotionTester;
            if (mtest != null) {
                // Uses the motion tester's current target when one exists, so the segment starts
                // where the tester stands; otherwise it starts from a new controller target.
                ms_mtar = mtest.CurrentTarget;
            } else {
                ms_mtar = this.Jobmap.Robot.Controller.CreateTarget();
            }

            ms_mtest = mtest;
            
            // This call adds the start pose of the segment; the same target object is added again
            // below after it has been moved to the goal.
            ms_int.AddTarget(ms_mtar);

            // Keeps the current configuration (or the nearest one if it is -1) and the joints.
            // Placing the point and then choosing the joints closest to the old ones avoids a jump
            // to another solution.
            var OrigCfg = ms_mtar.CurrentConfiguration;
            if (OrigCfg == -1) {
                OrigCfg = ms_mtar.NearestConfiguration;
            }

            var OrigJoints = ms_mtar.GetAllJointValues();
            cksHelpers.putRslPointInMotionTargetNoStatusTurn(ms_mtar, this.RslPoint, this.Jobmap.Robot);
            cksHelpers.setClosestJoints(ms_mtar, OrigJoints, this.m_Jobmap.Robot);
            ms_mtar.UseJointValues = false;
            ms_mtar.CurrentConfiguration = OrigCfg;

            ms_mtar.MotionType = MotionType.Linear;
            // Example: velAbs 0.5 gives a Cartesian speed of 500. The segment is continuous only
            // when Approximation is 1.
            ms_mtar.CartesianSpeed = velAbs * 1000;
            ms_mtar.IsContinuous = Approximation == 1;
            ms_mtar.JointTurnMode = JointTurnMode.CalculateTurns;

            rRSLPoint p;
            // The point is read back after placement so the stored RslPoint matches the pose
            // actually used.
            cksHelpers.getRslPointFromMotionTarget(ms_mtar, out p, Jobmap.Robot);
            RslPoint = p;

            CheckReachability(ms_mtar, PointName);
            CheckSingularity(ms_mtar, PointName);

            ms_int.AddTarget(ms_mtar);

            ms_int.Interpolate(0.0, ref ms_mtar);
            // The cycle time at index 1 is the time needed to reach the second target added, the
            // goal.
            ms_cyctime = ms_int.GetCycleTimeAt(1);

            // The start time is taken from the simulation clock, and the first update is scheduled
            // for start plus cycle time. For example, starting at 10.0 with a cycle time of 2.5
            // schedules 12.5.
            ms_starttime = Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed;
            ms_int.Interpolate(0.0, ref ms_mtar);
            controller.ScheduleCustomSimulationUpdate(CustomSimulationUpdateType.AfterServoUpdate, ms_starttime + ms_cyctime);
        }

        /// <summary>
        /// A reset ends any run in progress by way of CleanUp.
        /// </summary>
        public override void OnReset() {
            base.OnReset();
            CleanUp();
        }

        /// <summary>
        /// Shared teardown for both paths. It detaches the RRS and custom-update handlers and gives
        /// the tester and interpolator back to the robot rather than disposing them. It also
        /// disposes the run's target, clears the executed-event flag and forgets the executor and
        /// queued ids. Because the fields are nulled, repeated calls skip what was already
        /// released.
        /// </summary>
        private void CleanUp() {
            if (Jobmap != null) {
                var rrsMotionController = Jobmap.Robot.RrsController?.GetMotionController();
                if (rrsMotionController != null) {
                    rrsMotionController.TargetReached -= TargetReached;
                }

                var controller = Jobmap.Robot.Controller;
                if (controller != null && controller.IsValid) {
                    controller.CustomSimulationUpdate -= ProcessSimulationNode_CustomSimulationUpdate;
                }
                if (ms_mtest != null) {
                    Jobmap.Robot.ReleaseMotiontester();
                    ms_mtest = null;
                }

                if (ms_int != null) {
                    Jobmap.Robot.ReleaseMotionInterpolator();
                    ms_int = null;
                }
            }
            if (ms_mtar != null) {
                ms_mtar.Dispose();
                ms_mtar = null;
            }
            if (Statement != null) {
                Statement.ControlExecutedExEvent = false;
            }

            ms_cyctime = -1.0;
            ms_ex = null;
            m_rcsTargetIds.Clear();
        }

        /// <summary>
        /// Steps the fallback segment on each scheduled update. When ms_ex is null the run was
        /// already torn down, so the handler detaches itself and cleans up.
        /// </summary>
        private void ProcessSimulationNode_CustomSimulationUpdate(object sender, CustomSimulationUpdateEventArgs e) {
            if (ms_ex == null) {
                ((IRobotController)sender).CustomSimulationUpdate -= ProcessSimulationNode_CustomSimulationUpdate;
                CleanUp();
                return;
            }

            var controller = sender as IRobotController;
            // Time is measured from the run's start. With start 10.0 and an event at 12.5, t is
            // 2.5.
            double t = e.Time - ms_starttime;
            ms_int.Interpolate(t, ref ms_mtar);

            CheckReachability(ms_mtar, PointName);
            CheckSingularity(ms_mtar, PointName);

            var position = ((LinStatement)(Statement)).Positions[0];

            // Status is copied to the position only when the error bit is clear, so an error state
            // leaves the last good status shown.
            if (((int)ms_mtar.Status & (int)MotionStatus.Error) == 0) {
                position.Status = ms_mtar.Status;
            }
            // Updating the tester's target makes the display follow the interpolated pose.
            if (ms_mtest != null) {
                ms_mtest.CurrentTarget = ms_mtar;
            }

            // The tolerance of 1e-6 absorbs rounding, so t = 2.4999999 against a cycle time of 2.5
            // still ends the segment. The executor is captured before CleanUp nulls ms_ex, and the
            // run continues afterwards.
            if (t >= ms_cyctime - 1.0E-06) {
                var exe = ms_ex;
                CleanUp();
                exe.Continue();
            } else {
                // Otherwise the next update is requested again at the segment's end time.
                controller.ScheduleCustomSimulationUpdate(CustomSimulationUpdateType.AfterServoUpdate, ms_starttime + ms_cyctime);
            }
        }

        /// <summary>
        /// Offline pass used by UpdateStatusTurn and StartInterpolation. It moves the passed target
        /// to this command's point. The START state resets the index first. Any later call in the
        /// same pass returns with state END, the node text and an unchanged target. A successful
        /// call returns state OK.
        /// </summary>
        public override void ProcessSimulationNode(out string PrintMessage, ref IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info) {
            if (state == eSimulationState.eSIMSTATE_START) {
                ResetSimulationNode();
            }

            state = eSimulationState.eSIMSTATE_END;
            PrintMessage = m_nodText;

            if (m_SimPointIndex >= 1) return;

            var OrigJoints = motiontarget.GetAllJointValues();
            int OrigCfg = motiontarget.CurrentConfiguration;
            if (OrigCfg == -1) {
                OrigCfg = motiontarget.NearestConfiguration;
            }

            // Keeps the incoming configuration (or the nearest one if it is -1) and chooses joints
            // closest to the incoming ones, then marks the move as linear at velAbs * 1000.
            cksHelpers.putRslPointInMotionTargetNoStatusTurn(motiontarget, this.RslPoint, this.Jobmap.Robot);
            motiontarget.CurrentConfiguration = OrigCfg;
            cksHelpers.setClosestJoints(motiontarget, OrigJoints, this.m_Jobmap.Robot);
            motiontarget.UseJointValues = false;
            motiontarget.MotionType = MotionType.Linear;
            motiontarget.CartesianSpeed = velAbs * 1000;

            state = eSimulationState.eSIMSTATE_OK;
            m_SimPointIndex = 1;
        }

        // Technically not an error, just felt like printing a warning
        private void WarnForUnsupportedParameterValue() {
            string oritype = (string)GetParameterValueByName(PN_OriType);
            if (oritype == "#JOINT" || oritype == "#CONSTANT") {
                Jobmap.JobMaps.Msg.PrintMsg("MSG_LIN_WRISTPTP_CONSTANT_NOT_SUPPORTED_WARNING");
            }
        }

        /// <summary>
        /// Builds an RRS linear target with an absolute pose from the point's e6pos, plus its
        /// configuration, external joints, base, tool, flyby and dynamics, queues it and starts
        /// motion. The executor is resumed later from TargetReached.
        /// </summary>
        private void ProcessSimulationNodeRcs(IExecutor executor, IRrsMotionController rrsMotionController) {
            ms_ex = executor;

            var target = rrsMotionController.CreateTarget();
            target.RrsMotionType = RrsMotionType.LinearInterpolation;
            target.RrsTargetType = RrsTargetType.AbsoluteWrtObject;

            var targetPose = new rFrame(RslPoint.e6pos).GetMatrix();
            var cartesianTarget = new CartesianTarget(targetPose, true, true);
            target.CartesianPosition = cartesianTarget;

            var robotExecutor = executor as IRobotExecutor;
            var robotController = (robotExecutor?.Controller) as IRobotController;
            // Placing the robot configuration needs a robot executor and controller, so any other
            // executor throws.
            if (robotExecutor == null || robotController == null) throw new InvalidOperationException("Need a robot controller/executor instead of servo");

            var moduleId = rrsMotionController.ModuleId;
            // Module 1 takes a converted configuration number and joint turns computed per value
            // of the point. Module 50 takes an invariant-culture string, e.g. S 6 and T 27 give "S
            // 6 T 27". Any other module throws.
            if (moduleId == 1) {
                int s = cksHelpers.GetLANDALIASimConfigNrFromKrcConfigNr(RslPoint.S);
                int[] turns = RslPoint.Select(it => robotController.CalculateJointTurn(it)).ToArray();
                target.SetVCRrsConfiguration(s, turns);

            } else if (moduleId == 50) {
                target.RrsConfiguration = FormattableString.Invariant($"S {RslPoint.S} T {RslPoint.T}");
            } else {
                throw new InvalidOperationException("Unknown RCS type");
            }

            var externals = Jobmap.Robot.Controller.ExternalJoints;
            // Pairs the first values of e6pos with the controller's external joints, one per
            // joint, and takes the translational or rotational type from each joint definition.
            var jointTargets = RslPoint.e6pos.Take(externals.Count).Zip(
                externals,
                (double value, IJoint definition) => new RrsJointTarget(
                    true,
                    value,
                    definition.Type == JointType.Translational ? RrsJointTarget.JointType.Translational : RrsJointTarget.JointType.Rotational)
                ).ToArray();
            target.SetExternalJoints(jointTargets);

            target.BaseName = Jobmap.Robot.Bases.getRobotFrameName(RslPoint.BaseNo);
            target.ToolName = Jobmap.Robot.Tools.getRobotFrameName(RslPoint.ToolNo);
            target.UseExternalTcp = RslPoint.ExternalTCP;

            // With approximation on, the C_DIS flyby carries ApoDist, and the VC flyby distance is
            // ApoDist. With it off, the list stays empty and the distance is 0.
            bool isApproximate = Approximation == 1;
            var kssFlyKey = KukaFlybyQualifier.C_DIS;
            AccuracyMethod preferredMethod = AccuracyMethod.KssIndistinct;
            var rrsFlybyParameters = new List<FlybyParameterData>();
            if (isApproximate) {
                rrsFlybyParameters.Add(new FlybyParameterData(kssFlyKey, 0, ApoDist));
            }

            target.RrsFlybyData = new RrsFlybyParameters(kssFlyKey, isApproximate, rrsFlybyParameters);
            target.VCFlybyData = new VCFlybyParameters(preferredMethod, isApproximate ? ApoDist : 0);

            SetRcsOrientationInterpolationMode(ref target, rrsMotionController);

            // Acceleration is a percentage of the controller maximum; AccPerc 50 gives half of
            // MaxCartesianAcceleration. Orientation dynamics always use the controller maxima.
            var accel = AccPerc * 0.01 * Jobmap.Robot.Controller.MaxCartesianAcceleration;
            rrsMotionController.SetCartesianPositionDynamics(velAbs * 1000, accel, accel);

            var angVel = Jobmap.Robot.Controller.MaxAngularSpeed;
            var angAccel = Jobmap.Robot.Controller.MaxAngularAcceleration;
            rrsMotionController.SetCartesianOrientationDynamics(angVel, angAccel, angAccel, angVel, angAccel, angAccel);

            // The flag is raised before the target is queued and tells TargetReached to report the
            // statement as executed.
            Statement.ControlExecutedExEvent = true;

            var (success, id) = rrsMotionController.AddTarget(target);
            // On failure the flag is cleared and the executor continues at once, so the program is
            // not left waiting for a target that never arrives.
            if (!success) {
                IoC.Get<IMessageService>().AppendMessage("Failed to add a robot target", MessageLevel.Warning);
                    Statement.ControlExecutedExEvent = false;
                    executor.Continue();
                    return;
            }

            // The handler is attached only when the queue goes from empty to one id, so it stays
            // attached once while targets are pending.
            if (m_rcsTargetIds.Count == 0) {
                rrsMotionController.TargetReached += TargetReached;
            }

            m_rcsTargetIds.Enqueue(id);
            rrsMotionController.StartMotion();
        }

        /// <summary>
        /// Maps "#VAR", "#CONSTANT" and "#JOINT" to an orientation option and throws on any other
        /// value. Module 1 with "#JOINT" switches to wrist-in-joint interpolation with the variant
        /// option; every other case uses two-angle interpolation.
        /// </summary>
        private void SetRcsOrientationInterpolationMode(ref IRrsMotionTarget rrsTarget, IRrsMotionController rrsController) {
            var oriType = (string)GetParameterValueByName(PN_OriType);

            int oriConstnessOption;
            switch (oriType) {
                case "#VAR":
                    oriConstnessOption = KukaOrientationConstnessOption.Var;
                    break;
                case "#CONSTANT":
                    oriConstnessOption = KukaOrientationConstnessOption.Const;
                    break;
                case "#JOINT":
                    oriConstnessOption = KukaOrientationConstnessOption.Joint;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(oriType));
            }

            var modeId = StandardInterpolationModes.TwoAngle;
            if (rrsController.ModuleId == 1 &&
                oriConstnessOption == KukaOrientationConstnessOption.Joint) {
                modeId = StandardInterpolationModes.WristInJoint;
                oriConstnessOption = StandardOrientationConstnessOption.Variant;
            }

            rrsTarget.RrsOrientationInterpolationMode = new RrsOrientationInterpolationMode(modeId, oriConstnessOption);
        }

        /// <summary>
        /// Ignores events for any target other than the oldest pending id. Reset resumes the
        /// executor and keeps the id queued. Trigger reports execution, resumes only if the
        /// executor is still on this statement, and dequeues. Touch reports execution and dequeues
        /// without resuming. When the queue empties, CleanUp runs; any other event type throws.
        /// </summary>
        private void TargetReached(object sender, TargetReachedEventArgs e) {
            if (e.TargetId != m_rcsTargetIds.Peek()) {
                return;
            }

            switch (e.EventType) {
                case TargetReachedEventType.Reset:
                    ms_ex.Continue();
                    break;
                case TargetReachedEventType.Trigger:
                    if (Statement.ControlExecutedExEvent) {
                        ms_ex.NotifyStatementExecutedEx(Statement);
                    }
                    if (ms_ex.CurrentStatement == Statement) {
                        ms_ex.Continue();
                    }

                    m_rcsTargetIds.Dequeue();
                    if (m_rcsTargetIds.Count == 0) {
                       CleanUp();
                    }
                    break;
                case TargetReachedEventType.Touch:
                    if (Statement.ControlExecutedExEvent) {
                        ms_ex.NotifyStatementExecutedEx(Statement);
                    }

                    m_rcsTargetIds.Dequeue();
                    if (m_rcsTargetIds.Count == 0) {
                        CleanUp();
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(e.EventType));
            }
        }

        /// <summary>
        /// Builds a segment from the given target to this command's point and returns its duration.
        /// The same target object is added as the start, moved by ProcessSimulationNode and added
        /// again as the goal.
        /// </summary>
        public override double StartInterpolation(IMotionTarget from) {
            ms_int2 = Jobmap.Robot.Controller.CreateMotionInterpolator();
            ms_int2.AddTarget(from);
            eSimulationState state = eSimulationState.eSIMSTATE_START;
            eSimulationInfo info = eSimulationInfo.eSIMINFO_NOINFO;
            string s;
            ProcessSimulationNode(out s, ref from, ref state, ref info);
            ms_int2.AddTarget(from);
            return ms_int2.GetCycleTimeAt(1);
        }

        /// <summary>
        /// Must follow StartInterpolation, which creates ms_int2; length is passed straight to that
        /// interpolator.
        /// </summary>
        public override void Interpolate(double length, ref IMotionTarget target) {
            ms_int2.Interpolate(length, ref target);
        }

        /// <summary>
        /// Disposes the interpolator created by StartInterpolation.
        /// </summary>
        public override void EndInterpolation() {
            if (ms_int2 != null) {
                ms_int2.Dispose();
                ms_int2 = null;
            }
        }

        //
        //   XML functions
        //
        public override void xmlGet(XmlElement xmlSubElement) {
            //  Parametery disable event which trigger event "Property Changed" 
            m_RaiseParametersChangedEvent = false;

            // Only "Parameters" and "Position" children are read; other elements and unknown
            // attribute names are ignored. XmlConvert parses with the invariant culture and throws
            // on malformed numbers.
            foreach (XmlElement xmlNode in xmlSubElement.ChildNodes) {
                switch (xmlNode.Name) {
                    case "Parameters":
                        foreach (XmlAttribute attr in xmlNode.Attributes) {
                            switch (attr.Name) {
                                case PN_VelLin:
                                    velAbs = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case PN_Acc:
                                    AccPerc = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case PN_ApoDist:
                                    ApoDist = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "Approximation":
                                    Approximation = XmlConvert.ToInt32(attr.Value);
                                    break;
                                case "LDatName":
                                    LDatName = attr.Value;
                                    break;
                            }
                        }
                        break;
                    case "Position":
                        // The current point is copied, the attributes that are present overwrite
                        // its fields, and it is written back once after the loop. A missing
                        // attribute therefore keeps its previous value.
                        rRSLPoint pos = this.RslPoint;

                        foreach (XmlAttribute attr in xmlNode.Attributes) {
                            switch (attr.Name) {
                                case "PointName":
                                    // PointName is applied at once through its setter, with its
                                    // normalisation, and not through the copied point.
                                    PointName = attr.Value;
                                    break;
                                case "BaseNo":
                                    pos.BaseNo = XmlConvert.ToInt32(attr.Value);
                                    break;
                                case "ToolNo":
                                    pos.ToolNo = XmlConvert.ToInt32(attr.Value);
                                    break;
                                case "ExternalTCP":
                                    pos.ExternalTCP = XmlConvert.ToInt32(attr.Value) != 0;
                                    break;
                                case "A1":
                                    pos.A1 = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "A2":
                                    pos.A2 = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "A3":
                                    pos.A3 = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "A4":
                                    pos.A4 = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "A5":
                                    pos.A5 = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "A6":
                                    pos.A6 = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "X":
                                    pos.e6pos.x = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "Y":
                                    pos.e6pos.y = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "Z":
                                    pos.e6pos.z = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "A":
                                    pos.e6pos.a = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "B":
                                    pos.e6pos.b = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "C":
                                    pos.e6pos.c = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "S":
                                    pos.S = XmlConvert.ToInt32(attr.Value);
                                    break;
                                case "T":
                                    pos.T = XmlConvert.ToInt32(attr.Value);
                                    break;
                                case "E1":
                                    pos.e6pos.E1 = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "E2":
                                    pos.e6pos.E2 = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "E3":
                                    pos.e6pos.E3 = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "E4":
                                    pos.e6pos.E4 = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "E5":
                                    pos.e6pos.E5 = XmlConvert.ToDouble(attr.Value);
                                    break;
                                case "E6":
                                    pos.e6pos.E6 = XmlConvert.ToDouble(attr.Value);
                                    break;
                            }
                        }
                        this.RslPoint = pos;
                        break;
                }
            }
            // The base reads its own part after this class's values are set; afterwards the
            // variables are pushed to the robot and the statement, and change events are switched
            // back on.
            base.xmlGet(xmlSubElement);

            UpdateParameterVariablesInRobot();
            UpdateParameterVariablesInStatement();

            m_RaiseParametersChangedEvent = true;
        }

        public override void Edit() {
            base.Edit();
        }

        /// <summary>
        /// Replaces "__ReferencePoint__" in both generated outputs with "***REF***" when this is a
        /// reference position, and removes it otherwise.
        /// </summary>
        public override bool GenerateCode(out string outSrc, out string outDat, string TemplateSrc, string templateDat, bool updateRv = true) {
            var result = base.GenerateCode(out outSrc, out outDat, TemplateSrc, templateDat, updateRv);

            string refPointString = this.IsReferencePosition ? "***REF***" : string.Empty;

            outSrc = outSrc.Replace("__ReferencePoint__", refPointString);
            outDat = outDat.Replace("__ReferencePoint__", refPointString);

            return result;
        }

        /// <summary>
        /// True only when the statement is a LinStatement with at least one position whose
        /// ReferencePoint property is visible and set to true.
        /// </summary>
        public bool IsReferencePosition {
            get {
                var cmd = Statement as LinStatement;
                if (cmd != null && cmd.Positions.Count > 0) {
                    var prop = cmd.Positions[0].GetProperty("ReferencePoint");
                    if (prop != null && prop.IsVisible) {
                        return (bool)prop.Value;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Ends any run through CleanUp, disposes the remaining interpolators and target,
        /// unsubscribes from the event aggregator and detaches the code-generation handler before
        /// the base dispose.
        /// </summary>
        protected override void Dispose(bool disposing) {
            CleanUp();

            if (ms_mtar != null) {
                ms_mtar.Dispose();
                ms_mtar = null;
            }
            if (ms_int != null) {
                ms_int.Dispose();
                ms_int = null;
            }

            if (ms_int2 != null) {
                ms_int2.Dispose();
                ms_int2 = null;
            }

            var eventAggregator = IoC.Get<IEventAggregator>();
            eventAggregator?.Unsubscribe(this);

            var codegenprop = Jobmap?.Robot?.robot?.GetProperty("CodeGenTemplatesVersion");
            if (codegenprop != null) {
                codegenprop.PropertyChanged -= CodeGen_PropertyChanged;
            }


            base.Dispose(disposing);
        }

        /// <summary>
        /// Only a selection of this statement's first position frame triggers an update.
        /// </summary>
        public void Handle(ItemSelectedMessage<IPositionFrame> message) {
            var mypos = ((IPositionStatement)this.Statement).Positions[0];

            if (message.SelectedObject != mypos) {
                return; // some other statement's positionframe
            }

            updateReferencePositionVisibility();
        }

        public void Handle(ItemSelectedMessage<IStatement> message) {
            if (message.SelectedObject != this.Statement) {
                return; // some other statement
            }

            updateReferencePositionVisibility();
        }

        /// <summary>
        /// Shows the first position's ReferencePoint property only when this command's parent is a
        /// PathCmd. That visibility gates the toggle menu entry, IsReferencePosition and the marker
        /// written by GenerateCode.
        /// </summary>
        public void updateReferencePositionVisibility() {
            var mypos = ((IPositionStatement)this.Statement).Positions[0];
            mypos.GetProperty("ReferencePoint").IsVisible = this.Parent is PathCmd;
        }
    }
}
