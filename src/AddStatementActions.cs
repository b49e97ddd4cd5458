/*
 * Supplies the statement buttons of the applications toolbar through MEF. Each exported property
 * builds a new AddStatementAction for one button file, node key, toolbar order and execute method;
 * the Path, CFP and Stopwatch items are built only when their license or settings condition holds.
 * Once imports are satisfied, user command button files in slots 1 to 99 are scanned, and those
 * marked UserVersion 2 are added to the statement toolbar directly. Most execute methods act only
 * when the current job map is a JobMapViewModel and add one statement node. Several then
 * initialize that node from the robot's state and delete it again if initialization fails.
 */
using System.ComponentModel.Composition;
using System.Linq;
using VisualComponents.Create3D;
using Caliburn.Micro;
using NordaVio.Applications.ViewModels;
using NordaVio.Applications.Utilities.ActionItems;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.JobMap.JobMapCommands;
using NordaVio.Applications.Interfaces;

namespace NordaVio.Applications
{
    [Export]
    public class AddStatementActions: IPartImportsSatisfiedNotification
    {
        #region Attributes

        /// <summary>
        /// Imported fields are set by MEF after the constructor has run. They can only be used from
        /// OnImportsSatisfied and from the property getters onward.
        /// </summary>
        [Import]
        private ILocalizationService m_ls;
        [Import]
        private JobMapsViewModel m_JobMaps;
        [Import]
        private CurrentJobMapCanExecuteHelper m_cjmceh;

        /// <summary>
        /// Toolbar name shared by all built-in items. Items created from user command files use the
        /// UserCommands toolbar instead.
        /// </summary>
        private const string C_TB_APP = "Applications";

        /// <summary>
        /// Receives the user command items, which are added to the toolbar at run time rather than
        /// exported as parts.
        /// </summary>
        [Import]
        private IkbStatementToolbar istb { get; set; }

        #endregion
        #region Construction

        /// <summary>
        /// Runs before any import is set, so it must not touch the imported fields. It calls
        /// ButtonFile.InitializeUserFiles before any item of this instance can construct a
        /// ButtonFile.
        /// </summary>
        [ImportingConstructor]
        AddStatementActions()
        {
            ButtonFile.InitializeUserFiles();
        }
        #endregion

        /// <summary>
        /// MEF calls this once all imports are set, which is the earliest point at which
        /// initUserCommands can use m_ls, m_cjmceh, m_JobMaps and istb.
        /// </summary>
        public void OnImportsSatisfied()
        {
            initUserCommands();
        }
        private void initUserCommands()
        {
            // Slots 1 through 99 are probed in order. A missing file simply skips its slot, so
            // gaps in the numbering are allowed.
            for (int i = 1; i < 100; i++)
            {
                string buttonFileName = UserCmd.getBtnFile(i);
                string buttonFileFullPath = ButtonFile.getFullButtonFileName(buttonFileName);
                if (System.IO.File.Exists(buttonFileFullPath))
                {
                    IniFile inifile = new IniFile(buttonFileFullPath);
                    // UserVersion falls back to 1 when the key is absent. Only files that
                    // explicitly set it to 2 produce a toolbar item.
                    int UserVersion = inifile.ReadIniLong("Command", "UserVersion", 1);
                    if (UserVersion == 2)
                    {
                        // The id is the node key plus CmdAction, and the order is the slot number,
                        // so slot 5 sorts at position 5 in the UserCommands toolbar. The lambda
                        // passes the command parameter through, because UserExecute needs it to
                        // recover which user command was pressed.
                        IStatementActionItem addCmd = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, UserCmd.getNodKey(i) + "CmdAction", buttonFileFullPath, UserCmd.getNodKey(i), (param) => UserExecute(param), "UserCommands", i);
                        istb.AddStatementActionItem(addCmd);
                    }
                }
            }
        }

        #region Export AddStatementActions

