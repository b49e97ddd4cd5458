using System;
using NordaVio.Applications.Interfaces;
using VisualComponents.Create3D;
using NordaVio.Applications.JobMap.ViewModels;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// Represents a WaitStatement, which is shown in the FlowChart.
    /// </summary>
    public class WaitStatement : JMCStatementViewModel
    {
        public WaitStatement()
        {
            m_JobMapCommand = new WaitCmd(this);
        }

        /// <summary>
        /// Normalized accessor for the JobMapCommand. Wrapper to access the WaitCommand.
        /// The internal member accessor (this.m_jobMapCommand) shall ONLY be used internally within user statement implementation!
        /// </summary>
        public WaitCmd WaitCommand { get { return this.m_JobMapCommand as WaitCmd; } }
    }
}


namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class WaitCmd : ParCmd2Base
    {
        #region member
        public const string C_XMLKEY = "ParCmd";
        public const string C_BTNFILE = "applications_wait2.btn";
        public const string C_IMGKEY = "imgWait";
        public const string C_NODKEY = "WAIT2_";
        public const string C_NODTXT = "WAIT";
        public const string C_TOOLTIP = "TT_COMMAND_WAIT";
        /// <summary>
        /// command parameter 'time'
        /// </summary>
        public const string PN_Time = "Time";

        private eSimulationInfo ms_si;
        private eSimulationState ms_st;
        private IExecutor ms_ex;
        private double ms_expectedSimEventTime;
        #endregion

        #region constructor and destructor
        /// <summary>
        /// Constructor of the command.
        /// </summary>
        public WaitCmd(CustomStatementBase statement) :
            base(statement)
        {

        }
        /// <summary>
        /// Initialize help object: register to events 
        /// </summary>
        /// <returns></returns>
        public override bool Initialize(JobMapViewModel jobmap)
        {
            if (m_initialized == true)
                return true;

            base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);
            return true;
        }

        /// <summary>
        /// Assumption: the property container is empty.
        /// Must be called directly after the constructor.
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public bool Initialize(double time)
        {
            Time = time;
            return true;
        }
        #endregion

        #region Accessor

        /// <summary>
        /// Wait time in seconds.
        /// </summary>
        public double Time
        {
            get { return (double)GetParameterValueByName(PN_Time); }
            set { SetParameterValueByName(PN_Time, value); }
        }
        #endregion

        #region IJobMapCommand
        // Simulation realization 
        public override void ProcessSimulationNode(IExecutor executor)
        {
            ResetSimulationNode();

            var robotController = (executor as IRobotExecutor)?.RrsRobotController;
            IRobotController robot; // only used by non-RCS jobmaps

            if (robotController != null && Jobmap.Robot.HasValidRcsConfiguration)
            {
                // new style motion handling
                var rcsrobot = robotController.GetMotionController();
                if (rcsrobot!= null)
                {
                // new style motion handling (RCS robots)                
                ProcessSimulationNodeRcs(executor, rcsrobot);
                return;
                }
            }
            // legacy support for non RCS robots
            robot = Jobmap.Robot.Controller;
            robot.CustomSimulationUpdate += ProcessSimulationNode_CustomSimulationUpdate;
            ms_ex = executor;
            ms_si = eSimulationInfo.eSIMINFO_NOINFO;
            ms_st = eSimulationState.eSIMSTATE_START;
            ScheduleDelay(robot, Time); // schedule the wait delay in simulation
        }
        // reset this type (in case it hasn't completed before a simulation stop event or a reset), 
        // so it starts again when the simulation is setup to run again
        public override void OnReset()
        {
            base.OnReset();
            CleanUp();
        }
        // removes all event handlers, if simulation is aborted
        private void CleanUp()
        {
            if (Jobmap != null)
            {
                // RCS motion handling
                var rc = Jobmap.Robot.RrsController;
                var rrsMotionController = rc?.GetMotionController();                
                if (rrsMotionController != null)
                rrsMotionController.TargetReached -= TargetReached;                
                var robotController = Jobmap.Robot.Controller;
                if (robotController != null && robotController.IsValid)
                {
                    robotController.CustomSimulationUpdate -= ProcessSimulationNode_CustomSimulationUpdate;
                }
            }
            ms_ex = null;
        }

        /// <summary>
        /// Called after the wait time has elapsed. Continues with the simulation
        /// and cleansup.
        /// </summary>
        private void ProcessSimulationNode_CustomSimulationUpdate(object sender, CustomSimulationUpdateEventArgs e)
        {
            // Test if simulation has been reset inbetween). If this is the case, ms_ex is null.            
            if (ms_ex == null)
            {
                // unregister
                ((IRobotController)sender).CustomSimulationUpdate -= ProcessSimulationNode_CustomSimulationUpdate;
                return;
            }
            // ignore, if just a reset is pending
            if (ms_expectedSimEventTime < 0)
                return;
            // test for accuracy
            var delta = Math.Abs(ms_expectedSimEventTime - e.Time);
            if (delta > 0.001)
            {
                var service = Caliburn.Micro.IoC.Get<IMessageService>(null);
                if (service != null)
                {
                    service.AppendMessage(string.Format("Warning: inaccurate Wait statement execution ({0:F3} s difference).", delta ), MessageLevel.Warning);
                }
            }
            ms_st = eSimulationState.eSIMSTATE_END;
            FinishExecution();
        }
        // used by analysis type coordinator to reset jobmap prior to a new simulation run after caching data
        public override void ResetSimulationNode()
        {
            base.ResetSimulationNode();
            ms_expectedSimEventTime = -1;
        }
        public override void ProcessSimulationNode(out string PrintMessage, ref IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info)
        {
            if (state == eSimulationState.eSIMSTATE_START)
                ResetSimulationNode();
            state = eSimulationState.eSIMSTATE_END;
            PrintMessage = m_nodText;
        }

        private void ProcessSimulationNodeRcs(IExecutor executor, IRrsMotionController rrsMotionController)
        {
            // new style simulation using RCS
            ms_ex = executor;
            var robot = Jobmap.Robot.Controller;
            robot.CustomSimulationUpdate += ProcessSimulationNode_CustomSimulationUpdate;
            // the target reached event won't fire, if there are no targets at all
            if (rrsMotionController.TargetCount == 0)
            {
                // we schedule a delayed command in this case                    
                ScheduleDelay(robot, Time);

            }
            else
            {
                rrsMotionController.TargetReached += TargetReached;
                rrsMotionController.StartMotion();
            }
        }
        #endregion
        /// <summary>
        /// Called, once the RCS motion queue reports a target reached event (after finishing all preceding motion
        /// commands). The wait command now will start the requestes delay. After this, execution continues.
        /// </summary>
        private void TargetReached(object sender, TargetReachedEventArgs e)
        {
            // Test if simulation has been reset inbetween). If this is the case, ms_ex is null.            
            if (ms_ex == null)
            {
                CleanUp();
                return;
            }
            // get our controller               
            var rc = (ms_ex as IRobotExecutor)?.RrsRobotController;
            var mc = rc?.GetMotionController();

            if (e.EventType == TargetReachedEventType.Reached)
            {
                if (mc != null)
                    mc.TargetReached -= TargetReached;  // we will not need this again                                        
                var robot = Jobmap.Robot.Controller;
                ScheduleDelay(robot, Time); // schedule the wait delay in simulation, after this CustomSimulationUpdate will be called again 
            }
        }
        public override void Edit()
        {
            base.Edit();
        }
        #region private methods

        /// <summary>
        /// Schedules a robot controller cycle with the delay wanted
        /// in simulation time. ProcessSimulationNode_CustomSimulationUpdate() will be called then.
        /// </summary>
        private void ScheduleDelay(IRobotController robotController, double delay)
        {
            if (ms_si == eSimulationInfo.eSIMINFO_NOWAIT)
            {
                FinishExecution();
                return;
            }
            ms_expectedSimEventTime = Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed + delay;
            robotController.ScheduleCustomSimulationUpdate(
                CustomSimulationUpdateType.Standard,
                ms_expectedSimEventTime);
            ms_st = eSimulationState.eSIMSTATE_OK;
        }
        #endregion
        #region Deconstructor

        protected override void Dispose(bool disposing)
        {
            // Remove all event handlers from the destructing instance.
            CleanUp();

            // Free unmanaged resources of the destructing instance.
            // we don't have any
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// Cleans up and continues with the simulation.
        /// </summary>
        private void FinishExecution()
        {
            var ex = ms_ex;
            CleanUp();
            // continue with simulation
            ((IStatementExecutor)ex).Continue();
        }
    }
}
