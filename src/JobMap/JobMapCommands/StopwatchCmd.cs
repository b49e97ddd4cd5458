/*
 * Measures simulated time spent in a block of statements and logs per-command start and end times.
 * StopwatchStatement creates its StopwatchCmd, and its statement is itself the scope holding the
 * timed statements. When simulation first reaches the node, it sets IsLoop, stores the start time,
 * watches every command for IsExecuting changes and jumps into the scope. Reaching the node again
 * with IsLoop set stores the elapsed milliseconds and unsubscribes. On a robot with an RRS motion
 * controller and valid RCS configuration, this toggle waits for motion targets. Remove and Print
 * buttons unwrap the block or print the log.
 */
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VisualComponents.Create3D;
using VisualComponents.UX.Applications.Langs.Properties;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    #region Statement
    public class StopwatchStatement : JMCScopeStatementViewModel
    {
        public StopwatchStatement()
        {
            m_JobMapCommand = new StopwatchCmd(this);
        }

        public StopwatchCmd StopwatchCommand
        {
            get { return m_JobMapCommand as StopwatchCmd; }
        }
    }
    #endregion
    public class StopwatchCmd : ParCmd2Base
    {
        #region Consts
        
        public const string C_XMLKEY = "StopwatchCmd";
        public const string C_BTNFILE = "applications_Stopwatch.btn";
        public const string C_IMGKEY = "imgStopwatch";
        public const string C_NODKEY = "STWTCH";
        public const string C_NODTXT = "Stopwatch";
        public const string C_TOOLTIP = "TT_COMMAND_STOPWATCH";

        #region Parameter Name
        public const string PN_COUNTERNR = "CounterNr";
        public const string PN_ELAPSEDTIME = "ElapsedTime";
        public const string PN_REMOVE = "Remove";
        public const string PN_PRINT = "Print";

        #endregion

        #endregion

        #region Members
        /// <summary>
        /// Template names read from the button file in OnAddInitialize; each is empty when its
        /// entry is missing.
        /// </summary>
        private string m_TemplateSrc1FileName;
        private string m_TemplateDat1FileName;
        private string m_TemplateSrc2FileName;
        private string m_TemplateDat2FileName;
        /// <summary>
        /// Simulation clock value, in seconds, at the start of the timed block; it is subtracted
        /// when the block ends.
        /// </summary>
        private double ms_startTime;
        /// <summary>
        /// Executor that entered the block. It is null after CleanUp, which is how TargetReached
        /// detects a finished or reset run.
        /// </summary>
        private IExecutor ms_ex;
        /// <summary>
        /// One entry per command execution: the command, its start time and its end time, in
        /// simulation seconds. A new list is created at each block start. CleanUp keeps the list,
        /// so Print still works after the run.
        /// </summary>
        private List<Tuple<IkbJobMapCommand, double, double>> ms_recordedTimes;
        #endregion
        #region Constructor

        public StopwatchCmd(CustomStatementBase statement)
            : base(statement)
        {
            
        }
        #endregion
        #region IkbJobMpaCommand

        public override void OnAddInitialize()
        {
            base.OnAddInitialize();
			// Without a job map, neither the button file nor the extra properties are set up.
			if(m_Jobmap == null)
			{
				return;
			}
			IniFile file = new IniFile(m_FullButtonFileName);
			m_TemplateSrc1FileName = file.ReadIniString("Command", "SrcFile", "");
			m_TemplateDat1FileName = file.ReadIniString("Command", "DatFile", "");
			m_TemplateSrc2FileName = file.ReadIniString("Command", "SrcFile2", "");
			m_TemplateDat2FileName = file.ReadIniString("Command", "DatFile2", "");

            ModifyProperties();
        }

        private void ModifyProperties()
        {
            if(Statement == null)
            {
                return;
            }

            // The elapsed-time parameter is written by the simulation rather than edited, so its
            // property is hidden when present.
            var eproperty = Statement.GetProperty(PN_ELAPSEDTIME);
            if(eproperty != null)
            {
                eproperty.IsVisible = false;
            }

            // The Remove and Print button properties are created only if missing; a change on
            // either one triggers its action.
            var property = Statement.GetProperty(PN_REMOVE);
            if(property == null)
            {
                property = Statement.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.None, PN_REMOVE);
            }

            property.PropertyChanged += RemoveButton_PropertyChanged;

            property = null;
            property = Statement.GetProperty(PN_PRINT);
            if (property == null)
            {
                property = Statement.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.None, PN_PRINT);
            }

            property.PropertyChanged += PrintButton_PropertyChanged;
        }

        private void PrintButton_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            printRecordedTimes();
        }

        private void RemoveButton_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Remove();
        }

        public override bool Initialize(JobMapViewModel jobmap)
        {
            if (m_initialized)
            {
                return true;
            }

            base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);
            return true;
        }

        public override bool CanHaveChildren => true;

        public override bool CanHaveAsChild (IkbJobMapCommand newChild)
        {
            // Rejects null and any stopwatch, so one stopwatch cannot sit directly inside another.
            return ((newChild!=null)&&(!(newChild is StopwatchCmd)));
        }

        public override bool CanHaveAsParent(IkbJobMapCommand newParent)
        {
            return ((newParent != null) && (!(newParent is StopwatchCmd)));
        }

        #endregion

        #region Properties
        
        public int CounterNr
        {
            get
            {
                // The stored parameter value is unboxed to int, so it must hold an int; the same
                // holds for ElapsedTime.
                return (int)GetParameterValueByName(PN_COUNTERNR);
            }
            set
            {
                SetParameterValueByName(PN_COUNTERNR, value);
            }
        }

        public int ElapsedTime
        {
            get
            {
                return (int)GetParameterValueByName(PN_ELAPSEDTIME);
            }
            set
            {
                SetParameterValueByName(PN_ELAPSEDTIME, value);
            }
        }
        #endregion

        #region Methodes
        #region Simulation
        public override void ProcessSimulationNode(IExecutor executor)
        {
            // The statement's IsLoop flag tells whether this visit starts or ends the block.
            var wr = Statement as StopwatchStatement;

            IRrsRobotController rc = (executor as IRobotExecutor)?.RrsRobotController;

            // A robot executor with an RRS controller, valid RCS configuration and a motion
            // controller takes the RCS path instead.
            if(rc != null && Jobmap.Robot.HasValidRcsConfiguration)
            {
                IRrsMotionController mc = rc.GetMotionController();
                if(mc != null)
                {
                    ProcessSimulationNodeRcs(executor, mc);
                    return;
                }
            }

            if (!wr.IsLoop)
            {
                wr.IsLoop = true;

                // Start time of the block, in simulation seconds.
                ms_startTime = Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed;

                ms_ex = executor;
                ms_recordedTimes = new List<Tuple<IkbJobMapCommand, double, double>>();
                // Every job map command is watched; Cmd_PropertyChanged logs when each one starts
                // and stops executing.
                foreach (IkbJobMapCommand cmd in Jobmap.Commands)
                {
                    cmd.PropertyChanged += Cmd_PropertyChanged;
                }

                // Continues into the stopwatch's own scope; the else branch below runs when the
                // node is reached again with IsLoop set.
                ms_ex.JumpToScope(Scope);
                ms_ex.Continue();
            }
            else
            {
                wr.IsLoop = false;

                double endTime = Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed;
                // Converts seconds to whole milliseconds, truncated: a start of 2.0 and an end of
                // 3.2346 give 1234.
                ElapsedTime = (int)((endTime - ms_startTime) * 1000);

                // Unsubscribes before continuing, so later command changes are not logged.
                CleanUp();
                executor.Continue();
            }
        }
        private void Cmd_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsExecuting changes are logged; every other property change is ignored.
            if (e.PropertyName == nameof(IkbJobMapCommand.IsExecuting))
            {
                double elapsed = Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed;
                int count = ms_recordedTimes.Count;

                IkbJobMapCommand cmd = sender as IkbJobMapCommand;

                // The start of an execution adds an entry whose end equals its start, e.g. (cmd,
                // 1.2, 1.2).
                if (cmd.IsExecuting)
                {
                    ms_recordedTimes.Add( new Tuple<IkbJobMapCommand, double, double> (cmd, elapsed, elapsed ));

                    return;
                }
                
                // The end of an execution closes the latest entry for the same command: (cmd, 1.2,
                // 1.2) ending at 1.5 becomes (cmd, 1.2, 1.5). An end with no start on record is
                // logged as a zero-length entry.
                Tuple<IkbJobMapCommand, double, double> lastItem = ms_recordedTimes.LastOrDefault( tpl => tpl.Item1 == cmd);
                if(lastItem != null)
                {
                    int lastIndex = ms_recordedTimes.LastIndexOf(lastItem);
                    ms_recordedTimes[lastIndex] = new Tuple<IkbJobMapCommand, double, double>(lastItem.Item1, lastItem.Item2, elapsed);
                }
                else
                {
                    ms_recordedTimes.Add(new Tuple<IkbJobMapCommand, double, double>(cmd, elapsed, elapsed));
                }

            }
        }

        
        public override void OnReset()
        {
            base.OnReset();
            // Clears loop state and handlers, so a run reset midway through the block starts
            // fresh.
            CleanUp();
        }

        /// <summary>
        /// Resets IsLoop, detaches the logging handler from every command and drops the executor;
        /// the recorded times are kept.
        /// </summary>
        private void CleanUp()
        {
            var wr = Statement as StopwatchStatement;
            if(wr != null)
            {
                wr.IsLoop = false;
            }

            if (Jobmap != null)
            {
                foreach (IkbJobMapCommand cmd in Jobmap.Commands)
                {
                    cmd.PropertyChanged -= Cmd_PropertyChanged;
                }
            }
            
            ms_ex = null;
        }
        public override void ProcessSimulationNode(out string PrintMessage, ref IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info)
        {
            // Single-step simulation entry: ends at once and reports the node text.
            state = eSimulationState.eSIMSTATE_END;
            PrintMessage = m_nodText;
        }

        private void ProcessSimulationNodeRcs(IExecutor executor, IRrsMotionController rrsMotionController)
        {
            ms_ex = executor;

            IRobotController rc = Jobmap.Robot.Controller;

            // With no targets queued there is nothing to wait for, so the toggle runs at once with
            // a Reached event and no sender.
            if(rrsMotionController.TargetCount == 0)
            {
                TargetReached(null, new TargetReachedEventArgs(TargetReachedEventType.Reached, -1));
                return;
            }

            // Otherwise the toggle runs only when the motion controller raises TargetReached.
            rrsMotionController.TargetReached += TargetReached;
            rrsMotionController.StartMotion();            
        }

        private void TargetReached(object sender, TargetReachedEventArgs e)
        {
            // A cleared executor means the run ended or was reset, so the handler detaches from
            // the sender and cleans up.
            if(ms_ex == null)
            {
                IRrsMotionController senderController = sender as IRrsMotionController;
                if (senderController != null)
                {
                    senderController.TargetReached -= TargetReached;
                }
                CleanUp();
                return;
            }

            IRobotExecutor rex = ms_ex as IRobotExecutor;
            IRrsRobotController rc = rex?.RrsRobotController;

            IRrsMotionController rrsMotionController = rc?.GetMotionController();

            // Other event types are ignored, and the handler stays attached until a Reached event
            // arrives.
            if (e.EventType == TargetReachedEventType.Reached)
            {
                if (rrsMotionController != null)
                {
                    rrsMotionController.TargetReached -= TargetReached;
                }

                var wr = Statement as StopwatchStatement;

                // Same start/stop toggle as ProcessSimulationNode, continued through the executor
                // stored in ms_ex.
                if (!wr.IsLoop)
                {
                    wr.IsLoop = true;

                    ms_startTime = Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed;

                    ms_ex = rex;
                    ms_recordedTimes = new List<Tuple<IkbJobMapCommand, double, double>>();
                    foreach (IkbJobMapCommand cmd in Jobmap.Commands)
                    {
                        cmd.PropertyChanged += Cmd_PropertyChanged;
                    }

                    ms_ex.JumpToScope(Scope);
                    ms_ex.Continue();
                }
                else
                {
                    wr.IsLoop = false;

                    double endTime = Jobmap.JobMaps.LANDALIASim.Simulation.Elapsed;
                    ElapsedTime = (int)((endTime - ms_startTime) * 1000);

                    CleanUp();
                    rex.Continue();
                }
            }
        }

        private void printRecordedTimes()
        {
            if (ms_recordedTimes == null)
            {
                return;
            }

            // Each row gives the command's node text cut or padded to exactly 50 characters, then
            // start, end and delta in seconds with six decimals, e.g. " : 1.200000 - 1.500000 -
            // 0.300000".
            string msg = "Statement                                          : Start [s] - End [s] - Delta [s]\r\n";
            foreach (Tuple<IkbJobMapCommand, double, double> lastItem in ms_recordedTimes)
            {
                msg += lastItem.Item1.NodTxt.PadRight(50).Substring(0, 50) + " : "
                    + lastItem.Item2.ToString("0.000000") + " - " + lastItem.Item3.ToString("0.000000") + " - " + (lastItem.Item3 - lastItem.Item2).ToString("0.000000") + "\r\n";
            }
            Jobmap.JobMaps.Msg.PrintMsg(msg);
        }
        private void Remove()
        {
            // Unwraps the block: each child statement is moved into the parent scope at the
            // stopwatch's position, and then the stopwatch statement is deleted.
            var scope = Statement as IStatementScope;
            // The statements are copied to an array first, because moving them changes the scope's
            // collection while it is being iterated.
            IStatement[] stmts = scope.Statements.ToArray();
            foreach(IStatement stmt in stmts)
            {
                // The stopwatch's index in the parent scope is looked up again for each move.
                Statement.ParentScope.MoveStatement(stmt, Statement.ParentScope.Statements.IndexOf(Statement));
            }
            Statement.ParentScope.DeleteStatement(Statement);
        }

        #endregion
        #endregion
    }
}
