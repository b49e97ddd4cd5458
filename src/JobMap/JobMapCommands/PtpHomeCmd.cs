/*
 * Drives a robot to a named home position with a joint motion, storing the name, joint speed and
 * an on/off approximation flag as statement parameters. ProcessSimulationNode(IExecutor) takes one
 * of two paths: an RRS motion controller path that queues a target and resumes the executor from
 * TargetReached events, or a local path that interpolates toward the home joints on scheduled
 * custom simulation updates. Both paths share executor and motion fields that CleanUp releases on
 * reset, completion and dispose. A separate interpolator serves duration estimates, and one extra
 * context item touches up the home position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Reflection;
using log4net;
using NordaVio.Applications.Types;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.Helpers;
using VisualComponents.Create3D;
using Rrs = VisualComponents.Create3D.Rrs;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
	public class PtpHomeCmd : ParCmd2Base, IkbTouchupable
	{
		/// <summary>
		/// C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE and C_XMLKEY are handed to the base Initialize.
		/// </summary>
		public const string C_XMLKEY = "MotCmd";
		public const string C_BTNFILE = "applications_ptphome.btn";
		public const string C_IMGKEY = "imgPTPHome";
		public const string C_NODKEY = "GOTOHO";
		public const string C_NODTXT = "PTPHOME";
		public const string C_TOOLTIP = "TT_COMMAND_PTPHOME";
		/// <summary>
		/// Parameter names under which the values behind PointName, velperc and Approximation are
		/// stored.
		/// </summary>
		public const string PN_PointName = "PointName";
		public const string PN_VelPtp = "VelPtp";
		public const string PN_Continuous = "Continuous";
		private const double C_TURNCHANGE_TOLERANCE = 0.1;

		public PtpHomeCmd(CustomStatementBase statement) : base(statement)
		{
		}

		public override bool Initialize(JobMapViewModel jobmap)
		{
			// Repeated calls return early, so the base setup runs once per instance.
			if (m_initialized)
				return true;
			base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);
			return true;
		}

        /// <summary>
        /// Returns true even when no home position matches, in which case PointName keeps its
        /// earlier value.
        /// </summary>
        public bool InitializeFromHomePos(string homeposName)
        {
            PointName = homeposName;
            return true;
        }

		public rHomePosition HomePosition
		{
			// The name is upper-cased before the lookup; a missing entry yields a default
			// rHomePosition instead of null.
			get => m_Jobmap.Robot.HomePositions[PointName.ToUpperInvariant()]?.HomePositionStruct_Kukasim ?? new rHomePosition();
		}

		public string PointName
		{
			get => (string)GetParameterValueByName(PN_PointName);
			// The value is upper-cased and stored only if it equals the Name of one of the robot's
			// home positions; an unknown name leaves the stored parameter unchanged.
			set 
			{
				var name = value.ToUpperInvariant(); 
				foreach(var homepos in m_Jobmap.Robot.HomePositions)
				{
					if(name == homepos.Name)
					{
						SetParameterValueByName(PN_PointName, name);
						break;
					}
				}
			}
		}

		public double velperc
		{
			get => (double)GetParameterValueByName(PN_VelPtp);
			set => SetParameterValueByName(PN_VelPtp, value);
		}

		/// <summary>
		/// The parameter is kept as an invariant-culture string and parsed back on read.
		/// </summary>
		public int Approximation
		{
			get => int.Parse((string)GetParameterValueByName(PN_Continuous), System.Globalization.CultureInfo.InvariantCulture);
			set
			{
				// Clamps to 0 or 1: 5 is stored as "1", -3 as "0"; the value 1 turns on flyby in
				// both simulation paths.
				if (value < 0)
					value = 0;
				if (value > 1)
					value = 1;
				SetParameterValueByName(PN_Continuous, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// Adds one context item, the touch-up, after the items of the base class.
		/// </summary>
		public override int CIE_Count
		{
			get => base.CIE_Count + 1;
		}

		/// <summary>
		/// Zero until the home target has been written in the current run; ResetSimulationNode puts
		/// it back to zero.
		/// </summary>
		int m_SimPointIndex;

        /// <summary>
        /// Cache for LinePosition, invalidated by RaiseLinepositionsChanged whenever parameters
        /// change.
        /// </summary>
        Vector3 m_LinePositionCached = new Vector3();
        bool m_LinePositionDirty = true;
		
		/// <summary>
		/// Forward kinematics of the home joints with an empty base and tool, keeping only the
		/// translation of the resulting matrix.
		/// </summary>
		public Vector3 LinePosition
		{
			get
			{
                if (!m_LinePositionDirty)
                    return m_LinePositionCached;

                var position = new Vector3();

                using (var target = m_Jobmap.Robot.Controller.CreateTarget())
                {
                    var axisValues = HomePosition.position.getAxisValues();
                    // Joints beyond the home axis values stay zero and extra axis values are
                    // dropped: 8 values on a 6-joint target copy only the first 6.
                    var val = new double[target.JointCount];
                    for (var i = 0; i < Math.Min(axisValues.Length, val.Length); i++)
                        val[i] = axisValues[i];

                    target.UseJointValues = true;
                    target.BaseName = "";
                    target.ToolName = "";
                    target.SetAllJointValues(val);
                    var matrix = target.TargetMatrix;
                    position.X = matrix.Px;
                    position.Y = matrix.Py;
                    position.Z = matrix.Pz;
                }

                m_LinePositionCached = position;
                m_LinePositionDirty = false;
                return position;
			}
		}

        /// <summary>
        /// Marks the cached position stale before the statement raises its change event; the cast
        /// assumes the owning statement is a PtpHomeStatement.
        /// </summary>
        void RaiseLinepositionsChanged()
        {
            m_LinePositionDirty = true;
			var st = Statement as PtpHomeStatement;
            st.RaiseLinePositionsChanged();
        }
		
		public override bool CIE_getEnabled(int Index)
		{
			if (Index < base.CIE_Count)
				return base.CIE_getEnabled(Index);
			else
				return true;
		}
		
		public override string CIE_getName(int Index)
		{
			// TOUCHUP
			var offset = base.CIE_Count;

			// With 3 base items, indices 0 to 2 go to the base and index 3 (p == 0) is the
			// touch-up label.
			if (Index < offset)
				return base.CIE_getName(Index);

			var p = Index - offset;
			if (p == 0)
				return Jobmap.JobMaps.LanguageDatabase.GetStr("TT_COMMAND_TOUCHUP") + " " + PointName;
			return string.Empty;
		}
		
		public override string CIE_getIcon(int Index)
		{
			var offset = base.CIE_Count;

			if (Index < offset)
				return base.CIE_getIcon(Index);

			var p = Index - offset;
			if (p == 0)
				return m_Jobmap.JobMaps.LanguageDatabase.GetStr("PATH_CIRCLE");
			// Indices beyond the touch-up item get this fixed path string.
			return "M0 0 0 16 16 16 16 0z M1 1 1 15 15 15 15 1z";
		}

		public override void CIE_Clicked(int Index)
		{
			var offset = base.CIE_Count;

			// The index is not a custom action, redirect to base.
			if (Index < offset)
				base.CIE_Clicked(Index);

			var p = Index - offset;
			// Touchup: change the values of the motion to the current robot position.
			if (p == 0)
				TouchUp();
		}

        public override void OnParametersChanged()
        {
            base.OnParametersChanged();
            RaiseLinepositionsChanged();
        }

		/// <summary>
		/// Passing the START state resets the point index, so the home joints are written every
		/// time before the pose is rendered.
		/// </summary>
		public override void UpdateRobotPosition(int pointIndex)
		{
			var motionTarget = Jobmap.Robot.Controller.CreateTarget();
			eSimulationState state = eSimulationState.eSIMSTATE_START;
			eSimulationInfo info = eSimulationInfo.eSIMINFO_NOWAIT;
			string msg;
			ProcessSimulationNode(out msg, ref motionTarget, ref state, ref info);
			Jobmap.Robot.UpdateRobotPositionOnScreenRender(motionTarget);
			if (motionTarget != null)
			{
				motionTarget.Dispose();
				motionTarget = null;
			}
		}
		
		public override void ResetSimulationNode()
		{
			m_SimPointIndex = 0;
			base.ResetSimulationNode();
		}
		
        /// <summary>
        /// Run state shared by the simulation entry point, its update handler, TargetReached and
        /// CleanUp; m_rcsTargetIds holds RRS target ids in the order they were added.
        /// </summary>
        Queue<int> m_rcsTargetIds = new Queue<int>();
        IMotionTarget ms_mtar;
        IMotionTester ms_mtest;
        IExecutor ms_ex;
        IMotionInterpolator ms_int;
        double ms_cyctime, ms_starttime;
        /// <summary>
        /// Used only by StartInterpolation, Interpolate and EndInterpolation, apart from the run
        /// fields above.
        /// </summary>
        IMotionInterpolator ms_int2;

		public override void ProcessSimulationNode(IExecutor executor)
		{
			ResetSimulationNode();

            // The RRS path is taken only when the executor is a robot executor with an RRS
            // controller, the robot has a valid RCS configuration and a motion controller exists;
            // otherwise the local interpolation below is used.
            if (executor is IRobotExecutor robotExecutor)
            {
                var ctrl = robotExecutor.RrsRobotController;
                if (ctrl != null && Jobmap.Robot.HasValidRcsConfiguration)
                {
                    var rms = ctrl.GetMotionController();
                    if (rms != null)
                    {
                        ProcessSimulationNodeRcs(executor, rms);
                        return;
                    }
                }
            }

            var controller = Jobmap.Robot.Controller;
            // From here on the handler does the motion; CleanUp removes this subscription.
            controller.CustomSimulationUpdate += ProcessSimulationNode_CustomSimulationUpdate;

            ms_int = Jobmap.Robot.MotionInterpolator;
            ms_ex = executor;

            var mtester = Jobmap.Robot.MotionTester;
            // The motion tester's current target is used when one exists so that the tester
            // follows the motion.
            if (mtester != null)
                ms_mtar = mtester.CurrentTarget;
            else
                ms_mtar = Jobmap.Robot.Controller.CreateTarget();

            ms_mtest = mtester;

            // The target is added with its current joint values, rewritten to the home joints by
            // ProcessSimulationNode and added again; GetCycleTimeAt(1) reads the time at the
            // second entry.
            ms_int.AddTarget(ms_mtar);

            var state = eSimulationState.eSIMSTATE_START;
            var info = eSimulationInfo.eSIMINFO_NOINFO;
            string msg;
            ProcessSimulationNode(out msg, ref ms_mtar, ref state, ref info);
            ms_mtar.IsContinuous = Approximation == 1;
            ms_int.AddTarget(ms_mtar);
            ms_cyctime = ms_int.GetCycleTimeAt(1);
            ms_starttime = Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed;
            ms_int.Interpolate(0, ref ms_mtar);
            // The first update is scheduled at start time plus cycle time; the handler reschedules
            // the same time until the motion is done.
            controller.ScheduleCustomSimulationUpdate(CustomSimulationUpdateType.ConcurrentWithMotion, ms_starttime + ms_cyctime);
        }

        public override void OnReset()
        {
            base.OnReset();
            CleanUp();
        }

        /// <summary>
        /// Safe to call repeatedly: every release is guarded by a null check, and resetting ms_ex
        /// to null makes a late update handler unsubscribe and stop.
        /// </summary>
        void CleanUp()
        {
            if (Jobmap != null) 
            {
                var ctrl = Jobmap.Robot.RrsController;
                var rms = ctrl?.GetMotionController();
                if (rms != null)
                    rms.TargetReached -= TargetReached;

                var controller = Jobmap.Robot.Controller;
                if (controller != null && controller.IsValid)
                    controller.CustomSimulationUpdate -= ProcessSimulationNode_CustomSimulationUpdate;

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
                Statement.ControlExecutedExEvent = false;
            m_rcsTargetIds.Clear();
            // -1 marks that no local run is active.
            ms_cyctime = -1;
            ms_ex = null;
        }

        void ProcessSimulationNode_CustomSimulationUpdate(object sender, CustomSimulationUpdateEventArgs e)
        {
            // An update arriving after CleanUp has no executor, so it only unsubscribes and cleans
            // up.
            if (ms_ex == null)
            {
                var controller = (IRobotController)sender;
                controller.CustomSimulationUpdate -= ProcessSimulationNode_CustomSimulationUpdate;
                CleanUp();
                return;
            }

            var rc = sender as IRobotController;
            // Time is measured from the start of this run; a 1e-6 tolerance treats an update just
            // before the cycle time as the end of the motion.
            var time = e.Time - ms_starttime;
            ms_int.Interpolate(time, ref ms_mtar);

            CheckReachability(ms_mtar, PointName);

            if(ms_mtest != null)
            {
                ms_mtest.CurrentTarget = ms_mtar;
            }

            if(time >= ms_cyctime - 1e-6)
            {
                // If two PtpHomes follow each other, CleanUp() will erase ms_ex, so we need this reference.
                var local_ex = ms_ex;

                CleanUp();

                // Continue is called after CleanUp, so a following statement that starts a new run
                // begins with fresh fields.
                local_ex.Continue();
            }
            else
            {
                // Signal that we want to update while executing the next time.
                rc.ScheduleCustomSimulationUpdate(CustomSimulationUpdateType.ConcurrentWithMotion, ms_starttime + ms_cyctime);
            }
        }

		public override void ProcessSimulationNode(out string PrintMessage, ref IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info)
		{
			// START resets the run, so a new run always writes the home target even if an earlier
			// one finished.
			if (state == eSimulationState.eSIMSTATE_START)
				ResetSimulationNode();

			// END is what callers see when the target was already written; OK is set only after a
			// fresh write.
			state = eSimulationState.eSIMSTATE_END;
			PrintMessage = m_nodText;

			// Only do this once.
			if (m_SimPointIndex >= 1)
				return;
			

			//Save old configuration
			var config = motiontarget.GetAllJointValues();

			// Joint mode with empty tool and base names and no external TCP, so only the home
			// joint values define the target.
			motiontarget.UseJointValues = true;
			motiontarget.ToolName = "";
			motiontarget.BaseName = "";
			motiontarget.ExternalTcp = false;

			//Set home position
            var axisValues = HomePosition.position.getAxisValues();
            var val = new double[motiontarget.JointCount];
            for (var i = 0; i < Math.Min(axisValues.Length, val.Length); i++)
                val[i] = axisValues[i];
            motiontarget.SetAllJointValues(val);

			//Calculate closest config
			cksHelpers.setClosestJoints(motiontarget, config, m_Jobmap.Robot, false);

			motiontarget.MotionType = MotionType.JOINT;
			// velperc is used directly as the joint speed of the target.
			motiontarget.JointSpeed = velperc;

			state = eSimulationState.eSIMSTATE_OK;
			m_SimPointIndex = 1;
		}
		
		void ProcessSimulationNodeRcs(IExecutor executor, IRrsMotionController rrsMotionController)
		{
			// Builds one absolute, joint-interpolated RRS target for the home joints and resumes
			// the executor later from TargetReached.
			var target = rrsMotionController.CreateTarget();
			ms_ex = executor;

			target.RrsMotionType = Rrs.RrsMotionType.JointInterpolation;
            target.RrsTargetType = Rrs.RrsTargetType.AbsoluteWrtObject;
			var axisValues = HomePosition.position.getAxisValues();
			var internalJoints = m_Jobmap.Robot.Controller.Joints;
			var externalJoints = m_Jobmap.Robot.Controller.ExternalJoints;
			// The first min(axis count, internal joint count) values go to internal joints; every
			// joint that is not translational is sent as rotational.
			target.SetInternalJoints(axisValues.Take(Math.Min(axisValues.Length, internalJoints.Count)).Zip(internalJoints.Take(Math.Min(axisValues.Length, internalJoints.Count)), (value, definition) => new RrsJointTarget(true, value, definition.Type != JointType.Translational ? RrsJointTarget.JointType.Rotational : RrsJointTarget.JointType.Translational)).ToArray());
			// The remaining values go to external joints, capped by the external joint count: 8
			// values with 6 internal and 2 external joints give 2 external targets, while 6 values
			// give none, because Take with a zero or negative count returns nothing.
			target.SetExternalJoints(axisValues.Skip(Math.Min(axisValues.Length, internalJoints.Count)).Take(Math.Min(axisValues.Length - internalJoints.Count, externalJoints.Count)).Zip(externalJoints.Take(Math.Min(axisValues.Length - internalJoints.Count, externalJoints.Count)), (value, definition) => new RrsJointTarget(true, value, definition.Type != JointType.Translational ? RrsJointTarget.JointType.Rotational : RrsJointTarget.JointType.Translational)).ToArray());
            target.ToolName = "";
			target.BaseName = "";
            
			double customFlybyDistance = 100;
            int flybyType = Rrs.Kuka.KukaFlybyQualifier.C_DIS;
            var accuracyMethod = AccuracyMethod.AxisSpecific;
			// With approximation on, a distance-based flyby of 100 is requested; with it off,
			// flyby is disabled and the VC flyby distance is 0.
			bool isFlyBy = Approximation == 1;
			var flybyData = new List<FlybyParameterData>();
			
			if(isFlyBy)
				flybyData.Add(new FlybyParameterData(flybyType, 0, customFlybyDistance));
			target.RrsFlybyData = new RrsFlybyParameters(flybyType, isFlyBy, flybyData);
			target.VCFlybyData = new VCFlybyParameters(accuracyMethod, isFlyBy ? customFlybyDistance : 0);

            // Velocity and acceleration

            double acceleration = 100.0, velocity = velperc;
            var jointSpeeds = new List<double>();
            var jointAccelerations = new List<double>();
            for (var i = 0; i < m_Jobmap.Robot.Controller.Joints.Count; ++i)
            {
                jointSpeeds.Add(velocity);
                jointAccelerations.Add(acceleration);
            }

            var externalJointSpeeds = new List<double>();
            var externalJointAccelerations = new List<double>();
            for (var i = 0; i < m_Jobmap.Robot.Controller.ExternalJoints.Count; ++i)
            {
                externalJointSpeeds.Add(velocity);
                externalJointAccelerations.Add(acceleration);
            }

            rrsMotionController.SetJointSpeeds(false, jointSpeeds);
            rrsMotionController.SetJointSpeeds(true, externalJointSpeeds);
            rrsMotionController.SetJointAccelerations(false, jointAccelerations);
            rrsMotionController.SetJointAccelerations(true, externalJointAccelerations);

            // Set before the target is added, so TargetReached sends executed notifications for
            // this statement.
            Statement.ControlExecutedExEvent = true;

            var (success, targetId) = rrsMotionController.AddTarget(target);
            // On failure an error message is posted, the flag is cleared and the executor resumes
            // at once, so the run does not stall.
            if (!success)
            {
                Caliburn.Micro.IoC.Get<IMessageService>().AppendMessage("Failed to add a robot target", MessageLevel.Error);
                Statement.ControlExecutedExEvent = false;
                executor.Continue();
                return;
            }

            // One subscription serves every queued target; it is added only when the queue is
            // empty and removed by CleanUp once the queue empties again.
            if (m_rcsTargetIds.Count == 0)
                rrsMotionController.TargetReached += TargetReached;

            m_rcsTargetIds.Enqueue(targetId);
            rrsMotionController.StartMotion();
		}

        /// <summary>
        /// Events are matched against the oldest queued id, so targets are expected to report in
        /// the order they were added.
        /// </summary>
        void TargetReached(object sender, TargetReachedEventArgs e)
        {
            // Only consider information about targets that we started.
            if (e.TargetId != m_rcsTargetIds.Peek())
                return;

            // Only continue the executor on the events that finish this motion.
            // If we call Continue on other events, we might
            // leave the simulation in a broken state.
            switch(e.EventType)
            {
                // Overcut resumes the executor but keeps the id queued, so a later End or
                // Reachable event for the same target is still handled.
                case TargetReachedEventType.Overcut:
                    ms_ex.Continue();
                    return;
                case TargetReachedEventType.End:
                    // End notifies execution if flagged and resumes only while this statement is
                    // still the executor's current one, then removes the id.
                    if(Statement.ControlExecutedExEvent)
                        ms_ex.NotifyStatementExecutedEx(Statement);
                    if(ms_ex.CurrentStatement == Statement)
                        ms_ex.Continue();
                    break;
                case TargetReachedEventType.Reachable:
                    // Reachable only notifies; the id is removed without resuming the executor.
                    if(Statement.ControlExecutedExEvent)
                        ms_ex.NotifyStatementExecutedEx(Statement);
                    break;
                default:
                    return;
            }

            m_rcsTargetIds.Dequeue();
            if (m_rcsTargetIds.Count == 0)
                CleanUp();
        }

        // The duration estimation API is quite bad.
        // It should be possible to ask a command how much time it would take to
        // execute, but we have to simulate.
        public override double StartInterpolation(IMotionTarget from)
        {
            // Uses its own interpolator so that an estimate does not disturb a running simulation;
            // callers use Interpolate only after this and finish with EndInterpolation.
            ms_int2 = Jobmap.Robot.Controller.CreateMotionInterpolator();
            ms_int2.AddTarget(from);
            var state = eSimulationState.eSIMSTATE_START;
            var info = eSimulationInfo.eSIMINFO_NOINFO;
            string msg;
            // from is a ref argument here and is rewritten to the home joints, so the caller's
            // target ends at the home position.
            ProcessSimulationNode(out msg, ref from, ref state, ref info);
            ms_int2.AddTarget(from);
            // Returns the time at the second added target as the estimated duration.
            return ms_int2.GetCycleTimeAt(1);
        }

        public override void Interpolate(double length, ref IMotionTarget target)
        {
            ms_int2.Interpolate(length, ref target);
        }

        public override void EndInterpolation()
        {
            if (ms_int2 != null)
            {
                ms_int2.Dispose();
                ms_int2 = null;
            }
        }

        public override void xmlGet(XmlElement xmlSubElement)
		{
			// Events are suppressed while values are read, so loading does not fire a parameter
			// change for each attribute.
			m_RaiseParametersChangedEvent = false;

			foreach (XmlElement subElement in xmlSubElement.ChildNodes)
			{
				switch (subElement.Name)
				{
					case "Parameters":
						foreach (XmlAttribute xmlAttr in subElement.Attributes)
						{
							switch (xmlAttr.Name)
							{
                                case "VelPerc":
                                    velperc = XmlConvert.ToDouble(xmlAttr.Value);
                                    break;
                                case "Approximation":
                                    // Goes through the setter, so values outside 0 to 1 are
                                    // clamped.
                                    Approximation = XmlConvert.ToInt32(xmlAttr.Value);
                                    break;
							}
						}
						break;
					case "HomePosition":
						foreach (XmlAttribute xmlAttr in subElement.Attributes)
						{
							switch(xmlAttr.Name)
							{
								case "Number":
                                	// Number is an index into the robot's home positions; the name
                                	// at that index is assigned through the PointName setter.
                                	PointName = Jobmap.Robot.HomePositions[XmlConvert.ToInt32(xmlAttr.Value)].Name;
                                	break;
							}
						}
						break;
                }
			}
			
			// Base parsing runs after the local attributes, followed by syncing parameter
			// variables to robot and statement before events are turned back on.
			base.xmlGet(xmlSubElement);
            
            UpdateParameterVariablesInRobot();
            UpdateParameterVariablesInStatement();
            
            m_RaiseParametersChangedEvent = true;
		}
		
		public override void Edit()
		{
			base.Edit();
		}

		protected override void Dispose(bool disposing)
		{
			// CleanUp does not touch the estimation interpolator, so it is disposed here as well.
			CleanUp();
            if (ms_int2 != null)
            {
                ms_int2.Dispose();
                ms_int2 = null;
            }
			base.Dispose(disposing);
		}
		
        public void TouchUp()
        {
			// Looks up the home position by the stored name; if none is found nothing is touched
			// up.
			var homep = Jobmap.Robot.HomePositions[PointName];
			if (homep == null)
				return;
			homep.Touchup();
        }
		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
