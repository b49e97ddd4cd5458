/*
 * Models a circular-motion command in a job map: it keeps an auxiliary point and an end point as
 * parameters and builds a circle through the start position, the auxiliary point and the end
 * point. That circle is used to draw the path, to place the robot while teaching and to drive
 * simulation. There are two execution routes. When the robot's RRS controller uses RCS, a via
 * target and an end target go to its motion controller, and TargetReached events advance the
 * executor. Otherwise a step state machine in ProcessSimulationNode, re-entered through
 * CustomSimulationUpdate callbacks, computes each pose from a trapezoidal speed profile along the
 * arc. The circle geometry lives in shared fields that CalculateCircleParameters fills and that
 * getTarget and LinePositions read, so m_p0, m_p1 and m_p2 must be loaded before it runs.
 */
namespace NordaVio.Applications.JobMap.JobMapCommands {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.ComponentModel;
    using VisualComponents.Create3D;
    using VisualComponents.Create3D.Rrs;
    using VisualComponents.Create3D.Rrs.Kuka;
    using NordaVio.Applications;
    using NordaVio.Applications.Types;
    using NordaVio.Applications.Helpers;
    using NordaVio.Applications.Interfaces;
    using NordaVio.Applications.Services;
    using NordaVio.Applications.ViewModels;
    using NordaVio.Applications.JobMap.JobMapCommands;
    using Caliburn.Micro;
    using System.Windows; 


    /// <summary>
    /// A job-map command for a CIRC move. It also implements IkbTouchupable, so its aux or end
    /// point can be re-taught through TouchUp.
    /// </summary>
    public class CircCmd : ParCmd2Base, IkbTouchupable {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// vbEpsilon (1e-5) is the tolerance for near-zero lengths, radii and arc angles in the
        /// circle math. The other constants are fixed decimal forms of pi multiples and
        /// degree/radian factors, used in place of Math.PI.
        /// </summary>
        private const double vbEpsilon = 1e-05;
        private const double vbPI = 3.14159265358979;
        private const double vb05PI = 1.5707963267949;
        private const double vb2PI = 6.2831853071795;
        private const double vbDeg2Rad = 0.017453292519943;
        private const double vbRad2Deg = 57.2957795130823;

        /// <summary>
        /// The key, image, node text, button file and XML key passed to the base Initialize so the
        /// job map can identify and display this command type.
        /// </summary>
        public const string C_XMLKEY = "MotCircCmd";
        public const string C_BTNFILE = "applications_circ.btn";
        public const string C_IMGKEY = "imgCIRC";
        public const string C_NODKEY = "CIRC__";
        public const string C_NODTXT = "CIRC";
        public const string C_TOOLTIP = "TT_COMMAND_CIRC";

        /// <summary>
        /// Parameter names for GetParameter and GetParameterValueByName. OriType and CircType hold
        /// strings such as "#VAR" or "#BASE", and Continuous holds "1" for a fly-by move.
        /// </summary>
        public const string PN_AuxPoint = "AuxPoint";
        public const string PN_EndPoint = "EndPoint";
        public const string PN_Continuous = "Continuous";
        public const string PN_LData = "LData";
        public const string PN_Vel = "Vel";
        public const string PN_Acc = "Acc";
        public const string PN_ApoDist = "ApoDist";
        public const string PN_OriType = "OriType";
        public const string PN_CircType = "CircType";
        public const string PN_CollisionDetectorSet = "CollisionDetectorSet";

        #region 
        /// <summary>
        /// Builds the command around an existing statement. The base constructor receives the
        /// statement, and no job-map initialisation happens here.
        /// </summary>
        public CircCmd(CustomStatementBase statement) : base(statement) { }
        public CircCmd() { }

        /// <summary>
        /// Initialises the base with this command's keys. Unlike Initialize(JobMapViewModel), it
        /// does not hook the templates-version property, so collision-detector visibility is not
        /// set on this path.
        /// </summary>
        public CircCmd(JobMapViewModel jobmap) {
            base.Initialize(jobmap, CircCmd.C_NODKEY, CircCmd.C_IMGKEY, CircCmd.C_NODTXT, CircCmd.C_BTNFILE, CircCmd.C_XMLKEY);
        }

        /// <summary>
        /// Returns at once when m_initialized is already set, so the base setup and the property
        /// subscription run only on the first call. It always reports true.
        /// </summary>
        public override bool Initialize(JobMapViewModel jobmap) {
            if (this.m_initialized) { return true; }
            base.Initialize(jobmap, CircCmd.C_NODKEY, CircCmd.C_IMGKEY, CircCmd.C_NODTXT, CircCmd.C_BTNFILE, CircCmd.C_XMLKEY);

            initKSSDependency();

            return true;
        }

        //####################################################### NEW SECTION #####################################################


        private void initKSSDependency() { 
            // param-channel for codegendependent param-contraints
            // kss85: CollisionDetectorSet only visible
            // kss82: CollisionDetectorSet invisible
            IProperty prop = Jobmap.Robot.robot.GetProperty("CodeGenTemplatesVersion");

            // Applies the visibility for the value the templates version holds right now. Later
            // changes arrive through CodeGen_PropertyChanged.
            setCDVisibility(prop.Value as string);

            // Removing the handler before adding it keeps exactly one subscription even if this
            // method runs more than once on the same command.
            prop.PropertyChanged -= CodeGen_PropertyChanged;
            prop.PropertyChanged += CodeGen_PropertyChanged;
        }
        /// <summary>
        /// Shows the collision-detector parameter only when the templates name starts with the
        /// tested prefix and hides it for any other name. Returns false, changing nothing, when
        /// there is no statement or the statement lacks that property. The argument is used with
        /// StartsWith directly, so it must be a non-null string.
        /// </summary>
        private bool setCDVisibility(string codegentemplatesname) { 
            if (this.Statement == null)
                return false;

            IProperty propCD = this.Statement.GetProperty(CircCmd.PN_CollisionDetectorSet);
            if (propCD == null)
                return false;

            if (codegentemplatesname.StartsWith("KSS 8.5"))  
                propCD.IsVisible = true;
            else
                propCD.IsVisible = false;

            return true;
        }

        /// <summary>
        /// Reacts only to changes of the property's Value. When the command can no longer apply
        /// visibility because its statement or property is gone, it detaches itself so later
        /// template changes are ignored.
        /// </summary>
        private void CodeGen_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            IProperty prop = sender as IProperty;
            if (e.PropertyName == "Value") {
                if (!setCDVisibility(prop.Value as string))
                    prop.PropertyChanged -= CodeGen_PropertyChanged;
            }
        }

        //#########################################################################################################################


        public bool InitializeFromCurrentPos(JobMapViewModel jobmap) {
            // Teaches the command from the robot's current pose. The end point becomes the current
            // position. The aux point becomes the current pose too, unless a previous PTP or
            // PTP-home command exists; in that case a point off the chord between that command's
            // target and the current pose is used. Both points and the CPDAT declaration are then
            // written to the robot variables and the statement. If the controller is known, the
            // speed is set to its maximum.
            using (IMotionTarget ctarget = this.Jobmap.Robot.Controller.CreateTarget()) {
                rRSLPoint rslPointNow = cksHelpers.GetRSLPointFromCurrentPosition(this.Jobmap.Robot.Controller, jobmap.Robot);
                rRSLPoint rslPointAux = rslPointNow;
                CheckExternalBaseTool(rslPointNow);
                IMotionTarget tmpTarget = this.Jobmap.Robot.Controller.CreateTarget();
                // Only PTP and PTP-home commands count as the reference start. Without one, the
                // aux point stays equal to the end point.
                IkbJobMapCommand cmd = JobMapViewModel.SearchPrevCommandByType(this, typeof(PtpCmd), typeof(PtpHomeCmd));
                if (cmd != null) {
                    // Runs the job from the start to that PTP command so tmpTarget holds the pose
                    // the robot has there. That pose is the arc start used for the aux-point
                    // guess.
                    this.Jobmap.RunFromStartToGoal(this, cmd, ref tmpTarget, true);
                    Matrix m1 = tmpTarget.TargetMatrix;
                    Matrix m2 = new rFrame(rslPointNow.e6pos).GetMatrix();
                    Matrix interMatrix = new Matrix();
                    // The chord midpoint between the PTP pose (m1) and the current pose (m2) is
                    // the base of the aux point.
                    interMatrix.SetP((m1.GetP() + m2.GetP()) / 2);
                    Vector3 m1Quat = m1.GetQuaternion();
                    Vector3 m2Quat = m2.GetQuaternion();
                    // Orientation is the component-wise average of the two quaternions, with no
                    // normalisation. It only feeds GetN below, which picks the direction of the
                    // offset.
                    interMatrix.SetQuaternion(new Vector3((m1Quat.X + m2Quat.X) / 2, (m1Quat.Y + m2Quat.Y) / 2, (m1Quat.Z + m2Quat.Z) / 2, (m1Quat.W + m2Quat.W) / 2));
                    Vector3 startEndDistance = m2.GetP() - m1.GetP();
                    double angleDistance = startEndDistance.Length / 2;
                    // The offset direction is perpendicular to both the averaged frame's N axis
                    // and the chord. Its length is half the chord, so the aux point lies on the
                    // circle that has the chord as its diameter. Example: start (0,0,0) and end
                    // (200,0,0) give midpoint (100,0,0), and the aux point sits 100 mm away from
                    // it across the chord.
                    Vector3 quatDiff = Vector3.Cross(interMatrix.GetN(), startEndDistance);
                    quatDiff.Normalize();
                    Matrix newMatrixRotated = interMatrix;
                    newMatrixRotated.SetP(interMatrix.GetP() + angleDistance * quatDiff);
                    // Only the position is copied into the aux point. Its orientation, turn and
                    // external axes stay those of the current pose.
                    rslPointAux.e6pos.SetPos(newMatrixRotated.GetFrame().GetPos());
                }

                tmpTarget.Dispose();
                tmpTarget = null;
                // Set while the three parameters are written. It is cleared only after the using
                // block, just before the single OnParametersChanged call.
                this.UpdatingParameters = true;

                CPointParameter auxParameter = this.GetParameter(CircCmd.PN_AuxPoint) as CPointParameter;
                rNamedRslPoint namedRslPointAux = auxParameter.NamedRslPoint;

                namedRslPointAux.rslPoint = rslPointAux;


                CPointParameter endParameter = this.GetParameter(CircCmd.PN_EndPoint) as CPointParameter;
                rNamedRslPoint namedRslPointEnd = endParameter.NamedRslPoint;

                namedRslPointEnd.rslPoint = rslPointNow;

                CDeclarationParameter declarationParameter = this.GetParameter(CircCmd.PN_LData) as CDeclarationParameter;
                rDeclarationInfo declInfo = declarationParameter.DeclarationInfo;
                // The motion-data declaration is named after the aux point with a "CPDAT" prefix.
                // GetNewName is asked for a free name only when the current name differs, so
                // re-teaching with an unchanged point keeps the name.
                if (declInfo.name != ("CPDAT" + namedRslPointAux.name)) { declInfo.name = declarationParameter.GetNewName("CPDAT" + namedRslPointAux.name, null, null); }

                auxParameter.Value = namedRslPointAux;
                auxParameter.UpdateParameterVariableInRobot();
                auxParameter.SaveParameterInStatement();

                endParameter.Value = namedRslPointEnd;
                endParameter.UpdateParameterVariableInRobot();
                endParameter.SaveParameterInStatement();

                // AutoCleanUp is on only while this declaration value is written and is turned off
                // again right after saving.
                declarationParameter.AutoCleanUp = true;
                declarationParameter.Value = declInfo;
                declarationParameter.UpdateParameterVariableInRobot();
                declarationParameter.SaveParameterInStatement();
                declarationParameter.AutoCleanUp = false;

                this.Jobmap.Robot.UpdateRobotPositionOnScreenRender(ctarget);

                IRobotController controller = jobmap.Robot?.robot?.GetRobot().RobotController;

                if (controller != null) {
                    // The Vel parameter holds one thousandth of the controller's cartesian speed
                    // unit. getTarget and the RCS path multiply it by 1000 again.
                    SetParameterValueByName(PN_Vel, controller.MaxCartesianSpeed / 1000);
                }
            }
            this.UpdatingParameters = false;
            this.OnParametersChanged();
            return true;
        }

      

