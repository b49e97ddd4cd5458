using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// Output command: sets a digital output. Its parameters and code templates come from the button file.
    /// </summary>
    public class SetOutputCmd : ParCmd2Base
    {
        #region member
        public const string C_XMLKEY = "ParCmd";
        public const string C_BTNFILE = "applications_setoutput2.btn";
        public const string C_IMGKEY = "imgSetOutput";
        public const string C_NODKEY = "OUTPT2";
        public const string C_NODTXT = "OUT";
        public const string C_TOOLTIP = "TT_COMMAND_SETOUTPUT";
        /// <summary>
        /// command parameter 'output number'
        /// </summary>
        public const string PN_Output = "OutputNr";
        /// <summary>
        /// command parameter 'state' (TRUE/FALSE)
        /// </summary>
        public const string PN_State = "State";
        /// <summary>
        /// command parameter 'kind of output instruction' (1: OUT)
        /// </summary>
        public const string PN_OutputType = "OutputType";
        /// <summary>
        /// command parameter 'text of the output'
        /// </summary>
        public const string PN_Text = "OutputText";
        #endregion

        #region constructor
        /// <summary>
        /// Constructor of the command.
        /// </summary>
        public SetOutputCmd(CustomStatementBase statement) :
            base(statement)
        {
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

        /// <summary>
        /// Assumption: the property container is empty.
        /// Must be called directly after the constructor.
        /// </summary>
        public bool Initialize(int output, bool state, int outputType, string text)
        {
            MultipleParametersChangeStart();
            Output = output;
            State = state;
            SetParameterValueByName(PN_OutputType, outputType);
            SetParameterValueByName(PN_Text, text);
            MultipleParametersChangeEnd(true);
            return true;
        }
        #endregion

        #region Accessor
        /// <summary>
        /// Number of the output
        /// </summary>
        public int Output
        {
            get { return System.Convert.ToInt32(GetParameterValueByName(PN_Output)); }
            set { SetParameterValueByName(PN_Output, value); }
        }

        /// <summary>
        /// State the output is set to
        /// </summary>
        public bool State
        {
            get { return string.Equals(System.Convert.ToString(GetParameterValueByName(PN_State)), "TRUE", System.StringComparison.InvariantCultureIgnoreCase); }
            set { SetParameterValueByName(PN_State, value ? "TRUE" : "FALSE"); }
        }
        #endregion
    }
}
