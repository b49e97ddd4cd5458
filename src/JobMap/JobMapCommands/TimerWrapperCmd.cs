/*
 * Wraps a runtime timer statement as a job map command whose node label shows the timer settings
 * and, in measure mode, the latest result. Initialize subscribes to changes on statement
 * properties not listed in Parameters, and to the statement's ResultUpdated event. Each of these
 * events rebuilds the label. The label comes from running the JM text template through
 * GenerateCode, so node text and generated code share the same placeholder substitutions. Dispose
 * detaches the handlers again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using VisualComponents.Create3D;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.ViewModels;
using VisualComponents.UX.Shared;
using NordaVio.Applications.Langs.Properties;
using NordaVio.Applications.Helpers;
using VisualComponents.UX.Applications.Langs.Properties;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// This is a bridge between UX application and the runtime Timer statement object.
    /// </summary>
    public class TimerWrapperCmd : ParCmd2Base
    {
        #region Consts
        public const string C_XMLKEY = "TimerCmd";
        public const string C_BTNFILE = "applications_timer.btn";
        public const string C_IMGKEY = "imgTimer";
        public const string C_NODKEY = "TIMER__";
        public const string C_NODTXT = "TIMER";
        public const string C_TOOLTIP = "TT_COMMAND_TIMER";
        #endregion

        private ISimulation _simulation;

        public TimerWrapperCmd(JobMapViewModel jobMap, ITimerStatement statement) : base(statement)
        {
            Initialize(jobMap);
        }

        #region Methodes

        #region IkbJobMapCommand implementation

        public override bool Initialize(JobMapViewModel jobmap)
        {
            if (m_initialized)
            {
                return true;
            }

            // init members
            base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);

            // Listen for that any property has changed
            var properties = Statement.Properties;
            // Properties named in Parameters are skipped; a change on any other property refreshes
            // the label.
            foreach (var prop in properties)
            {
                if (Parameters.Contains(prop.Name))
                {
                    continue;
                }

                prop.PropertyChanged += prop_PropertyChanged;
            }

            if (Statement is ITimerStatement tStatment)
            {
                tStatment.ResultUpdated += StatementResultUpdated;
            }

            _simulation = jobmap.JobMaps.LANDALIASim.Simulation;

            // Sets the initial label after the handlers are attached.
            UpdateNodTxt();

            return true;
        }

        private void StatementResultUpdated(object sender, TimerResultUpdatedEventArgs e)
        {
            UpdateNodTxt();
        }

        /// <summary>
        /// If the statement is gone, the sending property is detached before the label update.
        /// </summary>
        private void prop_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Remove possible listeners
            if (Statement == null)
            {
                ((IProperty)sender).PropertyChanged -= prop_PropertyChanged;
            }

            UpdateNodTxt();
        }

        protected override void Dispose(bool disposing)
        {
            // Runs only on explicit disposal with a live statement. Every property is detached,
            // including those skipped in Initialize; removing a handler that was never added has
            // no effect.
            if (disposing && Statement != null)
            {
                var properties = Statement.Properties;
                foreach (var prop in properties)
                {
                    prop.PropertyChanged -= prop_PropertyChanged;
                }
                if (Statement is ITimerStatement tStatment)
                {
                    tStatment.ResultUpdated -= StatementResultUpdated;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Generate  landalia code for this command
        /// </summary>
        /// <param name="outSrc"></param>
        /// <param name="outDat"></param>
        /// <param name="TemplateSrc">if not null the SrcExtcode will be added with this template </param>
        /// <param name="templateDat">if not null the DatExtcode will be added with this template </param>
        /// <returns></returns>
        public override bool GenerateCode(out string outSrc, out string outDat, string TemplateSrc, string templateDat, bool updateRv = true)
        {
            // The base fills outSrc and outDat from the templates before the timer placeholders
            // are replaced.
            base.GenerateCode(out outSrc, out outDat, TemplateSrc, templateDat, updateRv);
            // For a non-timer statement the base output is kept and false is returned.
            if (!(Statement is ITimerStatement))
            {
                return false;
            }

            ITimerStatement timerStatment = (ITimerStatement)Statement;
            var mode = timerStatment.Mode;

            // Inserts the mode name, the timer number and a stop flag that is False only in Start
            // mode; Measure, for example, gives True.
            outSrc = outSrc.Replace("__Mode__", mode.ToString());
            outSrc = outSrc.Replace("__TimerNumber__", timerStatment.TimerNumber.ToString());
            outSrc = outSrc.Replace("__TimerStopBoolean__", mode == VisualComponents.Create3D.TimerStatementMode.Start ? "False" : "True");

            // The two comment placeholders always get opposite values: Wait mode puts ";" in
            // __WaitComment__ and clears __TimerValueAssignComment__, and every other mode does
            // the reverse.
            if (mode == VisualComponents.Create3D.TimerStatementMode.Wait)
            {
                outSrc = outSrc.Replace("__WaitComment__", ";");
                outSrc = outSrc.Replace("__TimerValueAssignComment__", "");
            }
            else
            {
                outSrc = outSrc.Replace("__WaitComment__", "");
                outSrc = outSrc.Replace("__TimerValueAssignComment__", ";");
            }

            return true;
        }

        public override void UpdateNodTxt()
        {
            if (Statement is ITimerStatement tStatement)
            {
                var jmText = JMText;
                // In Measure mode the result pair is inserted with three decimals: 1.23456 with
                // overhead and 1.2 without give " = 1.235 (1.200)".
                if (tStatement.Mode == TimerStatementMode.Measure)
                {
                    var (latestElapsedWithOverhead, latestElapsed) = tStatement.LatestResult;
                    jmText = jmText.Replace("__Result__", $" = {latestElapsedWithOverhead:F3} ({latestElapsed:F3})");
                }
                else
                {
                    jmText = jmText.Replace("__Result__", "");
                }

                // Runs the label text through the same substitutions as code generation, with
                // updateRv set to false; the dat output is discarded.
                GenerateCode(out var nodTxt, out var _, jmText, string.Empty, updateRv: false);
                NodTxt = nodTxt;
                return;
            }

            // Non-timer statements fall back to the base label.
            base.UpdateNodTxt();
        }

        #endregion

        #endregion
    }
}