        /// <summary>
        /// Stops simulation state through CleanUp and detaches the templates-version handler before
        /// base disposal. Each step tolerates a missing job map, robot or property.
        /// </summary>
        protected override void Dispose(bool disposing) {
            this.CleanUp();
            var prop = Jobmap?.Robot?.robot?.GetProperty("CodeGenTemplatesVersion");
            if (prop != null) {
                prop.PropertyChanged -= this.CodeGen_PropertyChanged;
            }

            base.Dispose(disposing);
        }
        #endregion

        #region OnParameterChanged

        /// <summary>
        /// After the base handling, tells a CircStatement that its line positions changed so the
        /// drawn arc is rebuilt through LinePositions.
        /// </summary>
        public override void OnParametersChanged() {
            base.OnParametersChanged();
            CircStatement cs = this.Statement as CircStatement;
            if (cs != null) { cs.RaiseLinePositionsChanged(); }
        }
        #endregion

        #region UpdateRobotPosition



        /// <summary>
        /// Sets the robot position and orientation (XYZ and ABC) according to teach data.
        /// </summary>
        /// <param name="pointIndex">Index of the teach point, starting at 1</param>
        public override void UpdateRobotPosition(int pointIndex) {
            // Shows the robot at a taught point of this command. Index 0 shows the start of the
            // arc with this command's base, tool and external TCP. Any other index shows the end
            // reached by RunToEnd. The motion target is always disposed in finally.
            base.UpdateRobotPosition(pointIndex);

            IMotionTarget target = null;

            try
            {
                target = this.Jobmap.Robot.Controller.CreateTarget();
                string PrintMessage;
                rRSLPoint rslpoint;
                // The move is rebuilt from the last PTP or PTP-home command before this one. When
                // none is found, an error message is printed.
                IkbJobMapCommand prevCommand = JobMapViewModel.SearchPrevCommandByType(this, typeof(PtpCmd), typeof(PtpHomeCmd));
                if (prevCommand == null) { Jobmap.JobMaps.Msg.PrintMsg("ERR_NO_PREVIOUS_PTP_POINT_FOUND"); }
                Jobmap.RunFromStartToGoal(this, prevCommand, ref target, true);

                // Index 0 runs only the START step of the state machine (case 0). That step
                // configures the target's frames and circle data but does not move it along the
                // arc. The reset before and after leaves m_SimPointIndex at 0 for later runs.
                if (pointIndex == 0)
                {
                    ResetSimulationNode();
                    eSimulationState state = eSimulationState.eSIMSTATE_START;
                    eSimulationInfo info = eSimulationInfo.eSIMINFO_NOINFO;
                    ProcessSimulationNode(out PrintMessage, ref target, ref state, ref info);
                    ResetSimulationNode();
                }
                else
                {
                    // Other indexes run the job through this command to its end pose.
                    this.Jobmap.RunToEnd(this, target);
                }

                cksHelpers.getRslPointFromMotionTarget(target, out rslpoint, Jobmap.Robot);

                Jobmap.Robot.UpdateRobotPositionOnScreenRender(target);
            }
            finally {
                target?.Dispose();
            }

        }
        #endregion

        #region LinePositions


        /// <summary>
        /// Finds the start position of the arc for drawing. It walks backwards through the command
        /// tree. At the first command whose statement is an IPositionStatement, it takes that
        /// statement's last position and re-expresses it for this command's tool and base. It gives
        /// up with false at an IConnectingLinePoint, or when the walk runs out of commands.
        /// </summary>
        private bool FindPreviousPosition(out Vector3 result) {
            IkbJobMapCommand prev = this.FindPreviousCommand(this);
            while (prev != null) {
                if (prev.Statement != null) {
                    if (prev.Statement is IPositionStatement) {
                        // The robot base is used unless the CIRC statement has its own Base, in
                        // which case the result is expressed relative to that base.
                        Matrix robotBaseTM = this.Jobmap.Robot.Controller.RobotWorldNode.TransformationInWorld;
                        Matrix globalBase = robotBaseTM;
                        if (((CircStatement)this.Statement).Base != null) {
                            // Use specified base if used in CIRC command
                            globalBase = ((CircStatement)this.Statement).Base.TransformationInWorld;
                        }

                        IPositionStatement prevInstruction = (IPositionStatement)prev.Statement;
                        // Only the last position of the previous statement matters; that is where
                        // this arc starts.
                        IPositionFrame prevPointPosition = prevInstruction.Positions[prevInstruction.Positions.Count - 1];

                        // Each tool offset is taken relative to the flange, so it is the identity
                        // when a statement has no tool.
                        Matrix prevTool = Matrix.Identity;
                        if (prevInstruction.Tool != null) {
                            prevTool = this.Jobmap.Robot.Controller.FlangeNode.TransformationInWorld.Inverse() * prevInstruction.Tool.TransformationInWorld;
                        }

                        Matrix currentTool = Matrix.Identity;
                        if (((CircStatement)Statement).Tool != null) {
                            currentTool = this.Jobmap.Robot.Controller.FlangeNode.TransformationInWorld.Inverse() * ((CircStatement)this.Statement).Tool.TransformationInWorld;
                        }

                        // Swapping the previous tool for this command's tool moves the point from
                        // the old TCP to the new one. The result is then taken from the robot base
                        // into the selected base, and only its translation is returned.
                        Matrix flangeTrans = prevTool.Inverse() * currentTool;
                        Matrix robotBaseRelative = robotBaseTM.Inverse() * prevPointPosition.TransformationInWorld;
                        Matrix flangePosition = robotBaseRelative * flangeTrans;
                        Matrix positionRelativeToBase = globalBase.Inverse() * robotBaseTM * flangePosition;
                        result = positionRelativeToBase.GetP();
                        return true;
                    }
                    else if (prev.Statement is IConnectingLinePoint) { result = new Vector3(); return false; }
                    else if (prev.Statement is IPositionStatement || prev.Statement is IConnectingLinePoint) {
                        break;
                    }
                }
                prev = this.FindPreviousCommand(prev);
            }

            result = new Vector3();
            return false;
        }

        /// <summary>
        /// Steps to the command before cmd in depth-first order. It takes the previous sibling and,
        /// if that sibling has children, descends to its deepest last child. With no previous
        /// sibling it repeats the step from the parent, so a parent itself is never returned. The
        /// result is null once the root is passed.
        /// </summary>
        private IkbJobMapCommand FindPreviousCommand(IkbJobMapCommand cmd) {
            if (cmd == null) { return null; }
            IkbJobMapCommand node = JobMapViewModel.GetPreviousSibling(cmd);
            while (node != null && node.CanHaveChildren && node.Children.Count > 0) { node = node.Children[node.Children.Count - 1]; }
            return (node == null) ? this.FindPreviousCommand(cmd.Parent) : node;
        }

        //######################################################### NEW SECTION #####################################################
        private bool initLinePositionCalculations() {
            // Prepares the shared circle and profile fields for drawing, the same way case 0 of
            // ProcessSimulationNode does for simulation. The difference is that the start comes
            // from FindPreviousPosition and its orientation is zero. Returns false without
            // touching the fields when no start is found or while a simulation run has set ms_ex.
            Vector3 prevPos;

            if (!this.FindPreviousPosition(out prevPos)) { return false; }
            if (this.ms_ex != null) { return false; }

            rNamedRslPoint namedRslPointAux = (rNamedRslPoint)this.GetParameterValueByName(CircCmd.PN_AuxPoint);
            this.m_p1[0] = namedRslPointAux.rslPoint.e6pos.x;
            this.m_p1[1] = namedRslPointAux.rslPoint.e6pos.y;
            this.m_p1[2] = namedRslPointAux.rslPoint.e6pos.z;
            this.m_MidRefBase = new rTMatrix(namedRslPointAux.rslPoint.e6pos.x, namedRslPointAux.rslPoint.e6pos.y, namedRslPointAux.rslPoint.e6pos.z, namedRslPointAux.rslPoint.e6pos.a, namedRslPointAux.rslPoint.e6pos.b, namedRslPointAux.rslPoint.e6pos.c);
            this.m_Temp_AuxPointName = namedRslPointAux.name;

            rNamedRslPoint namedRslPointEnd = (rNamedRslPoint)this.GetParameterValueByName(CircCmd.PN_EndPoint);
            this.m_SimEndpoint = namedRslPointEnd.rslPoint;
            this.m_p2[0] = namedRslPointEnd.rslPoint.e6pos.x;
            this.m_p2[1] = namedRslPointEnd.rslPoint.e6pos.y;
            this.m_p2[2] = namedRslPointEnd.rslPoint.e6pos.z;
            this.m_EndRefBase = new rTMatrix(namedRslPointEnd.rslPoint.e6pos.x, namedRslPointEnd.rslPoint.e6pos.y, namedRslPointEnd.rslPoint.e6pos.z, namedRslPointEnd.rslPoint.e6pos.a, namedRslPointEnd.rslPoint.e6pos.b, namedRslPointEnd.rslPoint.e6pos.c);
            this.m_Temp_EndPointName = namedRslPointEnd.name;

            // SetClosestJoints compares with m_simStartpoint, which this method does not set, so
            // the value left by the last simulation step 0 is used.
            this.SetClosestJoints();

            this.m_p0[0] = prevPos.X;
            this.m_p0[1] = prevPos.Y;
            this.m_p0[2] = prevPos.Z;

            // Only the start position is known here, so the start frame gets zero A, B and C
            // angles.
            this.m_StartRefBase = new rTMatrix(this.m_p0[0], this.m_p0[1], this.m_p0[2], 0, 0, 0);

            this.CalculateCircleParameters();

            this.m_SimStartTime = 0;

            // mm/sec
            this.m_SimVel = (double)this.GetParameterValueByName(CircCmd.PN_Vel);

            // ((MaxCartesianAccel base 10m/s^2 * acc[in %])[ => m/s-2 ] / 1000)[ => mm/s-2 ]
            IProperty prop = ((IPropertyContainer)this.Jobmap.Robot.Controller).GetProperty("MaxCartesianAccel");
            if (prop != null) {
                // The Acc parameter is a percentage of MaxCartesianAccel, scaled by 0.001.
                // Example: Acc 50 with MaxCartesianAccel 10000 gives 50 * 0.01 * 10000 * 0.001 =
                // 5. Without the property, Acc 50 gives 50 * 0.01 * 2.0 = 1.
                this.m_SimAcc = (double)this.GetParameterValueByName(CircCmd.PN_Acc) * 0.01 * ((double)prop.Value) * 0.001;
            }
            else {
                this.m_SimAcc = (double)this.GetParameterValueByName(CircCmd.PN_Acc) * 0.01 * 2.0;
            }

            // Arc length rho * Radius / 1000, in the unit of Vel. If reaching Vel would take more
            // than the whole arc, the profile becomes a triangle. Example with Acc 5, rho = pi/2
            // and Radius 200: the length is 0.31416. Vel 2 gives rV = 0.8, so Vel drops to sqrt(5
            // * 0.31416) ≈ 1.2533 with T1 = T2 ≈ 0.2507 and T3 ≈ 0.5013. Vel 0.5 gives T1 = 0.1,
            // T2 ≈ 0.6283 and T3 ≈ 0.7283.
            double rad_mm = (this.m_circleParameters.rho * this.m_circleParameters.Radius) / 1000.0;
            double vel_squared = Math.Pow(this.m_SimVel, 2);
            double rV = vel_squared / this.m_SimAcc;
            if (rV > rad_mm) {
                this.m_SimVel = Math.Sqrt(this.m_SimAcc * rad_mm);
                this.m_SimT1 = Math.Sqrt(rad_mm / this.m_SimAcc);
                this.m_SimT2 = this.m_SimT1;
                this.m_SimT3 = 2.0 * this.m_SimT1;
            }
            else {
                this.m_SimT1 = this.m_SimVel / this.m_SimAcc;
                this.m_SimT2 = rad_mm / this.m_SimVel;
                this.m_SimT3 = this.m_SimT2 + this.m_SimT1;
            }

            return true;
        }

