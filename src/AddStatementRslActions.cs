/*
 * Builds the RSL statement buttons that a toolbar can import through MEF, and runs what each
 * button does. Each exported property getter creates a new AddStatementAction from the imported
 * localization service, can-execute helper and job maps. It also gives the action an id, a
 * localization key, a callback, the shared "RSL" value and a number, then sets its SVG image,
 * visibility and tooltip key. Every callback first resolves the current job map as an
 * RslMapViewModel and does nothing when it is some other kind of map. Adding a statement chooses a
 * target routine, creates a statement of the requested type there, and passes it through the
 * touch-up path, which reads in motion statements and requests a render.
 */
namespace NordaVio.Applications
{
    using System.ComponentModel.Composition;
    using VisualComponents.Create3D;
    using VisualComponents.UX.Shared;
    using NordaVio.Applications.JobMap;
    using System.Windows;
    using Caliburn.Micro;

    ///<summary>
    ///Defines actions for adding common RSL statements: TouchUp, JointMotion, Routine, Call, Print, Delay, SetDigitalOutput, WaitDigitalInput, SetBase, SetTool, Halt
    ///</summary>
    [Export()]
    public class AddStatementRslActions
    {
        /// <summary>
        /// Passed unchanged to every action created below, so all of them share this one value.
        /// </summary>
        private const string C_TB_APP = "RSL";

        /// <summary>
        /// MEF sets these imported properties after the empty constructor has run; the exported
        /// getters and the execute methods read them, so they are only usable once composition has
        /// finished.
        /// </summary>
        [Import]
        private ILocalizationService m_ls { get; set; }
        [Import]
        private JobMapsViewModel m_JobMaps { get; set; }
        [Import]
        private NordaVio.Applications.Utilities.ActionItems.CurrentRslMapCanExecuteHelper m_cjmceh { get; set; }
        [Import]
        private NordaVio.Applications.JobMap.IkbStatementToolbar istb { get; set; }

