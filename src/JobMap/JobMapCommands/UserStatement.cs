using NordaVio.Applications.JobMap.Helpers;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.JobMaps;
using NordaVio.Applications.Services;
using NordaVio.Applications.Services.Caliburn;
using NordaVio.Applications.ViewModels.FileChooser;
using NordaVio.Applications.Views.RobexEditor.Views;
using System;
using System.Linq;
using VisualComponents.Create3D;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Windows;
using NordaVio.Applications.Server;
using System.Windows.Controls;
using VisualComponents.UX.Shared;
using UX.Viewport.BaseViewport;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// User Statement
    /// </summary>
    public class UserStatement : NordaVio.Applications.JobMap.ViewModels.JMCStatementViewModel
    {
        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <remarks>4.1.254 Added</remarks>
        public UserStatement()
        {
            m_JobMapCommand = new UserCmd(this);
        }



        /// <summary>
        /// Deliver Statement cast to the Command
        /// </summary>
        public UserCmd UserCommand
        {
            get
            {
                return this.m_JobMapCommand as UserCmd;
            }
        }
    }

    /// <summary>
    /// User Command
    /// </summary>
    public class UserCmd : ParCmd2Base
    {
        public const string C_XMLKEY = "ParCmd2";
        public const string C_BTNFILE = "applications_user"; // btn-file specifies the text and picture
        public const string C_BTNFILEEXT = ".btn"; // btn-file specifies the text and picture
        public const string C_IMGKEY = "imgUser";
        public const string C_NODKEY = "USRA"; // key for the Jobmap node
        public const string C_NODTXT = "User";
        public const string C_TOOLTIP = "TT_COMMAND_USER";



        private int m_UserNr; // 1 .. 99.  For usage in ProcessSimulationNode, they are reallocated and converted from the command string.
        private rKUKASimEffect m_KukasimEffect;
        private bool m_waiting;
        private string ms_printMessage;
        private eSimulationInfo ms_si;
        private eSimulationState ms_st;
        private IExecutor ms_ex;

        #region - Statics -


        /// <summary>
        /// deliver the default button file belonging to a number
        /// </summary>
        /// <param name="nr">nr.</param>
        /// <returns>System.String.</returns>
        public static string getBtnFile(int nr)
        {
            return C_BTNFILE + nr.ToString("D2", CultureInfo.InvariantCulture) + C_BTNFILEEXT;
        }

        /// <summary>
        /// Deliver the node key for a number
        /// </summary>
        /// <param name="nr">nr.</param>
        /// <returns>System.String.</returns>
        public static string getNodKey(int nr)
        {
            return C_NODKEY + nr.ToString("D2", CultureInfo.InvariantCulture);
        }




        /// <summary>
        /// deliver the default contructor values belonging to a number
        /// </summary>
        /// <param name="nr">the user number</param>
        /// <param name="btnFile">button file</param>
        /// /// <param name="imgKey">img key</param>
        /// <param name="nodKey">node key</param>
        /// <param name="nodText">node text</param>
        /// <param name="toolTip">tool tip</param>
        /// <remarks>4.1.254 changed: using extensions</remarks>
        public static void getButtonConstants(int nr, out string btnFile, out string imgKey, out string nodKey, out string nodText, out string toolTip)
        {
            string s = nr.ToString("D2", CultureInfo.InvariantCulture);
            btnFile = C_BTNFILE + s + C_BTNFILEEXT; // button file
            imgKey = C_IMGKEY + s; // img key
            nodKey = C_NODKEY + s; // node key
            nodText = C_NODTXT + s; 
            toolTip = C_TOOLTIP + s; // tool tip
        }




        /// <summary>
        /// deliver the number belonging to the nodkey
        /// </summary>
        /// <param name="nodkey">nodkey.</param>
        /// <returns>System.Int32.</returns>
        public static int GetNr(string nodkey)
        {
            string s = nodkey.Substring(nodkey.Length - 2);
            return int.Parse(s, CultureInfo.InvariantCulture);
        }
        #endregion

        #region - Construction -

        /// <summary>
        /// Constructor required for the generic loader
        /// </summary>
        public UserCmd(CustomStatementBase statement) : base(statement) { }

        /// <summary>
        /// Initializes the specified command
        /// </summary>
        /// <param name="jobmap">The JobMapViewmodel.</param>
        /// <returns>true if succeeded</returns>
        public override bool Initialize(JobMapViewModel jm)
        {
            if (m_initialized)
                return true;


            IProperty prop = ((IPropertyContainer)this.Statement).GetProperty ("UserIndex");


            if (prop != null)
            {
                Initialize((int)(prop.Value));
            }
            else
            {
                m_Jobmap = jm; // in the job map, not numbered yet: Initialize(nr) follows (UserExecute, the job-map XML loader)
                return false;
            }
            return true;

        }




        /// <summary>
        /// Initializes the specified command. 
        /// </summary>
        /// <param name="nr">the nr of the user command</param>
        public void Initialize( int nr)
        {
            m_UserNr = nr;

            IProperty prop = ((IPropertyContainer)this.Statement).GetProperty ("UserIndex");
            if (prop == null)
            {
                prop = ((IPropertyContainer)this.Statement).CreateProperty(typeof(int), PropertyConstraintType.Unconstrained);
                prop.Name = "UserIndex";
                prop.IsVisible = false;
            }
            prop.Value = m_UserNr;

            string btnFile, imgKey, nodKey, nodText, toolTip;
            getButtonConstants(nr, out btnFile, out imgKey, out nodKey, out nodText, out toolTip);

            var jm = JobMapsViewModel.GlobalJobMaps.FindJobMap(Statement.Routine.Program.Executor as IRobotExecutor) as JobMapViewModel;
            this.m_initialized = false;
            if (Parameters != null)
                foreach (var item in Parameters)
                {
                    item.Dispose();
                }
            Parameters.Clear();
            Initialize(jm, nodKey, imgKey, nodText, btnFile, C_XMLKEY);
            InitializeKukasimEffect();
            key = null; // made anew from the numbered node key
            UpdateNodTxt();
        }

        /// <summary>
        /// brings all KUKASimEffect parameters to life by reading them from the button file
        /// </summary>
        /// <remarks>current section is established
        /// 
        /// </remarks>
        /// <remarks>4.0.22.3 Added
        /// 4.1.254 s20fl Changed: remarks
        /// </remarks>

        private void InitializeKukasimEffect()
        {
            IniFile iI = new IniFile(this.m_FullButtonFileName);
            string section = "KUKASimEffect"; // Const for the moment
            rKUKASimEffect userData = new rKUKASimEffect();
            userData.componentName = iI.ReadIniString(section, "Component", "").Trim();
            userData.propertyName = iI.ReadIniString(section, "Property", "").Trim();
            userData.propertyValueTemplate = iI.ReadIniString(section, "Value", "").Trim();
            userData.propertyWaitName = iI.ReadIniString(section, "WaitProperty", "").Trim();
            userData.propertyWaitValue = iI.ReadIniString(section, "WaitValue", "").Trim();
            userData.debugValues = iI.ReadIniBool(section, "DebugValues", false);
            m_KukasimEffect = userData;
        }


        /// <summary>
        /// Number
        /// </summary>
        public int UsercommandNumber
        {
            get { return m_UserNr; }
        }

        #endregion

        #region - Process update -

        /// <summary>
        /// Customize updating the robot position based on the pointIndex
        /// </summary>
        /// <param name="pointIndex"></param>
        /// <remarks>4.0.22.4 added</remarks>
        public override void UpdateRobotPosition(Int32 pointIndex)
        {
            // first the base implementation  is performed
            base.UpdateRobotPosition(pointIndex);

            // additionally, specific user implementations are added
            executeKukasimEffect();
        }

        /// <summary>
        /// The NodeSimulation is reset. It can be overruled to to e.g. IO initializations at the start
        /// of the program
        /// </summary>
        /// <remarks>4.1.253 Added</remarks>
        public override void ResetSimulationNode()
        {
            // first the general stuff.
            base.ResetSimulationNode();



            // set members to default
            m_waiting = false;
        }

        /// <summary>
        /// Execute the command in simulation realm
        /// </summary>
        /// <param name="executor"></param>
        /// <remarks>4.1.253 changed the start of sim + finialization, made compatible with Motion</remarks>
        public override void ProcessSimulationNode(IExecutor executor)
        {
            IRobotController controller = Jobmap.Robot.Controller;
            controller.CustomSimulationUpdate += this.ProcessSimulationNode_CustomSimulationUpdate;

            //  Kick off the RobotController Update routine
            ms_ex = executor;
            ms_si = eSimulationInfo.eSIMINFO_NOINFO; 
            ms_st = eSimulationState.eSIMSTATE_START;
            var currentTime = Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed;
            controller.ScheduleCustomSimulationUpdate(CustomSimulationUpdateType.kTimeDriven,
                currentTime + 0.05 * Math.Min(1, Jobmap.JobMaps.LANDALIASim.Simulation.SpeedFactor));


        }


        /// <summary>
        /// Customize resetting the JobMapCMd
        /// </summary>
        /// <remarks>4.1.253 Added</remarks>

        public override void OnReset()
        {
            // first the general stuff.
            base.OnReset();

            // then the specifics
            CleanUp();
        }
        
        /// <summary>
        /// Tidies up simulation status
        /// </summary>
        /// <remarks>4.1.253 added</remarks>
        private void CleanUp()
        {
            if (Jobmap != null)
            {
                IRobotController controller = Jobmap.Robot.Controller;

                if (controller != null && controller.IsValid) // robot may be gone by the time we end
                {
                    controller.CustomSimulationUpdate -= this.ProcessSimulationNode_CustomSimulationUpdate;
                }
            }


            ms_ex = null;
        }

        /// <summary>
        /// Handler for the custom simulation update of the robot controller
        /// </summary>
        /// <param name="sender">Sender of this event</param>
        /// <param name="e">Event arguments</param>
        private void ProcessSimulationNode_CustomSimulationUpdate(object sender, CustomSimulationUpdateEventArgs e)
        {
            if (ms_ex == null)
            {
                IRobotController controller = (IRobotController)sender;
                controller.CustomSimulationUpdate -= this.ProcessSimulationNode_CustomSimulationUpdate;
                return;
            }

            // sender is the RobotController
            IRobotController controller2 = sender as IRobotController;

            // execute the code.
            IMotionTarget moTgt = null;
            this.ProcessSimulationNode(out ms_printMessage, ref moTgt, ref ms_st, ref ms_si);

            if (ms_st == eSimulationState.eSIMSTATE_END)
            {
                // first use member ex, then clean.
                IExecutor ex1 = ms_ex;
                CleanUp();
                // Kick off task executor thread again
                ((IStatementExecutor)ex1).Continue();
            }
            else
            {
                // The wait logic does not seem to require an exactly defined time lapse
                // Therefore, when run in SpeedFactor <1, just do less often.
                controller2.ScheduleCustomSimulationUpdate(CustomSimulationUpdateType.kTimeDriven,
                    e.Time + 0.05 * Math.Min(1, Jobmap.JobMaps.LANDALIASim.Simulation.SpeedFactor));
            }
        }




        /// <summary>
        /// The actual code for the execution in the simulation realm
        /// </summary>
        /// <param name="PrintMessage">the print message</param>
        /// <param name="motiontarget">the actual motion target; null on skip</param>
        /// <param name="state">start, running, end</param>
        /// <param name="info">info flags</param>
        /// <remarks>4.1.253 Check.  The class currently does not implement the kontrollexecute method but this base</remarks>
        public override void ProcessSimulationNode(out string PrintMessage, ref IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info)
        {
            // start of the command?  Custom code.
            if (state == eSimulationState.eSIMSTATE_START)
            {
                ResetSimulationNode();
            }

            // The default is end.  State OK means that we will be called again.
            // in finalisation, note that we return the command name, rather than the string that has been computed.
            // This is like the robot does it.
            state = eSimulationState.eSIMSTATE_END;
            PrintMessage = m_nodText; // nodtxt


            // The KUKASimEffect has a node-end behaviour referring to 
            // - a number of fixed states
            // - a number of sim flags
            // - a number of external states applying to the entire command
            // the following code distinguishes three phases: 
            // - executing the command  (e.g. transform a property)
            // - waiting for the end of the execution  (e.g. the property responds to a signal)
            // On top of that, there is the global node status that can add the countdown
            // This part presently implement only the one sim flag that is offered in the btns
            // I'll keep the code to move this logic to the statements as some commands can have
            // add-on funtions (e.g. win&lift effects) whereas all computer effects can be ruled here.
            // And it keeps the btns simple.

            if ((info & eSimulationInfo.eSIMINFO_FOOTER) != eSimulationInfo.eSIMINFO_FOOTER)
            {
                if (!m_waiting)
                {

                        if (executeKukasimEffect() && waitKukasimEffect())
                        {
                            state = eSimulationState.eSIMSTATE_OK;
                        }

                }
                else
                {
                    // wait n loops
                    if (waitKukasimEffect())
                    {
                        state = eSimulationState.eSIMSTATE_OK;
                    }
                }
            }

            // is a countdown needed?
            if ((info & eSimulationInfo.eSIMINFO_NOWAIT) == eSimulationInfo.eSIMINFO_NOWAIT)
            {
                state = eSimulationState.eSIMSTATE_END;
            }
        }

        /// <summary>
        /// Executes the KUKA component actions if given. 
        /// </summary>
        /// <returns><c>true</c> if the action is performed, <c>false</c> otherwise.</returns>
        /// <remarks>
        /// Invalid entries are ignored.
        /// </remarks>
        /// <remarks>4.0.22.3 Added
        /// 4.1.254 s20f70e Changed: Refers to parameter
        /// </remarks>
        private bool executeKukasimEffect()
        {
            if (string.IsNullOrWhiteSpace(m_KukasimEffect.componentName))
                return false;
            string tmp, tmp1, tmp2;
            GenerateCode(out tmp2, out tmp1, m_KukasimEffect.componentName, "", false);
            ISimComponent comp = Jobmap.JobMaps.LANDALIASim.World.FindComponent(tmp2);
            if (comp == null)
            {
                if(m_KukasimEffect.debugValues)
                    Jobmap.JobMaps.Msg.PrintMsg("User command, component not found: ", tmp2);
                return false;
            }
            GenerateCode(out tmp, out tmp1, m_KukasimEffect.propertyName, "", false);
            if (!cksTokens.HasProperty(comp, tmp))
            {
                if (m_KukasimEffect.debugValues)
                    Jobmap.JobMaps.Msg.PrintMsg("User command, property not found: ", tmp);
                return false;
            }
            GenerateCode(out tmp2, out tmp1, m_KukasimEffect.propertyValueTemplate, "", false);
            comp.GetProperty(tmp).Value = tmp2;
                Jobmap.JobMaps.LANDALIASim.ActiveWindow.Render();
            return true;
        }

        /// <summary>
        /// Checks KUKASimEffect waiting condition. As long as the condition is not met, returns <c>true</c> so that <seealso cref="ProcessSimulationNode(out string, ref IMotionTarget, ref eSimulationState, ref eSimulationInfo)"/>
        /// sets the state parameter to eSimulationState.eSIMSTATE_OK and is called again.
        /// </summary>
        /// <returns><c>true</c> if still waiting for the condition, <c>false</c> otherwise.</returns>
        /// <remarks>
        /// Invalid conditions are ignored.
        /// </remarks>
        /// <remarks>4.0.22.3 Added 
        /// 4.1.254 s20f70 Changed: Declared inside ... and now the parameters are referred to</remarks>
        private bool waitKukasimEffect()
        {
            m_waiting = false;
            if (m_KukasimEffect.componentName.Length == 0)
                return false;
            if (m_KukasimEffect.propertyWaitName.Length == 0)
                return false;
            string name, tmp, tmp1, tmp2;
            GenerateCode(out name, out tmp2, m_KukasimEffect.componentName, "", false);
            ISimComponent comp = Jobmap.JobMaps.LANDALIASim.World.FindComponent(name);
            if (comp == null)
            {
                if (m_KukasimEffect.debugValues)
                    Jobmap.JobMaps.Msg.PrintMsg("User command, component not found: ", name);
                return false;
            }
            GenerateCode(out tmp, out tmp2, m_KukasimEffect.propertyWaitName, "", false);
            if (!cksTokens.HasProperty(comp, tmp))
            {
                if (m_KukasimEffect.debugValues)
                    Jobmap.JobMaps.Msg.PrintMsg("User command, propertyWait not found: ", tmp);
                return false;
            }
            string s0 = ((string)comp.GetProperty(tmp).Value).Trim();
            GenerateCode(out tmp1, out tmp2, m_KukasimEffect.propertyWaitValue, "", false);
            if (string.Compare(tmp1, s0) != 0)
            {
                m_waiting = true;
                return true;
            }
            return false;
        }



        #endregion

        /// <summary>
        /// Edit in KUKA.SIM, in our XML format
        /// </summary>
        public override void Edit()
        {
            base.Edit();
        }


        /// <summary>
        /// for initialixing the KUKASIMEFFECT block
        /// </summary>
        /// <remarks>4.0.22.1 Added
        /// 4.1.253 changed (rename)
        /// 4.1.254 s20f70 Changed: Introduced parameters as member to keep the code brief
        /// </remarks>
        struct rKUKASimEffect

        {
            public string componentName;
            public string propertyName;
            public string propertyValueTemplate;
            public string propertyWaitName;
            public string propertyWaitValue;

            public bool debugValues;
        }

        /// <summary>
        /// Method to do cleanup
        /// </summary>
        /// <param name="disposing">
        /// If true, the dispose was called explictly
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // Whether you are explicitly or implicitly calling Dispose.
            // Always ensure that the managed or unmanaged objects that have been
            // instantiated in your domain values do no longer subscribe to the
            // events they may have triggered.
            this.CleanUp();
            base.Dispose(disposing);
        }
    }



}