        //#########################################################################################################################



        public ReadOnlyCollection<Vector3> LinePositions {
            // Builds the polyline that draws the arc. It samples the circle every 0.1 rad of arc
            // angle and appends the end point. If the circle can't be set up, it returns just the
            // aux and end points. The points come out in the command's base and are then mapped
            // into the robot-base frame.
            get {
                IConnectingLinesService connectinglinesservice = IoC.Get<IConnectingLinesService>(null);
                var results = new List<Vector3>();

                // A re-entrant read during a calculation returns an empty list rather than running
                // again over the shared circle fields.
                if (this.m_CalculatingLinepositions) { return new ReadOnlyCollection<Vector3>(results); }

                this.m_CalculatingLinepositions = true;

                IMotionTarget tmpTarget = null;
                IMotionTarget target = null;
                Matrix transform = Matrix.Identity;            


                try {
                    // The connecting-lines service is put into update mode for the whole
                    // calculation; finally always ends it, even after an exception.
                    connectinglinesservice.BeginUpdate();


                    // Without a usable start position, or during simulation, the line is just aux
                    // point then end point.
                    if (!this.initLinePositionCalculations()) {
                        rNamedRslPoint namedRslPointAux = (rNamedRslPoint)this.GetParameterValueByName(CircCmd.PN_AuxPoint);
                        rNamedRslPoint namedRslPointEnd = (rNamedRslPoint)this.GetParameterValueByName(CircCmd.PN_EndPoint);
                        results.Add(new Vector3(namedRslPointAux.rslPoint.e6pos.x, namedRslPointAux.rslPoint.e6pos.y, namedRslPointAux.rslPoint.e6pos.z));
                        results.Add(new Vector3(namedRslPointEnd.rslPoint.e6pos.x, namedRslPointEnd.rslPoint.e6pos.y, namedRslPointEnd.rslPoint.e6pos.z));

                    }
                    else {
                        


                        rRSLPoint resultpoint = new rRSLPoint();
                        // The sample step is 0.1 in rho, which is radians of arc angle, not
                        // millimetres.
                        double delta = 0.1;

                        this.m_circleParameters.rho_interpolation = 0;
                        // Arcs shorter than one step are drawn as the two taught points only.
                        if (this.m_circleParameters.rho < delta) {
                            #region
                            rNamedRslPoint namedRslPointAux = (rNamedRslPoint)this.GetParameterValueByName(CircCmd.PN_AuxPoint);
                            rNamedRslPoint namedRslPointEnd = (rNamedRslPoint)this.GetParameterValueByName(CircCmd.PN_EndPoint);
                            results.Add(new Vector3(namedRslPointAux.rslPoint.e6pos.x, namedRslPointAux.rslPoint.e6pos.y, namedRslPointAux.rslPoint.e6pos.z));
                            results.Add(new Vector3(namedRslPointEnd.rslPoint.e6pos.x, namedRslPointEnd.rslPoint.e6pos.y, namedRslPointEnd.rslPoint.e6pos.z));
                            #endregion
                        }
                        else {
                            #region
                            double totalTraveledDistance = 0;
                            
                            // Samples rho_interpolation at 0, 0.1, 0.2 and so on while the running
                            // total stays within rho. Example: rho = pi (3.1416) gives about 32
                            // samples, 0 through 3.1, then the end point is appended. Each sample
                            // goes through the same orientation and position code as simulation,
                            // via getTargetGrondSysteem.
                            while (totalTraveledDistance <= this.m_circleParameters.rho) {
                                if (this.m_circleParameters.rho_interpolation > this.m_circleParameters.rho) {
                                    this.m_circleParameters.rho_interpolation = this.m_circleParameters.rho;
                                }

                                if (this.m_circleParameters.rho < vbEpsilon) {
                                    this.m_circleParameters.rho_factor = 1;
                                }
                                else {
                                    this.m_circleParameters.rho_factor = this.m_circleParameters.rho_interpolation / this.m_circleParameters.rho;
                                }
                                this.getTargetGrondSysteem(ref resultpoint);

                                var tarPlace = new Vector3(resultpoint.e6pos.x, resultpoint.e6pos.y, resultpoint.e6pos.z);
                                results.Add(tarPlace);

                                this.m_circleParameters.rho_interpolation += delta;
                                totalTraveledDistance += delta;
                            }

                            rNamedRslPoint namedRslPointEnd = (rNamedRslPoint)this.GetParameterValueByName(CircCmd.PN_EndPoint);
                            results.Add(new Vector3(namedRslPointEnd.rslPoint.e6pos.x, namedRslPointEnd.rslPoint.e6pos.y, namedRslPointEnd.rslPoint.e6pos.z));
                            #endregion
                        }
                    }
                }
                catch {
                }
                finally {
                    // The empty catch means any exception ends sampling early. The points
                    // collected so far are still transformed and returned.
                    connectinglinesservice.EndUpdate();

                    this.m_CalculatingLinepositions = false;
                    tmpTarget?.Dispose();
                    target?.Dispose();
                }

                // baseTM is the command's base expressed in the robot-base frame, so multiplying
                // each point by it moves the points from the command base into robot-base
                // coordinates. Without a Base on the statement it is the identity.
                var result = new List<Vector3>(results.Count);
                var robotBaseTM = this.Jobmap.Robot.Controller.RobotWorldNode.TransformationInWorld;
                var baseTM = robotBaseTM;
                if (((CircStatement)this.Statement).Base != null) { baseTM = ((CircStatement)Statement).Base.TransformationInWorld; }
                baseTM = robotBaseTM.Inverse() * baseTM;
                foreach (var v in results) {
                    result.Add(v * baseTM);
                }
                return new ReadOnlyCollection<Vector3>(result);
            }
        }

        #endregion

        #region Reset SimulationNode

        /// <summary>
        /// Besides the base reset, returns the state machine to step 0 and the arc progress to
        /// zero.
        /// </summary>
        public override void ResetSimulationNode() {
            base.ResetSimulationNode();
            this.m_SimPointIndex = 0;
            this.m_circleParameters.rho_interpolation = 0;
        }
        #endregion

        #region OnSimulationNode

        /// <summary>
        /// Starts executing this command in a simulation run. With a valid RCS configuration and an
        /// RRS motion controller, it hands the move to that controller and returns. Otherwise it
        /// stores the executor and motion target in the ms_ fields and runs step 0. It then
        /// schedules a custom update at start time plus T3, whose handler drives the later steps.
        /// </summary>
        public override void ProcessSimulationNode(VisualComponents.Create3D.IExecutor executor) {
            this.ResetSimulationNode();

            var rrsExecutor = executor as IRobotExecutor;
            var rrsController = rrsExecutor?.RrsRobotController;

            // The RCS route needs all three: an RRS controller from the executor, a valid RCS
            // configuration on the robot, and UseRcs switched on.
            if (rrsController != null && Jobmap.Robot.HasValidRcsConfiguration && rrsController.UseRcs) {
                VisualComponents.Create3D.IRrsMotionController rrsMotionController = rrsController.GetMotionController();

                if (rrsMotionController != null) {
                    ProcessSimulationNodeRcs(executor, rrsMotionController);

                    return;
                }
            }

            IRobotController robotController = Jobmap.Robot.Controller;

            // The handler stays subscribed until CleanUp removes it, which happens when the END
            // step is reached or on reset and dispose.
            robotController.CustomSimulationUpdate += this.ProcessSimulationNode_CustomSimulationUpdate;

            this.ms_ex = executor;
            IMotionTester MT = this.Jobmap.Robot.MotionTester;
            // With a motion tester, its current target is stepped so the tester sees the motion.
            // Otherwise a fresh controller target is created and owned by this command until
            // CleanUp disposes it.
            if (MT != null) {
                this.ms_mtar = MT.CurrentTarget;
            }
            else {
                this.ms_mtar = this.Jobmap.Robot.Controller.CreateTarget();
            }
            this.ms_mtest = MT;
            this.ms_si = eSimulationInfo.eSIMINFO_NOINFO;
            this.ms_st = eSimulationState.eSIMSTATE_START;
            // The first call runs case 0, which reads the points, builds the circle and computes
            // m_SimStartTime and T1–T3. The schedule below depends on those values.
            this.ProcessSimulationNode(out this.ms_printMessage, ref this.ms_mtar, ref this.ms_st, ref this.ms_si);

            // Requests the next update at the time the arc should be finished.
            robotController.ScheduleCustomSimulationUpdate(CustomSimulationUpdateType.SetMotorSpeed, this.m_SimStartTime + this.m_SimT3);
        }

        /// <summary>
        /// A reset of the job also ends any running simulation or RCS motion of this command.
        /// </summary>
        public override void OnReset() {
            base.OnReset();
            this.CleanUp();
        }

        /// <summary>
        /// Detaches both simulation routes. This covers the RCS TargetReached handler and the
        /// CustomSimulationUpdate handler, which is removed only while the controller is valid. It
        /// also releases the motion tester, disposes ms_mtar and clears ms_ex and both target-id
        /// queues. It can run several times; a second call finds nothing left to release.
        /// </summary>
        private void CleanUp() {
            if (this.Jobmap != null) {
                var rrsController = this.Jobmap.Robot.RrsController;
                VisualComponents.Create3D.IRrsMotionController rrsMotionController = rrsController?.GetMotionController();
                if (rrsMotionController != null) {
                    rrsMotionController.TargetReached -= this.TargetReached;
                }
                IRobotController robotController = Jobmap.Robot.Controller;
                if (robotController != null && robotController.IsValid) {
                    robotController.CustomSimulationUpdate -= this.ProcessSimulationNode_CustomSimulationUpdate;
                }

                if (this.ms_mtest != null) {
                    Jobmap.Robot.ReleaseMotiontester();
                    this.ms_mtest = null;
                }
            }

            if (this.ms_mtar != null) {
                this.ms_mtar.Dispose();
                this.ms_mtar = null;
            }

            if (this.Statement != null)
                this.Statement.ControlExecutedExEvent = false;

            this.ms_ex = null;
            // Emptying the queues makes late TargetReached events for old ids fall through the
            // head checks in TargetReached.
            this.m_rcsAuxTargetIds.Clear();
            this.m_rcsEndTargetIds.Clear();
        }

        /// <summary>
        /// Runs one step of the state machine for each scheduled update. It checks reachability and
        /// singularity for the new target, named by the aux and end point names. It then passes the
        /// target to the motion tester. At END it cleans up and lets the executor continue;
        /// otherwise it schedules another update at start plus T3.
        /// </summary>
        private void ProcessSimulationNode_CustomSimulationUpdate(Object sender, CustomSimulationUpdateEventArgs e) {
            // this is for disposed command execution in jobs situation
            // just cancel all effects(subscriptions) if ms_ex (IExecutor) is null
            if (this.ms_ex == null) {
                ((IRobotController)sender).CustomSimulationUpdate -= this.ProcessSimulationNode_CustomSimulationUpdate;
                this.CleanUp();
                return;
            }

            IRobotController robotController = sender as IRobotController;

            // Each call advances m_SimPointIndex. Case 1 interpolates at the simulation's elapsed
            // time and stays in case 1 until the arc angle is reached.
            this.ProcessSimulationNode(out this.ms_printMessage, ref this.ms_mtar, ref this.ms_st, ref this.ms_si);

            this.CheckReachability(this.ms_mtar, m_Temp_AuxPointName + " " + m_Temp_EndPointName);

            this.CheckSingularity(this.ms_mtar, m_Temp_AuxPointName + " " + m_Temp_EndPointName);

            double Length = this.Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed - this.m_SimStartTime;

            if (this.ms_mtest != null) {
                this.ms_mtest.CurrentTarget = this.ms_mtar;
            }
            if (this.ms_st == eSimulationState.eSIMSTATE_END) {
                // The executor is saved before CleanUp because CleanUp clears ms_ex.
                var exec = this.ms_ex;
                this.CleanUp();
                exec.Continue();
                return;
            }

            // The next update is scheduled at the same arc end time each round.
            robotController.ScheduleCustomSimulationUpdate(CustomSimulationUpdateType.SetMotorSpeed, this.m_SimStartTime + this.m_SimT3);
        }