        [ImportingConstructor]
        private AddStatementRslActions() { }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem TouchUpRslAction
        {
            get
            {
                // The touch-up item adds no statement; its callback re-reads the map's current
                // command instead. It passes 1.0 as its number, the same value the joint motion
                // item passes.
                var a = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "TouchUpRslAction", "", "TouchUpRsl", (param) => { TouchUp(); }, C_TB_APP, 1.0);

                // The image is looked up by interface type, so the touch-up button shares the
                // picture registered for IkbTouchupable.
                a.ImageSvg = NordaVio.Applications.JobMap.RslStatementWrapper.getImageSvg<Interfaces.IkbTouchupable>();
                // make it visible
                a.IsVisible = true;
                a.ToolTipKey = "TT_RSL_TOUCHUP";
                return a;
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem JointMotionRslAction
        {
            get
            {
                var a = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "JointMotionRslAction", "", "JointMotionRsl", (param) => { RslAddExecute<IJointMotionStatement>(); }, C_TB_APP, 1.0);

                a.ImageSvg = NordaVio.Applications.JobMap.RslStatementWrapper.getImageSvg<IJointMotionStatement>();
                // make it visible
                a.IsVisible = true;
                a.ToolTipKey = "TT_RSL_JOINTMOTION";
                return a;
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem RoutineAction
        {
            get
            {
                // The routine button takes its image from RslRoutineWrapper rather than the
                // statement wrapper, because its callback adds a routine, not a statement.
                var a = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "RoutineRslAction", "", "RoutineRsl", (param) => { RoutineExecute(); }, C_TB_APP, 3.0);

                a.ImageSvg = NordaVio.Applications.JobMap.RslRoutineWrapper.GetImageSvg();
                // make it visible
                a.IsVisible = true;
                a.ToolTipKey = "TT_RSL_ROUTINE";
                return a;
            }
        }

        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem CallRslAction
        {
            get
            {
                // The remaining items differ only in statement type, ids, tooltip key and number;
                // the numbers climb from 4.0 for Call to 11.0 for Halt.
                var a = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "CallRslAction", "", "CallRsl", (param) => { RslAddExecute<ICallStatement>(); }, C_TB_APP, 4.0);

                a.ImageSvg = NordaVio.Applications.JobMap.RslStatementWrapper.getImageSvg<ICallStatement>();
                // make it visible
                a.IsVisible = true;
                a.ToolTipKey = "TT_RSL_CALL";
                return a;
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem PrintRslAction
        {
            get
            {
                var a = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "PrintRslAction", "", "PrintRsl", (param) => { RslAddExecute<IPrintStatement>(); }, C_TB_APP, 5.0);

                a.ImageSvg = NordaVio.Applications.JobMap.RslStatementWrapper.getImageSvg<IPrintStatement>();
                // make it visible
                a.IsVisible = true;
                a.ToolTipKey = "TT_RSL_PRINT";
                return a;
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem DelayRslAction
        {
            get
            {
                var a = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "DelayRslAction", "", "DelayRsl", (param) => { RslAddExecute<IDelayStatement>(); }, C_TB_APP, 6.0);

                a.ImageSvg = NordaVio.Applications.JobMap.RslStatementWrapper.getImageSvg<IDelayStatement>();
                // make it visible
                a.IsVisible = true;
                a.ToolTipKey = "TT_RSL_DELAY";
                return a;
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem SetDigitalOutputRslAction
        {
            get
            {
                var a = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "SetDigitalOutputRslAction", "", "SetDigitalOutputRsl", (param) => { RslAddExecute<ISetDigitalOutputStatement>(); }, C_TB_APP, 7.0);

                a.ImageSvg = NordaVio.Applications.JobMap.RslStatementWrapper.getImageSvg<ISetDigitalOutputStatement>();
                // make it visible
                a.IsVisible = true;
                a.ToolTipKey = "TT_RSL_SETDIGITALOUTPUT";
                return a;
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem WaitDigitalInputRslAction
        {
            get
            {
                var a = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "WaitDigitalInputRslAction", "", "WaitDigitalInputRsl", (param) => { RslAddExecute<IWaitDigitalInputStatement>(); }, C_TB_APP, 8.0);

                a.ImageSvg = NordaVio.Applications.JobMap.RslStatementWrapper.getImageSvg<IWaitDigitalInputStatement>();
                // make it visible
                a.IsVisible = true;
                a.ToolTipKey = "TT_RSL_WAITDIGITALINPUT";
                return a;
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem SetBaseRslAction
        {
            get
            {
                var a = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "SetBaseRslAction", "", "SetBaseRsl", (param) => { RslAddExecute<ISetBaseStatement>(); }, C_TB_APP, 9.0);

                a.ImageSvg = NordaVio.Applications.JobMap.RslStatementWrapper.getImageSvg<ISetBaseStatement>();
                // make it visible
                a.IsVisible = true;
                a.ToolTipKey = "TT_RSL_SETBASE";
                return a;
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem SetToolRslAction
        {
            get
            {
                var a = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "SetToolRslAction", "", "SetToolRsl", (param) => { RslAddExecute<ISetToolStatement>(); }, C_TB_APP, 10.0);

                a.ImageSvg = NordaVio.Applications.JobMap.RslStatementWrapper.getImageSvg<ISetToolStatement>();
                // make it visible
                a.IsVisible = true;
                a.ToolTipKey = "TT_RSL_SETTOOL";
                return a;
            }
        }
        [Export(typeof(IStatementActionItem))]
        public IStatementActionItem HaltRslAction
        {
            get
            {
                var a = new AddStatementAction(m_ls, m_cjmceh, m_JobMaps, "HaltRslAction", "", "HaltRsl", (param) => { RslAddExecute<IHaltStatement>(); }, C_TB_APP, 11.0);

                a.ImageSvg = NordaVio.Applications.JobMap.RslStatementWrapper.getImageSvg<IHaltStatement>();
                // make it visible
                a.IsVisible = true;
                a.ToolTipKey = "TT_RSL_HALT";
                return a;
            }
        }

        /// <summary>
        /// Touches up whatever command is current in the active RSL map; a non-RSL map ends the
        /// call before anything is read or rendered.
        /// </summary>
        internal void TouchUp()
        {
            NordaVio.Applications.JobMap.RslMapViewModel jmvm = m_JobMaps.CurrentJobMap as NordaVio.Applications.JobMap.RslMapViewModel;
            if (jmvm == null)
                return;

            // CurrentCommand may be null; the overload below then matches neither interface and
            // only requests a render.
            TouchUp(jmvm.CurrentCommand, jmvm);
        }
        /// <summary>
        /// Calls ReadIn on joint and linear motion statements. Every other statement type,
        /// including null, skips both branches, but the render request still runs.
        /// </summary>
        internal void TouchUp(IStatement s, NordaVio.Applications.JobMap.RslMapViewModel jmvm)
        {
            if (s is IJointMotionStatement)
            {
                var jm = s as IJointMotionStatement;
                jm.ReadIn();
            }
            // This check is separate from the joint-motion one rather than an else branch, so each
            // matching interface gets its own ReadIn call.
            if (s is ILinearMotionStatement)
            {
                var lm = s as ILinearMotionStatement;
                lm.ReadIn();
            }
            // The render request runs on every call, whatever the statement type.
            m_JobMaps.RenderService.RequestRender();
        }

        /// <summary>
        /// Adds a new statement of type T to a routine chosen from the current RSL map, then runs
        /// it through TouchUp.
        /// </summary>
        internal void RslAddExecute<T>() where T : IStatement
        {
            NordaVio.Applications.JobMap.RslMapViewModel jmvm = m_JobMaps.CurrentJobMap as NordaVio.Applications.JobMap.RslMapViewModel;
            if (jmvm == null)
                return;

            // The target routine falls back in three steps: the selected routine, then the routine
            // owning the current command, then the robot's main routine. For example, with no
            // routine selected but a command selected, the statement goes into that command's
            // routine.
            var sObj = jmvm.CurrentRoutine;
            if (sObj == null && jmvm.CurrentCommand != null)
                sObj = jmvm.CurrentCommand.Routine;
            if (sObj == null)
                sObj = jmvm.RobotMainRoutine;
            // If all three fallbacks are null, nothing is added and no render is requested.
            if (sObj != null)
            {

                var ss = sObj as IStatementScope;

                // The routine, used as a statement scope, creates the statement of type T. TouchUp
                // then makes a new joint motion statement read in at once; other types only cause
                // a render.
                var st = ss.AddStatement<T>();
                TouchUp(st, jmvm);
            }


        }

        /// <summary>
        /// Adds a routine to the current RSL program.
        /// </summary>
        internal void RoutineExecute()
        {
            NordaVio.Applications.JobMap.RslMapViewModel jmvm = m_JobMaps.CurrentJobMap as NordaVio.Applications.JobMap.RslMapViewModel;
            if (jmvm == null)
                return;


            // Every click passes the same name, "MyRoutine". What happens when that name is
            // already in use is up to AddRoutine.
            jmvm.Program.AddRoutine("MyRoutine");
        }

    }

}