        //Sorted by Order.
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem TouchupCmdAction
        {
            get
            {
                // Every read of this property constructs a fresh item. That item subscribes to
                // LanguageChanged and registers with the can-execute helper again. The same holds
                // for every exported property below.
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "TouchupCmdAction", "applications_touchup.btn", "touchup", (param) => TouchUpExecute(), C_TB_APP, 1, true);
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem PtpHomeCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "PtpHomeCmdAction", "applications_ptphome.btn", "GOTOHO", (param) => PtpHomeExecute(), C_TB_APP, 2,true);
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem PtpCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "PtpCmdAction", "applications_ptp.btn", "GOTOPT", (param) => PtpExecute(), C_TB_APP, 3,true);
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem LinCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "LinCmdAction", "applications_lin.btn", "GOTOLI", (param) => LinExecute(), C_TB_APP, 4,true);
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem CircCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "CircCmdAction", "applications_circ.btn", "CIRC__", (param) => CircExecute(), C_TB_APP, 5,true);
            }
        }


        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem userkrlCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "userkrlCmdAction", "applications_userkrl.btn", "USRKRL", (param) => UserKrlExecute(), C_TB_APP, 6,true);
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem commentCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "commentCmdAction", "applications_comment.btn", "MESSAG", (param) => CommentExecute(), C_TB_APP, 7,true);
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem WaitCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "WaitCmdAction", "applications_wait2.btn", "WAIT2_", (param) => Wait2Execute(), C_TB_APP, 8,true);
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem getinputCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "getinputCmdAction", "applications_getinput.btn", "INPUT_", (param) => GetInputExecute(), C_TB_APP, 9,true);
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem setoutputCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "setoutputCmdAction", "applications_setoutput2.btn", "OUTPT2", (param) => SetOutput2Execute(), C_TB_APP, 10,true);
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem HaltCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "HaltCmdAction", "applications_halt.btn", "HALT__", (param) => HaltExecute(), C_TB_APP, 11,true);
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem FoldCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "FoldCmdAction", "applications_fold.btn", "FOLDER", (param) => FoldExecute(), C_TB_APP, 12,true);
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem RoutineWrapperCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "RoutineWrapperCmdAction", "applications_sub.btn", "APPSUB", (param) => SubExecute(), C_TB_APP, 13,true);
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem CallRoutineWrapperCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "CallRoutineWrapperCmdAction", "applications_callsub.btn", "APPCS_", (param) => CallSubExecute(), C_TB_APP, 14,true);
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem SetToolCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "SetToolCmdAction", "applications_settool.btn", "SETTOOL", (param) => SetToolExecute(), C_TB_APP, 15,true);
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem SetBaseCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "SetBaseCmdAction", "applications_setbase.btn", "SETBASE", (param) => SetBaseExecute(), C_TB_APP, 16,true);
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem TimerCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "TimerCmdAction", "applications_timer.btn", "TIMER__", (param) => TimerExecute(), C_TB_APP, 17,true);
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem SetPropertyWrapperCmdAction
        {
            get
            {
                // The order jumps from 17 to 99 here, and If and While follow at 100 and 101. This
                // leaves 18 to 98 unused on the applications toolbar.
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "SetPropertyWrapperCmdAction", "applications_setproperty.btn", "SetProperty", (param) => SetPropertyExecute(), C_TB_APP, 99,true);


            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem IfWrapperCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "IfWrapperCmdAction", "applications_if.btn", "IF____", (param) => IfExecute(), C_TB_APP, 100,true);
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem WhileWrapperCmdAction
        {
            get
            {
                return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "WhileWrapperCmdAction", "applications_while.btn", "WHILE_", (param) => WhileExecute(), C_TB_APP, 101,true);
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem PathCmdAction
        {
            get
            {
                // The item is offered only when the license's main product lists a feature with
                // exactly this name. FirstOrDefault yields null when nothing matches, so the
                // conditional access compares null, the test fails, and null is exported instead
                // of an item.
                IApplication vcApp = IoC.Get<IApplication>();
                if (vcApp.LicenseConfiguration.MainProduct.Features.FirstOrDefault(pf => pf.Name == "prod_landalia_pro")?.Name != null )
                    return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "PathCmdAction", "applications_path.btn", "APPATH2", (param) => PathExecute(), C_TB_APP, 150,true);
                else
                    return null;
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem CFPCmdAction
        {
            get
            {

                // The general settings ini file is opened on every read of this property.
                // enableCFP in section extra is read with false as its default, so without a true
                // value the export is null.
                IniFile inifile = new IniFile(m_JobMaps.SettingsGeneral.IniFileName);
                bool enableCFP = inifile.ReadIniBool("extra", "enableCFP", false);
                if (enableCFP)
                    return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "CFPCmdAction", "applications_cfp.btn", "APCFP_", (param) => CFPExecute(), C_TB_APP, 160,true);
                else
                    return null;
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem StopwatchCmdAction
        {
            get
            {

                // Same settings lookup as the CFP item but for enableStopwatch, also with false as
                // the default. The stopwatch button then only exists when the key is true.
                IniFile inifile = new IniFile(m_JobMaps.SettingsGeneral.IniFileName);
                bool enableStopwatch = inifile.ReadIniBool("extra", "enableStopwatch", false);
                if (enableStopwatch)
                    return new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "StopwatchCmdAction", "applications_stopwatch.btn", "STWTCH", (param) => StopwatchExecute(), C_TB_APP, 161,true);
                else
                    return null;
            }
        }

        #endregion

        #region Execute Methods
        internal void PtpHomeExecute()
        {
            // Works only on a JobMapViewModel. Any other current job map, or none, returns without
            // changing the program; the same guard opens the other execute methods.
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            PtpHomeStatement ptphomestatement = jm.AddCommandNode<PtpHomeStatement>();
            // The new node is initialized from the robot's first home position. If AddCommandNode
            // returned null, nothing more happens. If initialization returns false, the command is
            // deleted again so the half-made statement does not stay in the program.
            if (ptphomestatement != null && !ptphomestatement.PtpHomeCommand.InitializeFromHomePos(jm.Robot.HomePositions[0].Name))
                jm.DeleteCommand(ptphomestatement.PtpHomeCommand);
        }

        internal void PtpExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            PtpStatement ptpstatement = jm.AddCommandNode<PtpStatement>();
            // Takes the robot's current position from the job map. On failure the node just added
            // is removed, the same add-then-roll-back pattern used by Lin, Circ and Fold.
            if (ptpstatement != null && !ptpstatement.PtpCommand.InitializeFromCurrentPos(jm))
                jm.DeleteCommand(ptpstatement.PtpCommand);
        }

        internal void LinExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            LinStatement linstatement = jm.AddCommandNode<LinStatement>();
            if (linstatement != null && !linstatement.LinCommand.InitializeFromCurrentPos(jm))
                jm.DeleteCommand(linstatement.LinCommand);
        }

        internal void CircExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            CircStatement circStatement = jm.AddCommandNode<CircStatement>();
            if (circStatement != null && !circStatement.CircCommand.InitializeFromCurrentPos(jm))
                jm.DeleteCommand(circStatement.CircCommand);
        }

        internal void TouchUpExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            // Adds no node. TouchUp is called on the job map's current command only when that
            // command implements IkbTouchupable; otherwise nothing happens.
            var currentCommand = jm.CurrentCommand as IkbTouchupable;
            if (currentCommand != null)
            {
                currentCommand.TouchUp();
            }
        }
        internal void PtpRelExecute()
        {

        }

        internal void LinRelExecute()
        {

        }

        internal void UserKrlExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;
            if (jm == null) return;
            // Adds the node with no further initialization, and the returned statement is not
            // used. Comment, Wait, GetInput, SetOutput and Stopwatch follow the same pattern.
            UserKrlStatement usrKrlStatement = jm.AddCommandNode<UserKrlStatement>();
        }

        internal void CommentExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            CommentStatement commentStatement = jm.AddCommandNode<CommentStatement>();
        }

        internal void Wait2Execute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            WaitStatement wait2statement = jm.AddCommandNode<WaitStatement>();

        }

        internal void GetInputExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            GetInputStatement getInputStatement = jm.AddCommandNode<GetInputStatement>();

        }

        internal void SetOutput2Execute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            SetOutputStatement setoutputstatement = jm.AddCommandNode<SetOutputStatement>();
        }

        internal void HaltExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            // Halt, Call, If, While, Timer and SetProperty are added through their interface types
            // and get no extra setup here.
            jm.AddCommandNode<IHaltStatement>();
        }

        internal void FoldExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            FoldStatement foldstatement = jm.AddCommandNode<FoldStatement>();
            // The fold command is initialized with MyFold and Normal. If that returns false, the
            // node is rolled back like the motion statements.
            if (foldstatement != null && !foldstatement.FoldCommand.Initialize(jm, "MyFold", "Normal"))
                jm.DeleteCommand(foldstatement.FoldCommand);
        }

        internal void SubExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            IProgram prog = jm.Program;

            if (prog == null) return;

            // Adds a routine to the program instead of a statement node. UniqueRoutineName
            // receives MyRoutine as the base name together with the program it must be unique in.
            // The returned routine is not used further.
            IRoutine routine = prog.AddRoutine(RoutineWrapperCmd.UniqueRoutineName("MyRoutine", prog));
        }

        internal void CallSubExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (m_JobMaps == null)
                return;

            if (jm == null) return;

            IProgram prog = jm.Program;

            if (prog == null) return;

            jm.AddCommandNode<ICallStatement>();
        }

        internal void UserExecute(object addStatementActionObject)
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;
            if (jm == null) return;
            // Does nothing unless the command parameter is an AddStatementAction. That item's
            // ButtonFile node key is turned back into the user command number through
            // UserCmd.GetNr, which ties the new node to the button that was pressed.
            AddStatementAction addStatementAction = addStatementActionObject as AddStatementAction;
            if (addStatementAction == null) return;
            UserStatement usrStatement = jm.AddCommandNode<UserStatement>();
            if (usrStatement != null)
                usrStatement.UserCommand.Initialize(UserCmd.GetNr(addStatementAction.ButtonFile.NodKey));
        }

        internal void SetToolExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            IStatement statement = jm.AddCommandNode<ISetToolStatement>();
            // The added statement is mapped back to its job map command. If that is not a
            // SetToolWrapperCmd, for example when AddCommandNode produced nothing, no tool number
            // is set.
            SetToolWrapperCmd cmd = jm.GetJobmapCommand(statement) as SetToolWrapperCmd;
            if (cmd != null)
                cmd.InitializeToolNr(jm.Robot.Tools.GetToolDataNr(jm.Robot.Controller.CurrentTool));
        }

        internal void SetBaseExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            IStatement statement = jm.AddCommandNode<ISetBaseStatement>();
            // Same lookup as for set-tool, but the base data number of the controller's current
            // base is written through a SetBaseWrapperCmd.
            SetBaseWrapperCmd cmd = jm.GetJobmapCommand(statement) as SetBaseWrapperCmd;
            if (cmd != null)
                cmd.InitializeBaseNr(jm.Robot.Bases.GetBaseDataNr(jm.Robot.Controller.CurrentBase));
        }
		
        internal void TimerExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            // The null-conditional call replaces the early return used elsewhere. No node is added
            // when the current job map is not a JobMapViewModel.
            jm?.AddCommandNode<ITimerStatement>();


        }

        internal void IfExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            jm.AddCommandNode<IIfStatement>();
        }

        internal void WhileExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            jm.AddCommandNode<IWhileStatement>();
        }

        internal void PathExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            PathStatement pathStatement = jm.AddCommandNode<PathStatement>();
            if (pathStatement != null)
            {
                IkbJobMapCommand pathCommand = pathStatement.PathCommand;

                // The new path command is made the job map's selection right after being added.
                jm.SetSelectedJobMapCommands(pathCommand);

            }

        }
        internal void SetPropertyExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            jm.AddCommandNode<ISetPropertyStatement>();
        }

        internal void CFPExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            CFPStatement cfpStatement = jm.AddCommandNode<CFPStatement>();
            if (cfpStatement != null)
            {
                // Start and end points are guessed first and then persisted, so the stored command
                // holds the guessed values. The order of these two calls matters.
                cfpStatement.CFPCommand.GuessStartEndPoints();
                cfpStatement.CFPCommand.PersistChanges();
            }

        }

        internal void StopwatchExecute()
        {
            var jm = m_JobMaps.CurrentJobMap as JobMapViewModel;

            if (jm == null) return;

            StopwatchStatement stopwatchStatement = jm.AddCommandNode<StopwatchStatement>();
        }
        #endregion
    }
}