        /// <summary>
        /// A three-step state machine shared by simulation, teaching and interpolation. Step 0
        /// loads the points, builds the circle from the target's current pose and sets the timing.
        /// Step 1 produces the pose at the current or final time. Step 2 reports END and returns to
        /// 0. A START state resets it first. Every step also reports NodTxt in PrintMessage.
        /// </summary>
        public override void ProcessSimulationNode(out string PrintMessage, ref IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info) {
            if (state == eSimulationState.eSIMSTATE_START) { this.ResetSimulationNode(); }

            // END is the default result, so an unexpected m_SimPointIndex (default branch) ends
            // the command.
            state = eSimulationState.eSIMSTATE_END;
            PrintMessage = this.NodTxt;
            switch (this.m_SimPointIndex) {
                case 0:
                    // The #JOINT orientation warning is printed only when the caller allows waits
                    // and side effects.
                    if (!info.HasFlag(eSimulationInfo.eSIMINFO_NOWAIT) && !info.HasFlag(eSimulationInfo.eSIMINFO_NOEFFECTS))
                        this.WarnForUnsupportedParameterValue();
                    rNamedRslPoint namedRslPointAux = (rNamedRslPoint)this.GetParameterValueByName(CircCmd.PN_AuxPoint);
                    this.m_p1[0] = namedRslPointAux.rslPoint.e6pos.x;
                    this.m_p1[1] = namedRslPointAux.rslPoint.e6pos.y;
                    this.m_p1[2] = namedRslPointAux.rslPoint.e6pos.z;
                    this.m_MidRefBase = new rTMatrix(namedRslPointAux.rslPoint.e6pos.x, namedRslPointAux.rslPoint.e6pos.y, namedRslPointAux.rslPoint.e6pos.z, namedRslPointAux.rslPoint.e6pos.a, namedRslPointAux.rslPoint.e6pos.b, namedRslPointAux.rslPoint.e6pos.c);
                    this.m_Temp_AuxPointName = namedRslPointAux.name;

                    rNamedRslPoint namedRslPointEnd = (rNamedRslPoint)this.GetParameterValueByName(CircCmd.PN_EndPoint);
                    this.m_SimEndpoint = namedRslPointEnd.rslPoint;
                    this.m_p2[0] = namedRslPointEnd.rslPoint.e6pos.x;
                    this.m_p2[1] = namedRslPointEnd.rslPoint.e6pos.y;
                    this.m_p2[2] = namedRslPointEnd.rslPoint.e6pos.z;
                    this.m_EndRefBase = new rTMatrix(namedRslPointEnd.rslPoint.e6pos.x, namedRslPointEnd.rslPoint.e6pos.y, namedRslPointEnd.rslPoint.e6pos.z, namedRslPointEnd.rslPoint.e6pos.a, namedRslPointEnd.rslPoint.e6pos.b, namedRslPointEnd.rslPoint.e6pos.c);
                    this.m_Temp_EndPointName = namedRslPointEnd.name;

                    this.SetClosestJoints();

                    motiontarget.UseJointValues = true;
                    // The target's frames follow the end point's base, tool and external TCP
                    // before the start pose is read from it. The start is therefore expressed in
                    // the same frames as the taught points.
                    motiontarget.BaseName = this.Jobmap.Robot.Bases.getRobotFrameName(this.m_SimEndpoint.BaseNo);
                    motiontarget.ToolName = this.Jobmap.Robot.Tools.getRobotFrameName(this.m_SimEndpoint.ToolNo);
                    motiontarget.ExternalTcp = this.m_SimEndpoint.ExternalTCP;
                    // m_simStartpoint holds the start's external axes. getTarget blends them
                    // toward the end point's, and SetClosestJoints unwraps them.
                    cksHelpers.getRslPointFromMotionTarget(motiontarget, out this.m_simStartpoint, this.Jobmap.Robot);

                    Matrix trans = motiontarget.TargetMatrix;
                    this.m_p0[0] = trans.Px;
                    this.m_p0[1] = trans.Py;
                    this.m_p0[2] = trans.Pz;
                    // The target's matrix is the arc start; m_p0 gets its translation and
                    // m_StartRefBase its full frame.
                    this.m_StartRefBase = new rTMatrix(trans.GetFrame());

                    this.CalculateCircleParameters();

                    // Times are measured from the simulation clock only during a running
                    // simulation. Otherwise they start at 0, so getTarget can be called with plain
                    // durations.
                    if (this.m_ProcessesSimulationNonSimulating) {
                        this.m_SimStartTime = 0;
                    }
                    else {
                        if (this.Jobmap.JobMaps.LANDALIASim.Simulation.IsRunning) {
                            this.m_SimStartTime = this.Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed;
                        }
                        else {
                            this.m_SimStartTime = 0;
                        }
                    }

                    //mm/sec
                    this.m_SimVel = (double)this.GetParameterValueByName(CircCmd.PN_Vel);

                    //konvertiert MaxCartesianAccel=10m/s^2 (via Acc[%] in mm/s^2
                    IProperty prop = ((IPropertyContainer)this.Jobmap.Robot.Controller).GetProperty("MaxCartesianAccel");
                    if (prop != null) {
                        this.m_SimAcc = (double)this.GetParameterValueByName(CircCmd.PN_Acc) * 0.01 * ((double)prop.Value) * 0.001;
                    }
                    else {
                        this.m_SimAcc = (double)this.GetParameterValueByName(CircCmd.PN_Acc) * 0.01 * 2.0;
                    }

                    // Same trapezoid-or-triangle profile as initLinePositionCalculations. T1 ends
                    // acceleration, T2 begins deceleration and T3 is the arrival time.
                    double rad_mm = (this.m_circleParameters.rho * this.m_circleParameters.Radius) / 1000.0;
                    double vel_squared = Math.Pow(this.m_SimVel, 2);
                    double rV = vel_squared / this.m_SimAcc;
                    if (rV > rad_mm) {
                        this.m_SimVel = Math.Sqrt(this.m_SimAcc * rad_mm);
                        this.m_SimT1 = Math.Sqrt(rad_mm / this.m_SimAcc);
                        this.m_SimT2 = this.m_SimT1;
                        this.m_SimT3 = 2.0 * this.m_SimT1;
                    }
                    else {
                        this.m_SimT1 = this.m_SimVel / this.m_SimAcc;
                        this.m_SimT2 = rad_mm / this.m_SimVel;
                        this.m_SimT3 = this.m_SimT2 + this.m_SimT1;
                    }

                    this.m_SimPointIndex = 1;
                    state = eSimulationState.eSIMSTATE_OK;
                    break;
                case 1:
                    // During a running simulation the pose follows the elapsed clock. The step
                    // moves on to 2 once rho_interpolation is within 1e-6 of rho.
                    if (this.Jobmap.JobMaps.LANDALIASim.Simulation.IsRunning) {
                        this.getTarget(this.Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed, ref motiontarget);
                        this.m_SimPointIndex = 1;

                        if (this.m_circleParameters.rho_interpolation >= (this.m_circleParameters.rho - 0.000001)) {
                            this.m_SimPointIndex = 2;
                        }
                    }
                    else {
                        // Outside a running simulation the pose jumps straight to the arc end at
                        // T3.
                        this.getTarget(this.m_SimT3, ref motiontarget);
                        this.m_SimPointIndex = 2;
                    }
                    state = eSimulationState.eSIMSTATE_OK;
                    break;
                // Ends the command and leaves the machine ready for the next START.
                case 2:
                    state = eSimulationState.eSIMSTATE_END;
                    this.m_SimPointIndex = 0;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Warns when OriType is "#JOINT"; the other orientation types pass silently.
        /// </summary>
        private void WarnForUnsupportedParameterValue() {
            string circPoint = (string)GetParameterValueByName(PN_OriType);
            if (circPoint == "#JOINT") {
                this.Jobmap.JobMaps.Msg.PrintMsg("MSG_CIRC_WRISTPTP_NOT_SUPPORTED_WARNING");
            }
        }

        /// <summary>
        /// Builds a CircularVia target for the aux point and a Circular target for the end point on
        /// the RRS motion controller. It sets their external axes, frames, fly-by, dynamics and
        /// interpolation modes, queues both, and starts motion. The outcome is then handled by
        /// TargetReached. If either target can't be added, a warning is shown and the executor
        /// continues at once.
        /// </summary>
        private void ProcessSimulationNodeRcs(VisualComponents.Create3D.IExecutor executor,
            VisualComponents.Create3D.IRrsMotionController rrsMotionController) {
            this.ms_ex = executor;

            VisualComponents.Create3D.IRrsMotionTarget interTar = rrsMotionController.CreateTarget();
            VisualComponents.Create3D.IRrsMotionTarget endTar = rrsMotionController.CreateTarget();
            // Both targets use absolute positions relative to an object, not relative moves.
            interTar.RrsMotionType = RrsMotionType.CircularVia;
            endTar.RrsMotionType = RrsMotionType.Circular;
            interTar.RrsTargetType = RrsTargetType.AbsoluteWrtObject;
            endTar.RrsTargetType = RrsTargetType.AbsoluteWrtObject;


            rNamedRslPoint namedRslPointAux = (rNamedRslPoint)this.GetParameterValueByName(CircCmd.PN_AuxPoint);
            Matrix auxMatrix = new rFrame(namedRslPointAux.rslPoint.e6pos).GetMatrix();
            interTar.CartesianPosition = new CartesianTarget(auxMatrix, true, true);

            rNamedRslPoint namedRslPointEnd = (rNamedRslPoint)this.GetParameterValueByName(CircCmd.PN_EndPoint);
            Matrix endMatrix = new rFrame(namedRslPointEnd.rslPoint.e6pos).GetMatrix();
            endTar.CartesianPosition = new CartesianTarget(endMatrix, true, true);


            IList<IJoint> jointList = Jobmap.Robot.Controller.ExternalJoints;
            int extJointCount = jointList.Count;
            var auxExtJointTargets = new List<RrsJointTarget>();

            // One external-joint target per controller external joint, up to six, filled from
            // E1–E6 in order. Prismatic joints become linear targets and all other joint types
            // rotational ones. A seventh external joint would get no value.
            if (extJointCount > 0) { auxExtJointTargets.Add(new RrsJointTarget(true, namedRslPointAux.rslPoint.e6pos.E1, jointList[0].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }
            if (extJointCount > 1) { auxExtJointTargets.Add(new RrsJointTarget(true, namedRslPointAux.rslPoint.e6pos.E2, jointList[1].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }
            if (extJointCount > 2) { auxExtJointTargets.Add(new RrsJointTarget(true, namedRslPointAux.rslPoint.e6pos.E3, jointList[2].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }
            if (extJointCount > 3) { auxExtJointTargets.Add(new RrsJointTarget(true, namedRslPointAux.rslPoint.e6pos.E4, jointList[3].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }
            if (extJointCount > 4) { auxExtJointTargets.Add(new RrsJointTarget(true, namedRslPointAux.rslPoint.e6pos.E5, jointList[4].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }
            if (extJointCount > 5) { auxExtJointTargets.Add(new RrsJointTarget(true, namedRslPointAux.rslPoint.e6pos.E6, jointList[5].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }

            interTar.SetExternalJoints(auxExtJointTargets);

            var endExtJointTargets = new List<RrsJointTarget>();

            if (extJointCount > 0) { endExtJointTargets.Add(new RrsJointTarget(true, namedRslPointEnd.rslPoint.e6pos.E1, jointList[0].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }
            if (extJointCount > 1) { endExtJointTargets.Add(new RrsJointTarget(true, namedRslPointEnd.rslPoint.e6pos.E2, jointList[1].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }
            if (extJointCount > 2) { endExtJointTargets.Add(new RrsJointTarget(true, namedRslPointEnd.rslPoint.e6pos.E3, jointList[2].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }
            if (extJointCount > 3) { endExtJointTargets.Add(new RrsJointTarget(true, namedRslPointEnd.rslPoint.e6pos.E4, jointList[3].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }
            if (extJointCount > 4) { endExtJointTargets.Add(new RrsJointTarget(true, namedRslPointEnd.rslPoint.e6pos.E5, jointList[4].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }
            if (extJointCount > 5) { endExtJointTargets.Add(new RrsJointTarget(true, namedRslPointEnd.rslPoint.e6pos.E6, jointList[5].Type == JointType.Prismatic ? RrsJointTarget.JointType.Linear : RrsJointTarget.JointType.Rotational)); }

            endTar.SetExternalJoints(endExtJointTargets);


            // Base, tool and external-TCP flag come from the end point only, and the aux target
            // uses the same ones.
            string kssbase = Jobmap.Robot.Bases.getRobotFrameName(namedRslPointEnd.rslPoint.BaseNo);
            interTar.BaseName = kssbase;
            endTar.BaseName = kssbase;


            string kssTool = Jobmap.Robot.Tools.getRobotFrameName(namedRslPointEnd.rslPoint.ToolNo);
            interTar.ToolName = kssTool;
            endTar.ToolName = kssTool;

            interTar.UseExternalTcp = namedRslPointEnd.rslPoint.ExternalTCP;
            endTar.UseExternalTcp = namedRslPointEnd.rslPoint.ExternalTCP;


            var flybyParameters = new List<FlybyParameterData>();
            // ApoDist applies only when Continuous is "1"; otherwise the VC fly-by distance is 0
            // and no fly-by parameter is added. The aux target never gets fly-by enabled in its
            // RRS data.
            double apo = (double)GetParameterValueByName(PN_ApoDist);
            bool continuous = (string)GetParameterValueByName(PN_Continuous) == "1";


            int qualifier = KukaFlybyQualifier.C_DIS;

            AccuracyMethod vcqualifier = AccuracyMethod.ApoDistOnly;

            if (continuous) { flybyParameters.Add(new FlybyParameterData(qualifier, 0, apo)); }
            //Currently just Velocity and Distance Flyby are supported by VC, so criteria is ignored.
            endTar.RrsFlybyData = new RrsFlybyParameters(qualifier, continuous, flybyParameters);
            interTar.RrsFlybyData = new RrsFlybyParameters(qualifier, false, flybyParameters);
            endTar.VCFlybyData = new VCFlybyParameters(vcqualifier, continuous ? apo : 0.0);
            interTar.VCFlybyData = new VCFlybyParameters(vcqualifier, continuous ? apo : 0.0);

            double vel = (double)GetParameterValueByName(PN_Vel);
            double acc = (double)GetParameterValueByName(PN_Acc);

            // Acceleration is a percentage of the controller's maximum, and speed is Vel times
            // 1000. Example: Acc 50 with a maximum of 10000 gives 5000 for both acceleration and
            // deceleration.
            double posacc = (acc * 0.01) * Jobmap.Robot.Controller.MaxCartesianAcceleration;
            rrsMotionController.SetCartesianPositionDynamics(1000 * vel, posacc, posacc);

            double oriSpeed = Jobmap.Robot.Controller.MaxAngularSpeed;
            double oriAcc = Jobmap.Robot.Controller.MaxAngularAcceleration;
            rrsMotionController.SetCartesianOrientationDynamics(oriSpeed, oriAcc, oriAcc, oriSpeed, oriAcc, oriAcc);



            //////////////////////
            // Orientation Type
            string oriType = (string)GetParameterValueByName(PN_OriType);
            string circularType = (string)GetParameterValueByName(PN_CircType);

            int oriConstnessOption;
            // Only "#VAR", "#CONSTANT" and "#JOINT" are accepted; any other OriType throws before
            // anything is queued.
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

            int circularMode;
            // "#BASE" and "#PATH" map to the two circular interpolation modes; any other CircType
            // throws.
            switch (circularType) {
                case "#BASE":
                    circularMode = StandardInterpolationModes.TwoAngle;
                    break;
                case "#PATH":
                    circularMode = StandardInterpolationModes.TwoAnglesCircularSlicing;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("circType");
            }

            interTar.RrsOrientationInterpolationMode = new RrsOrientationInterpolationMode(circularMode, oriConstnessOption);
            endTar.RrsOrientationInterpolationMode = new RrsOrientationInterpolationMode(circularMode, oriConstnessOption);

            // The flag is set before adding targets so TargetReached knows to report execution. It
            // is cleared again if adding fails, and by CleanUp.
            Statement.ControlExecutedExEvent = true;

            (bool successInter, int auxId) = rrsMotionController.AddTarget(interTar);
            (bool success, int endId) = rrsMotionController.AddTarget(endTar);
            if (!successInter || !success) {
                IoC.Get<IMessageService>().AppendMessage("Failed to add a robot target", MessageLevel.Warning);
                Statement.ControlExecutedExEvent = false;
                executor.Continue();
                return;
            }

            // Ids are queued in pairs, aux then end, and TargetReached matches events against the
            // head of each queue.
            this.m_rcsAuxTargetIds.Enqueue(auxId);
            this.m_rcsEndTargetIds.Enqueue(endId);

            // The handler is attached before StartMotion so no early event is missed; CleanUp
            // detaches it.
            rrsMotionController.TargetReached += TargetReached;
            rrsMotionController.StartMotion();
        }

        /// <summary>
        /// Handles controller events for this command's queued targets and ignores events for any
        /// other id. A reached or fly-by aux target is simply dequeued. For the end target, it
        /// dequeues the pair, notifies the executor when ControlExecutedExEvent is set, and cleans
        /// up once no end targets remain. A plain position reach also continues the executor if it
        /// is still on this statement. An unknown event type throws.
        /// </summary>
        private void TargetReached(object sender, TargetReachedEventArgs e) {
            // Drops the end id, then any aux ids beyond the end count so the queues stay paired.
            // Example: aux [5] and end [6] with no event for 5; after 6 is reached, both queues
            // are empty.
            void DequeueEndPoint() {
                this.m_rcsEndTargetIds.Dequeue();
                while (this.m_rcsAuxTargetIds.Count > this.m_rcsEndTargetIds.Count) {
                    this.m_rcsAuxTargetIds.Dequeue();
                }
            }

            var isAux = this.m_rcsAuxTargetIds.Any() && e.TargetId == this.m_rcsAuxTargetIds.Peek();
            var isEnd = this.m_rcsEndTargetIds.Any() && e.TargetId == this.m_rcsEndTargetIds.Peek();

            if (!isAux && !isEnd) {
                return;
            }

            switch (e.EventType) {
                // A program stop continues the executor only for the end target.
                case TargetReachedEventType.StopProgram:
                    if (isEnd)
                        this.ms_ex.Continue();
                    break;
                case TargetReachedEventType.PositionReached:
                    if (isAux) { this.m_rcsAuxTargetIds.Dequeue(); }
                    else {
                        DequeueEndPoint();
                        if (Statement.ControlExecutedExEvent)
                            this.ms_ex.NotifyStatementExecutedEx(Statement);
                        // Continue is skipped when the executor has already moved past this
                        // statement.
                        if (ms_ex.CurrentStatement == Statement)
                            this.ms_ex.Continue();
                        if (this.m_rcsEndTargetIds.Count == 0) {
                            this.CleanUp();
                        }
                    }

                    break;
                // During fly-by the executor is notified but not continued here.
                case TargetReachedEventType.FlybyActive:
                    if (isAux) { this.m_rcsAuxTargetIds.Dequeue(); }
                    else {
                        DequeueEndPoint();
                        if (Statement.ControlExecutedExEvent)
                            this.ms_ex.NotifyStatementExecutedEx(Statement);
                        if (this.m_rcsEndTargetIds.Count == 0) {
                            this.CleanUp();
                        }
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(e.EventType));
            }
        }

        /// <summary>
        /// Unwraps the end point's external axes E1–E6 to lie within ±180° of the start. Only
        /// joints from index 6 on are checked, and only revolute joints whose limit range is 10000
        /// or more. Example: start 170 and end -170 differ by -340, so the end becomes 190, a move
        /// of 20.
        /// </summary>
        private void SetClosestJoints() {
            for (int i = 6; i < m_Jobmap.Robot.Joints.Count; i++) {
                RobotJointViewModel j = m_Jobmap.Robot.Joints[i];
                if (j.Joint.Type == JointType.Revolute) {
                    // Revolute joints with a range below 10000 keep their taught value.
                    if ((j.Joint.MaxValue - j.Joint.MinValue) < 10000) { continue; }
                    if (i == 6) {
                        while ((m_SimEndpoint.e6pos.E1 - m_simStartpoint.e6pos.E1) > 180) { m_SimEndpoint.e6pos.E1 -= 360; }
                        while ((m_SimEndpoint.e6pos.E1 - m_simStartpoint.e6pos.E1) < -180) { m_SimEndpoint.e6pos.E1 += 360; }
                    }
                    else if (i == 7) {
                        while ((m_SimEndpoint.e6pos.E2 - m_simStartpoint.e6pos.E2) > 180) { m_SimEndpoint.e6pos.E2 -= 360; }
                        while ((m_SimEndpoint.e6pos.E2 - m_simStartpoint.e6pos.E2) < -180) { m_SimEndpoint.e6pos.E2 += 360; }
                    }
                    else if (i == 8) {
                        while ((m_SimEndpoint.e6pos.E3 - m_simStartpoint.e6pos.E3) > 180) { m_SimEndpoint.e6pos.E3 -= 360; }
                        while ((m_SimEndpoint.e6pos.E3 - m_simStartpoint.e6pos.E3) < -180) { m_SimEndpoint.e6pos.E3 += 360; }
                    }
                    else if (i == 9) {
                        while ((m_SimEndpoint.e6pos.E4 - m_simStartpoint.e6pos.E4) > 180) { m_SimEndpoint.e6pos.E4 -= 360; }
                        while ((m_SimEndpoint.e6pos.E4 - m_simStartpoint.e6pos.E4) < -180) { m_SimEndpoint.e6pos.E4 += 360; }
                    }
                    else if (i == 10) {
                        while ((m_SimEndpoint.e6pos.E5 - m_simStartpoint.e6pos.E5) > 180) { m_SimEndpoint.e6pos.E5 -= 360; }
                        while ((m_SimEndpoint.e6pos.E5 - m_simStartpoint.e6pos.E5) < -180) { m_SimEndpoint.e6pos.E5 += 360; }
                    }
                    else if (i == 11) {
                        while ((m_SimEndpoint.e6pos.E6 - m_simStartpoint.e6pos.E6) > 180) { m_SimEndpoint.e6pos.E6 -= 360; }
                        while ((m_SimEndpoint.e6pos.E6 - m_simStartpoint.e6pos.E6) < -180) { m_SimEndpoint.e6pos.E6 += 360; }
                    }
                }
            }
        }
        #endregion

        #region Interpolation




        /// <summary>
        /// Prepares the interpolation of the next CIRC to the given position matrix by calculating some initial values.
        /// </summary>
        /// <param name="from"></param>
        /// <returns>
        /// Returns the maximum time value the end position of the interpolation is reached (and so possibly if a time value
        /// beyond that value is passed to the Interpolate function), in seconds.
        /// </returns>
        public override double StartInterpolation(IMotionTarget from) {
            string PrintMessage;
            eSimulationState state = eSimulationState.eSIMSTATE_START;
            eSimulationInfo info = eSimulationInfo.eSIMINFO_NOINFO;

            // Runs step 0 from the given pose, then forces the start time to 0. Interpolate can
            // then take durations measured from the start of the arc.
            this.ProcessSimulationNode(out PrintMessage, ref from, ref state, ref info);
            this.m_SimStartTime = 0;

            // An arc angle near 0 or near 2pi counts as no motion, and 0 seconds is returned.
            // Otherwise the return value is T3, the time at which Interpolate reaches the end.
            if (Math.Abs(this.m_circleParameters.rho) < vbEpsilon || Math.Abs(Math.Abs(this.m_circleParameters.rho) - 2.0 * vbPI) < vbEpsilon) { return 0.0; }

            return this.m_SimT3;
        }



        /// <summary>
        /// Interpolates an in-between state of the CIRC to a target position.
        /// </summary>
        /// <param name="length">Time in seconds correlated with the duration of movement</param>
        /// <param name="target">IMotionTarget of type MostionType.Circular and ToleranceType.Spline</param>
        public override void Interpolate(double length, ref IMotionTarget target) {
            // Delegates to getTarget; length is measured from the start because StartInterpolation
            // set m_SimStartTime to 0.
            this.getTarget(length, ref target);
        }

        #endregion
        /// <summary>
        /// Fills motiontarget with the pose at simtime. The time gives a travelled length on the
        /// speed profile, which becomes the arc angle rho_interpolation and its fraction
        /// rho_factor. The fraction yields the cartesian pose and the blended external axes. Joint
        /// values are then unwrapped toward the target's previous joints, and the motion type,
        /// speed and continuity are set.
        /// </summary>
        private void getTarget(double simtime, ref IMotionTarget motiontarget) {
            // With a degenerate radius, the pose jumps straight to the end angle.
            if (this.m_circleParameters.Radius < vbEpsilon) {
                this.m_circleParameters.rho_interpolation = this.m_circleParameters.rho;
            }
            else {
                double t = simtime - this.m_SimStartTime;
                double tempLen = 0;

                // Three phases: constant acceleration up to T1, constant speed up to T2, and
                // deceleration up to T3. Example with Acc 5, Vel 0.5 and Radius 200: at t = 0.05
                // the length is 0.05² * 5 / 2 = 0.00625, which gives rho_interpolation 1000 *
                // 0.00625 / 200 = 0.03125 rad.
                if (t < this.m_SimT1) {
                    tempLen = t * t * this.m_SimAcc / 2.0;
                }
                else if (t < this.m_SimT2) {
                    tempLen = this.m_SimVel * this.m_SimVel / (2.0 * this.m_SimAcc) + this.m_SimVel * (t - this.m_SimT1);
                }
                else if (t < this.m_SimT3) {
                    tempLen = this.m_SimVel * this.m_SimVel / (2.0 * this.m_SimAcc) + this.m_SimVel * (this.m_SimT2 - this.m_SimT1)
                              + (t - this.m_SimT2) * this.m_SimVel - 0.5 * (t - this.m_SimT2) * (t - this.m_SimT2) * this.m_SimAcc;
                }

                if (t >= this.m_SimT3) {
                    this.m_circleParameters.rho_interpolation = this.m_circleParameters.rho;
                }
                else {
                    // Length back to an angle is the inverse of the rad_mm formula. At t = T3 it
                    // is exactly rho.
                    this.m_circleParameters.rho_interpolation = 1000.0 * tempLen / this.m_circleParameters.Radius;
                }
            }

            if (this.m_circleParameters.rho_interpolation > this.m_circleParameters.rho) {
                this.m_circleParameters.rho_interpolation = this.m_circleParameters.rho;
            }

            if (this.m_circleParameters.rho < vbEpsilon) {
                this.m_circleParameters.rho_factor = 1;
            }
            else {
                this.m_circleParameters.rho_factor = this.m_circleParameters.rho_interpolation / this.m_circleParameters.rho;
            }

            // Starting from the end point keeps its base, tool and status fields;
            // getTargetGrondSysteem overwrites only X, Y, Z, A, B and C.
            rRSLPoint resultpoint = this.m_SimEndpoint;
            this.getTargetGrondSysteem(ref resultpoint);

            // External axes move linearly with the arc fraction. Example: E1 from 0 to 90 at
            // rho_factor 0.5 gives 45.
            resultpoint.e6pos.E1 = this.m_simStartpoint.e6pos.E1 + this.m_circleParameters.rho_factor * (this.m_SimEndpoint.e6pos.E1 - this.m_simStartpoint.e6pos.E1);
            resultpoint.e6pos.E2 = this.m_simStartpoint.e6pos.E2 + this.m_circleParameters.rho_factor * (this.m_SimEndpoint.e6pos.E2 - this.m_simStartpoint.e6pos.E2);
            resultpoint.e6pos.E3 = this.m_simStartpoint.e6pos.E3 + this.m_circleParameters.rho_factor * (this.m_SimEndpoint.e6pos.E3 - this.m_simStartpoint.e6pos.E3);
            resultpoint.e6pos.E4 = this.m_simStartpoint.e6pos.E4 + this.m_circleParameters.rho_factor * (this.m_SimEndpoint.e6pos.E4 - this.m_simStartpoint.e6pos.E4);
            resultpoint.e6pos.E5 = this.m_simStartpoint.e6pos.E5 + this.m_circleParameters.rho_factor * (this.m_SimEndpoint.e6pos.E5 - this.m_simStartpoint.e6pos.E5);
            resultpoint.e6pos.E6 = this.m_simStartpoint.e6pos.E6 + this.m_circleParameters.rho_factor * (this.m_SimEndpoint.e6pos.E6 - this.m_simStartpoint.e6pos.E6);

            double[] oldJointValues = motiontarget.GetAllJointValues();

            // The previous configuration, or the nearest one when none is set, is restored after
            // the point is written so the arm doesn't switch configuration mid-arc.
            int oldConfig = motiontarget.CurrentConfiguration;
            if (oldConfig == -1) { oldConfig = motiontarget.NearestConfiguration; }

            resultpoint.T = cksHelpers.GetKRCTurnFromTarget(motiontarget);
            motiontarget.JointTurnMode = JointTurnMode.SomeTurnJoints;

            cksHelpers.putRslPointInMotionTargetNoStatusTurn(motiontarget, resultpoint, this.Jobmap.Robot);

            motiontarget.CurrentConfiguration = oldConfig;
            double[] newJointValues = motiontarget.GetAllJointValues();
            // Each new joint value is shifted by 360° until it lies within ±180° of the old one.
            // Example: old 179 and new -179 differ by 358, so the new value becomes 181.
            for (int index = 0; index < Math.Min(this.Jobmap.Robot.Controller.Joints.Count, oldJointValues.Length); index++) {
                double turnedVal = newJointValues[index];
                while (oldJointValues[index] - turnedVal <= -180) { turnedVal -= 360; }
                while (oldJointValues[index] - turnedVal >= 180) { turnedVal += 360; }
                newJointValues[index] = turnedVal;
            }
            motiontarget.SetAllJointValues(newJointValues);

            // The target matrix is set last from the cartesian pose, after the joint values.
            motiontarget.TargetMatrix = new rFrame(resultpoint.e6pos).GetMatrix();

            motiontarget.MotionType = VisualComponents.Create3D.MotionType.Circular;
            // Vel is scaled back by 1000 for the controller, the inverse of the division in
            // InitializeFromCurrentPos.
            motiontarget.CartesianSpeed = (this.m_SimVel * 1000);
            motiontarget.IsContinuous = ((string)this.GetParameterValueByName(CircCmd.PN_Continuous)) == "1";
        }

        #region GenerateCode

        /// <summary>
        /// Code generation is left entirely to the base class.
        /// </summary>
        public override bool GenerateCode(out string outSrc, out string outDat, string TemplateSrc, string templateDat, bool updateRv = true) {
            return base.GenerateCode(out outSrc, out outDat, TemplateSrc, templateDat, updateRv);
        }
        #endregion

        #region Verify
        private void Verify() {

        }


        #endregion

        #region CalculateParameters


        //###############################################################################################################################

        private struct rCircleParameters {
            /// <summary>
            /// rho is the full arc angle in radians, from CalculateCircleAngles and within [0,
            /// 2pi). rho_interpolation is the angle reached so far, and rho_factor is their ratio,
            /// from 0 to 1.
            /// </summary>
            public double rho;
            public double rho_interpolation;
            public double rho_factor;
            /// <summary>
            /// Radius is the distance from the circle centre to the start point.
            /// </summary>
            public double Radius;
            /// <summary>
            /// psi, Theta and phi are the orientation angles from CalculateInterpolationFactors.
            /// They are scaled by rho_factor to turn the tool from start to end orientation.
            /// </summary>
            public double psi;
            public double Theta;
            public double phi;
            /// <summary>
            /// Bit 1 selects the base-fixed variant and bit 2 a constant orientation. Bit 4 is
            /// added at run time when Theta and phi are both near zero.
            /// </summary>
            public Int16 interpolationType;
            /// <summary>
            /// Frames centred on the circle centre, with u along the tangent, v along the radius
            /// and w along the plane normal. driebeen0RefBase is at the start angle, and
            /// driebeen2RefBase is the same frame turned by rho.
            /// </summary>
            public rTMatrix driebeen0RefBase;
            public rTMatrix driebeen2RefBase;
            /// <summary>
            /// The start pose expressed in driebeen0RefBase, and the end pose expressed in
            /// driebeen2RefBase.
            /// </summary>
            public rTMatrix StartRefDriebeen0;
            public rTMatrix EndRefDriebeen2;
        }

        //###################################

        private void CalculateCircleParameters() {
            // Rebuilds all circle data from m_p0, m_p1, m_p2 and m_StartRefBase, so those must be
            // set first. CalculateCircleAngles needs the centre from CalculateCircleCenterRadius,
            // and CalculateCircleDriebenen needs rho, so the three calls must stay in this order.
            string oriType = (string)this.GetParameterValueByName(CircCmd.PN_OriType);
            string circType = (string)this.GetParameterValueByName(CircCmd.PN_CircType);

            this.m_circleParameters.interpolationType = (short)(oriType == "#CONSTANT" ? 2 : 0); //const instead of var=0
            this.m_circleParameters.interpolationType = (short)(this.m_circleParameters.interpolationType + (circType == "#BASE" ? 1 : 0)); //base instead of path=0

            // Any two points closer than 1e-5 mark the circle invalid, and getTargetGrondSysteem
            // then leaves result points untouched.
            this.m_ValidPoints = this.CalculateCircleCenterRadius();
            this.CalculateCircleAngles();

            this.CalculateCircleDriebenen();

            this.m_circleParameters.StartRefDriebeen0 = this.m_circleParameters.driebeen0RefBase.Inverse() * this.m_StartRefBase;

        }

        //###################################

        private bool CalculateCircleCenterRadius() {
            // Computes the circumcentre of start (m_p0), aux (m_p1) and end (m_p2) relative to the
            // aux point, and stores it with the radius. For collinear points the weights fall to
            // 0, so the centre becomes the aux point. Returns false if any two points coincide.
            double[] p1p0 = new double[3];
            double[] p2p1 = new double[3];
            double[] p2p0 = new double[3];

            int i = 0;
            for (; i <= 2; i++) {
                p1p0[i] = this.m_p0[i] - this.m_p1[i];
                p2p1[i] = this.m_p2[i] - this.m_p1[i];
                p2p0[i] = this.m_p0[i] - this.m_p2[i];
            };


            double length_p1p0_2 = p1p0[0] * p1p0[0] + p1p0[1] * p1p0[1] + p1p0[2] * p1p0[2];
            double length_p2p1_2 = p2p1[0] * p2p1[0] + p2p1[1] * p2p1[1] + p2p1[2] * p2p1[2];
            double length_p2p0_2 = p2p0[0] * p2p0[0] + p2p0[1] * p2p0[1] + p2p0[2] * p2p0[2];

            double length_p1p0 = Math.Sqrt(length_p1p0_2);
            double length_p2p1 = Math.Sqrt(length_p2p1_2);
            double length_p2p0 = Math.Sqrt(length_p2p0_2);

            double[] drebeenV = rTMatrix.CrossVector(p2p1, p1p0);
            double lengthdrebeenV_2 = drebeenV[0] * drebeenV[0] + drebeenV[1] * drebeenV[1] + drebeenV[2] * drebeenV[2];
            double lengthdrebeenV = Math.Sqrt(lengthdrebeenV_2);
            double temp1;
            double temp2;
            if (lengthdrebeenV_2 < vbEpsilon) {
                temp1 = 0;
                temp2 = 0;
            }
            else {
                // Barycentric weights of the circumcentre on (p0 − p1) and (p2 − p1). Example: p0
                // (1,0,0), p1 (0,1,0) and p2 (-1,0,0) give weights 0.5 and 0.5, centre (0,0,0) and
                // radius 1.
                temp1 = length_p2p1_2 * (length_p1p0_2 - rTMatrix.DotVector(p2p1, p1p0)) / (2.0 * lengthdrebeenV_2);
                temp2 = length_p1p0_2 * (-rTMatrix.DotVector(p2p1, p1p0) + length_p2p1_2) / (2.0 * lengthdrebeenV_2);
            }

            this.m_centerpoint = new double[3];
            double[] p0m = new double[3];

            i = 0;
            for (; i <= 2; i++) {
                this.m_centerpoint[i] = this.m_p1[i] + temp1 * p1p0[i] + temp2 * p2p1[i];
                p0m[i] = this.m_centerpoint[i] - this.m_p0[i];
            }

            this.m_circleParameters.Radius = rTMatrix.LengthVector(p0m);
            return !(length_p2p0 < vbEpsilon || length_p1p0 < vbEpsilon || length_p2p1 < vbEpsilon);
        }

        //##################

        private void CalculateCircleAngles() {

            // Finds the arc angle from start to end around the centre, measured in the direction
            // that goes through the aux point. The result is in [0, 2pi); angles under 0.01 rad,
            // or an end at the centre, give 0. Here p2m holds the start's radius vector and p1m
            // the end's.
            double[] p0m = new double[3];
            double[] p1m = new double[3];
            double[] p2m = new double[3];
            int i;

            for (i = 0; i <= 2; i++) {
                p2m[i] = this.m_p0[i] - this.m_centerpoint[i];
                p0m[i] = this.m_p1[i] - this.m_centerpoint[i];
                p1m[i] = this.m_p2[i] - this.m_centerpoint[i];
            }
            double[] p0p1 = new double[3];
            double[] p2p1 = new double[3];

            for (i = 0; i <= 2; i++) {
                p0p1[i] = this.m_p0[i] - this.m_p1[i];
                p2p1[i] = this.m_p2[i] - this.m_p1[i];
            }

            // v1 is the plane normal. v2 is the in-plane direction perpendicular to the start
            // radius, pointing the way the arc runs.
            double[] v1 = rTMatrix.CrossVector(p2p1, p0p1);
            double[] v2 = rTMatrix.CrossVector(rTMatrix.ScalarVector(-1, p2m), v1);
            rTMatrix.NormalizeVector(ref v2);
            rTMatrix.NormalizeVector(ref p2m);

            double angle;
            if (((p1m[0] * p1m[0] + p1m[1] * p1m[1] + p1m[2] * p1m[2]) < vbEpsilon)) {
                angle = 0;
            }
            else {
                // Example with the points above: v2 is (0,1,0) and the end radius is (-1,0,0), so
                // atan2(0, -1) = pi.
                angle = Math.Atan2(rTMatrix.DotVector(v2, p1m), rTMatrix.DotVector(p2m, p1m));
                if (Math.Abs(angle) < 0.01) { angle = 0; }
                else if (angle < 0) { angle = angle + vb2PI; }
            }
            this.m_circleParameters.rho = angle;
        }

        //################## 

        private void CalculateCircleDriebenen() {
            // Builds the circle frame at the start angle and the same frame turned by the arc
            // angle. When the start sits on the centre, the first frame is set to identity and the
            // second is left as it was.
            double[] centerdifference = new double[3];
            for (int i = 0; i <= 2; i++) { centerdifference[i] = this.m_centerpoint[i] - this.m_p0[i]; }
            double centerdifferencelength = Math.Sqrt(centerdifference[0] * centerdifference[0] + centerdifference[1] * centerdifference[1] + centerdifference[2] * centerdifference[2]);

            double[] p0p1 = new double[3];
            double[] p2p1 = new double[3];
            for (int i = 0; i <= 2; i++) {
                p0p1[i] = this.m_p0[i] - this.m_p1[i];
                p2p1[i] = this.m_p2[i] - this.m_p1[i];
            }

            if (centerdifferencelength < vbEpsilon) {
                this.m_circleParameters.driebeen0RefBase = rTMatrix.Identity;
                return;
            }

            double[] normal = rTMatrix.CrossVector(p2p1, p0p1);
            rTMatrix.NormalizeVector(ref normal);

            // Removes any component of the centre offset along the normal so the radius direction
            // lies in the circle plane.
            double temp = (centerdifference[0] * normal[0] + centerdifference[1] * normal[1] + centerdifference[2] * normal[2]);
            centerdifference[0] = centerdifference[0] - temp * normal[0];
            centerdifference[1] = centerdifference[1] - temp * normal[1];
            centerdifference[2] = centerdifference[2] - temp * normal[2];

            centerdifferencelength = Math.Sqrt(centerdifference[0] * centerdifference[0] + centerdifference[1] * centerdifference[1] + centerdifference[2] * centerdifference[2]);

            rTMatrix.NormalizeVector(ref centerdifference);
            double[] tangent = rTMatrix.CrossVector(centerdifference, normal);
            rTMatrix.NormalizeVector(ref tangent);

            // u is the tangent, v points from the start toward the centre, w is the plane normal
            // and p is the centre.
            this.m_circleParameters.driebeen0RefBase = new rTMatrix(tangent[0], tangent[1], tangent[2],    // [0], [1], [2]
                                                                      centerdifference[0], centerdifference[1], centerdifference[2],     // [3], [4], [5]
                                                                      normal[0], normal[1], normal[2],  // [6], [7], [8]
                                                                      this.m_centerpoint[0], this.m_centerpoint[1], this.m_centerpoint[2]); // [9], [10], [11]

            double sinus = Math.Sin(this.m_circleParameters.rho);
            double cosinus = Math.Cos(this.m_circleParameters.rho);

            rTMatrix temp1 = this.m_circleParameters.driebeen0RefBase;
            // Turns u and v by rho about w. This gives the frame at the end angle, with w and the
            // centre unchanged.
            this.m_circleParameters.driebeen2RefBase = new rTMatrix(temp1.ux * cosinus + temp1.vx * sinus, temp1.uy * cosinus + temp1.vy * sinus, temp1.uz * cosinus + temp1.vz * sinus,
                                                                    -temp1.ux * sinus + temp1.vx * cosinus, -temp1.uy * sinus + temp1.vy * cosinus, -temp1.uz * sinus + temp1.vz * cosinus,
                                                                    temp1.wx, temp1.wy, temp1.wz,
                                                                    temp1.px, temp1.py, temp1.pz);
        }

        //################## 



        private void getTargetGrondSysteem(ref rRSLPoint resultpoint) {
            // Writes the pose at the current rho_interpolation into resultpoint's X, Y, Z, A, B
            // and C. Invalid circles return without writing.
            if (!this.m_ValidPoints) { return; }
            rTMatrix IFFP = new rTMatrix();

            // m_circleParameters is passed for both struct parameters, so writes through either
            // one update the same stored fields. m_StartRefBase and m_EndRefBase can be rewritten
            // by the orientation code.
            this.cir_ori_par_neu(ref this.m_StartRefBase, ref this.m_EndRefBase, ref this.m_circleParameters.driebeen0RefBase, ref this.m_circleParameters, ref this.m_circleParameters, ref IFFP);
            double[] PointPos = IFFP.GetPos();

            resultpoint.e6pos.x = PointPos[0];
            resultpoint.e6pos.y = PointPos[1];
            resultpoint.e6pos.z = PointPos[2];
            resultpoint.e6pos.a = PointPos[3];
            resultpoint.e6pos.b = PointPos[4];
            resultpoint.e6pos.c = PointPos[5];
        }




        //################ 

        private int cir_proj_mat_neu(ref rCircleParameters circleDistance, ref rTMatrix driebeen0RefBase, ref rTMatrix InterpolationFixedFirstPart, ref rTMatrix PointRefBase) {
            // Produces the pose on the circle at rho_interpolation. Orientation follows the
            // interpolation type; position is always the centre minus the rotated radius axis
            // times Radius.
            rTMatrix trotation;
            double[] IA = new double[2];

            // The circle frame turned about its normal by the current angle, converted to degrees
            // for BuildFromZRotation.
            trotation = driebeen0RefBase * rTMatrix.BuildFromZRotation(circleDistance.rho_interpolation * vbRad2Deg);

            switch (circleDistance.interpolationType) {
                case 0: // natürlicher Umlauf
                    // Path-relative, varying orientation. Both angles grow with rho_factor, and at
                    // rho_factor 0 IA[1] is −psi, opposite to the x turn already applied to
                    // InterpolationFixedFirstPart.
                    IA[0] = circleDistance.Theta * circleDistance.rho_factor;
                    IA[1] = circleDistance.phi * circleDistance.rho_factor - circleDistance.psi;
                    rTMatrix tempo = InterpolationMatrixFromAngles(ref IA, ref InterpolationFixedFirstPart);

                    PointRefBase = trotation * tempo;
                    break;
                case 2: // natürlicher Umlauf mit constantem Winkel
                case 4: // natürlicher Umlauf mit constantem Winkel, übern Banddurchgang
                    // Constant orientation relative to the path: the fixed start pose is carried
                    // around with the rotating frame.
                    PointRefBase = trotation * InterpolationFixedFirstPart;
                    break;
                case 1: // großer Umlauf
                    IA[0] = circleDistance.Theta * circleDistance.rho_factor;
                    IA[1] = circleDistance.phi * circleDistance.rho_factor - circleDistance.psi;
                    PointRefBase = InterpolationMatrixFromAngles(ref IA, ref InterpolationFixedFirstPart);
                    break;
                case 3: // großer Umlauf mit constanten Winkeln
                case 5: // großer Umlauf mit constanten Winkeln, übern Banddurchgang
                    PointRefBase = InterpolationFixedFirstPart;
                    break;
                // Types 6 to 9 and unknown types leave PointRefBase's orientation as passed in and
                // only set its position.
                case 6: // natürlicher Umlauf im Roboterfensster
                    break;
                case 7: //große Umlauf im Roboterfenster
                    break;
                case 8: // natürlicher Umlauf des Fenster, Geschwindigkeit Punkt 1 - Punkt2
                    break;
                case 9: // großer Umlauf des Fenster, Geschwindigkeit Punkt 1 - Punkt2
                    break;
                default:
                    break;
            }

            // At angle 0 the v axis points from the start to the centre, so this gives back m_p0.
            // At rho it gives the end position.
            PointRefBase.px = driebeen0RefBase.px - trotation.vx * circleDistance.Radius;
            PointRefBase.py = driebeen0RefBase.py - trotation.vy * circleDistance.Radius;
            PointRefBase.pz = driebeen0RefBase.pz - trotation.vz * circleDistance.Radius;

            return 0;
        }

        //################ 

        private rTMatrix InterpolationMatrixFromAngles(ref double[] InterpolationAngles, ref rTMatrix InterpolationFixedFirstPart) {
            // Returns InterpolationFixedFirstPart times a pure rotation. The rotation's u, v and w
            // columns equal Rz(IA[0]) times Rx(IA[1]), and its translation is left as the new
            // matrix sets it.
            rTMatrix tInterpolationMatrix = new rTMatrix();

            double sinus0 = Math.Sin(InterpolationAngles[0]);
            double cosinus0 = Math.Cos(InterpolationAngles[0]);

            double sinus1 = Math.Sin(InterpolationAngles[1]);
            double cosinus1 = Math.Cos(InterpolationAngles[1]);



            tInterpolationMatrix.ux = cosinus0;
            tInterpolationMatrix.uy = sinus0;
            tInterpolationMatrix.uz = 0;

            tInterpolationMatrix.vx = -sinus0 * cosinus1;
            tInterpolationMatrix.vy = cosinus0 * cosinus1;
            tInterpolationMatrix.vz = sinus1;

            tInterpolationMatrix.wx = sinus0 * sinus1;
            tInterpolationMatrix.wy = -cosinus0 * sinus1;
            tInterpolationMatrix.wz = cosinus1;

            return InterpolationFixedFirstPart * tInterpolationMatrix;

        }

        //################

        private void cir_ori_par_neu(ref rTMatrix StartRefBase, ref rTMatrix EndRefBase, ref rTMatrix driebeen0RefBase, ref rCircleParameters circleDistance, ref rCircleParameters circleParameters, ref rTMatrix ResultRefBase) {
            // Chooses the orientation plan for the arc from interpolationType, prepares
            // InterpolationFixedFirstPart and the angles, and then calls cir_proj_mat_neu for the
            // pose. If the varying types find no orientation change, they fall through to the
            // constant plan and set bit 4.
            rTMatrix InterpolationFixedFirstPart = new rTMatrix();

            // Clearing bit 4 first makes each call start from the configured type, not from the
            // previous call's result.
            circleDistance.interpolationType = (Int16)(circleDistance.interpolationType & ~0x0004);   // resetting 4


            // A zero-radius circle is forced to the base-fixed variant, because there is no path
            // frame to follow.
            if (circleDistance.Radius < vbEpsilon) { circleDistance.interpolationType = (Int16)(circleDistance.interpolationType | 1); }

            switch (circleDistance.interpolationType) {
                case 0: // natürlicher Umlauf
                case 2: // natürlicher Umlauf mit constanten Winkeln
                    // For type 0, start and end poses are expressed in the circle frames at start
                    // and end angle. The angles between them are then found.
                    if (circleDistance.interpolationType == 0) {
                        circleParameters.StartRefDriebeen0 = driebeen0RefBase.Inverse() * StartRefBase;
                        circleParameters.EndRefDriebeen2 = circleParameters.driebeen2RefBase.Inverse() * EndRefBase;

                        this.CalculateInterpolationFactors(ref circleParameters.StartRefDriebeen0, ref circleParameters.EndRefDriebeen2, ref InterpolationFixedFirstPart, ref circleDistance);

                        if (!((Math.Abs(circleDistance.Theta) < vbEpsilon) && (Math.Abs(circleDistance.phi) < vbEpsilon))) {
                            break;
                        }
                        circleDistance.phi = 0;
                        circleDistance.Theta = 0;

                        circleDistance.interpolationType = (Int16)(circleDistance.interpolationType | 0x0004);
                    }
                    if (0x0004 != (circleDistance.interpolationType & 0x0004)) {
                        circleParameters.StartRefDriebeen0 = driebeen0RefBase.Inverse() * StartRefBase;
                    }
                    // In the constant case the end pose is redefined as the start pose carried to
                    // the end angle, and the angles are cleared.
                    EndRefBase = circleParameters.driebeen2RefBase * circleParameters.StartRefDriebeen0;
                    InterpolationFixedFirstPart = circleParameters.StartRefDriebeen0;
                    circleDistance.Theta = 0;
                    circleDistance.phi = 0;
                    break;
                case 1: // Großumlauf
                case 3: // großer Umlauf mit constanten Winkeln
                    // For type 1 the angles come from the poses in the base frame itself.
                    if (circleDistance.interpolationType == 1) {
                        CalculateInterpolationFactors(ref StartRefBase, ref EndRefBase, ref InterpolationFixedFirstPart, ref circleDistance);
                        if (!((Math.Abs(circleDistance.Theta) < vbEpsilon) & (Math.Abs(circleDistance.phi) < vbEpsilon))) {
                            break;
                        }
                        circleDistance.phi = 0;
                        circleDistance.Theta = 0;
                        circleDistance.interpolationType = (Int16)(circleDistance.interpolationType | 0x0004);
                    }

                    // Constant base-fixed orientation: the start rotation is copied into both the
                    // fixed part and the end pose, and translations are left alone.
                    InterpolationFixedFirstPart.ux = StartRefBase.ux;
                    EndRefBase.ux = StartRefBase.ux;

                    InterpolationFixedFirstPart.vx = StartRefBase.vx;
                    EndRefBase.vx = StartRefBase.vx;

                    InterpolationFixedFirstPart.wx = StartRefBase.wx;
                    EndRefBase.wx = StartRefBase.wx;

                    InterpolationFixedFirstPart.uy = StartRefBase.uy;
                    EndRefBase.uy = StartRefBase.uy;

                    InterpolationFixedFirstPart.vy = StartRefBase.vy;
                    EndRefBase.vy = StartRefBase.vy;

                    InterpolationFixedFirstPart.wy = StartRefBase.wy;
                    EndRefBase.wy = StartRefBase.wy;

                    InterpolationFixedFirstPart.uz = StartRefBase.uz;
                    EndRefBase.uz = StartRefBase.uz;

                    InterpolationFixedFirstPart.vz = StartRefBase.vz;
                    EndRefBase.vz = StartRefBase.vz;

                    InterpolationFixedFirstPart.wz = StartRefBase.wz;
                    EndRefBase.wz = StartRefBase.wz;

                    circleDistance.Theta = 0;
                    circleDistance.phi = 0;

                    break;


                default:
                    break;
            }
            // The pose is built from whatever the switch prepared; for types outside 0 to 3,
            // InterpolationFixedFirstPart stays as newly constructed.
            cir_proj_mat_neu(ref circleDistance, ref driebeen0RefBase, ref InterpolationFixedFirstPart, ref ResultRefBase);
        }

        //################

        private void CalculateInterpolationFactors(ref rTMatrix startM, ref rTMatrix endM, ref rTMatrix IFFP, ref rCircleParameters circleDistance) { // rho & phi

            // Splits the rotation from startM to endM into three angles. psi is a turn about the
            // start's x axis, Theta a swing of the u axis, and phi the remaining twist, wrapped
            // into ±pi. IFFP gets startM turned by psi with its translation zeroed. vec holds the
            // end's u axis in start coordinates, and abu the end's w axis in IFFP coordinates.
            double[] vec = new double[3];
            double[] abu = new double[3];

            //  preliminaries ##############
            vec[0] = startM.ux * endM.ux + startM.uy * endM.uy + startM.uz * endM.uz;
            vec[1] = startM.vx * endM.ux + startM.vy * endM.uy + startM.vz * endM.uz;
            vec[2] = startM.wx * endM.ux + startM.wy * endM.uy + startM.wz * endM.uz;

            // get psi #######################
            circleDistance.psi = Math.Atan2(vec[2], vec[1]);

            // get Tinv(u-endPath) ###########

            double sinus = Math.Sin(circleDistance.psi);
            double cosinus = Math.Cos(circleDistance.psi);

            IFFP = startM * rTMatrix.BuildFromXRotation(circleDistance.psi * vbRad2Deg);
            IFFP.px = 0;
            IFFP.py = 0;
            IFFP.pz = 0;

            // get Theta ####################
            double temp0 = cosinus * vec[1] + sinus * vec[2];
            double temp1 = vec[0];
            circleDistance.Theta = Math.Atan2(temp0, temp1);

            // get Tinv(v-endPath) ##########

            // preliminaries ################
            abu[0] = IFFP.ux * endM.wx + IFFP.uy * endM.wy + IFFP.uz * endM.wz;
            abu[1] = IFFP.vx * endM.wx + IFFP.vy * endM.wy + IFFP.vz * endM.wz;
            abu[2] = IFFP.wx * endM.wx + IFFP.wy * endM.wy + IFFP.wz * endM.wz;

            // get phi ######################
            circleDistance.phi = Math.Atan2(temp0 * abu[0] - temp1 * abu[1], abu[2]) + circleDistance.psi;

            // A single 2pi step is enough, because atan2 plus psi lies within (−2pi, 2pi].
            if ((circleDistance.phi) > vbPI) {
                circleDistance.phi -= vb2PI;
            }
            else if (circleDistance.phi < -vbPI) {
                circleDistance.phi += vb2PI;
            }

        }

        #endregion

        /// <summary>
        /// Asks whether to re-teach the aux point or the end point. Yes passes index 0, the button
        /// labelled with the aux point text, and No passes index 1, the end point button; to the
        /// base CIE_Clicked. Cancel does nothing.
        /// </summary>
        public void TouchUp() {
            ILanguageDatabase languageDb = Jobmap.JobMaps.LanguageDatabase;
            IMessageBoxService msgBxService = IoC.Get<IMessageBoxService>();
            MessageBoxResult msgBxResult = msgBxService.Show(languageDb.GetStr("TT_COMMAND_TOUCHUP") + " " + C_NODTXT,
                "" + languageDb.GetStr("TT_COMMAND_TOUCHUP") + "",
                MessageBoxButton.YesNoCancel,
                "  " + languageDb.GetStr("TT_COMMAND_TOUCHUP") + " " + languageDb.GetStr("ATW_AUXPOINT") + "  ",
                "  " + languageDb.GetStr("TT_COMMAND_TOUCHUP") + " " + languageDb.GetStr("ATW_ENDPOINT") + "  ",
                "" + languageDb.GetStr("BTN_CANCEL") + "");
            if (msgBxResult == MessageBoxResult.Yes) {
                base.CIE_Clicked(0);
            }
            else if (msgBxResult == MessageBoxResult.No) {
                base.CIE_Clicked(1);
            }
        }

        #region Private Vars (int, float, bool)
        /// <summary>
        /// Circle centre, set by CalculateCircleCenterRadius and read by the angle and frame
        /// calculations.
        /// </summary>
        private double[] m_centerpoint;

        /// <summary>
        /// Speed profile: the start time on the simulation clock, the cruise speed and
        /// acceleration, and the phase end times T1, T2 and T3 in seconds from the start.
        /// </summary>
        private double m_SimStartTime;
        private double m_SimVel;
        private double m_SimAcc;
        private double m_SimT1;
        private double m_SimT2;
        private double m_SimT3;
        /// <summary>
        /// Current step of the ProcessSimulationNode state machine: 0, 1 or 2.
        /// </summary>
        private int m_SimPointIndex = 0;
        /// <summary>
        /// The end and start points of the current run. Their external axes are blended in
        /// getTarget, and the end's axes are unwrapped by SetClosestJoints.
        /// </summary>
        private rRSLPoint m_SimEndpoint;
        private rRSLPoint m_simStartpoint;
        /// <summary>
        /// False when two of the three circle points coincide; getTargetGrondSysteem then writes
        /// nothing.
        /// </summary>
        private bool m_ValidPoints = false;

        private CircCmd.rCircleParameters m_circleParameters;

        /// <summary>
        /// Full start, aux and end frames in the working base. m_EndRefBase can be replaced by
        /// cir_ori_par_neu in the constant-orientation cases.
        /// </summary>
        private rTMatrix m_StartRefBase;
        private rTMatrix m_MidRefBase;
        private rTMatrix m_EndRefBase;

        private string m_Temp_AuxPointName = "";
        private string m_Temp_EndPointName = "";

        /// <summary>
        /// When true, step 0 always starts timing at 0, whatever the simulation clock shows.
        /// </summary>
        private bool m_ProcessesSimulationNonSimulating = false;
        /// <summary>
        /// Re-entrancy flag for the LinePositions getter.
        /// </summary>
        private bool m_CalculatingLinepositions = false;

        /// <summary>
        /// Ids of queued RCS aux and end targets, kept in pairs and matched by TargetReached.
        /// </summary>
        private Queue<int> m_rcsAuxTargetIds = new Queue<int>();
        private Queue<int> m_rcsEndTargetIds = new Queue<int>();

        /// <summary>
        /// Positions of the arc start, aux point and end point, each as x, y, z.
        /// </summary>
        private double[] m_p0 = new double[3];
        private double[] m_p1 = new double[3];
        private double[] m_p2 = new double[3];

        /// <summary>
        /// State kept between CustomSimulationUpdate callbacks: the last message, the stepped
        /// target, the motion tester, the simulation info and state, and the running executor,
        /// which is null when idle.
        /// </summary>
        private string ms_printMessage;
        private IMotionTarget ms_mtar;
        private IMotionTester ms_mtest;
        private eSimulationInfo ms_si;
        private eSimulationState ms_st;
        private IExecutor ms_ex;

        #endregion
    }
}
