using VisualComponents.Create3D;
using NordaVio.Applications.JobMap.ViewModels;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// Represents a GetInputStatement, which is shown in the FlowChart.
    /// </summary>
    public class GetInputStatement : JMCStatementViewModel
    {
        public GetInputStatement()
        {
            m_JobMapCommand = new GetInputCmd(this);
        }

        /// <summary>
        /// Normalized accessor for the JobMapCommand. Wrapper to access the GetInputCommand.
        /// </summary>
        public GetInputCmd GetInputCommand { get { return this.m_JobMapCommand as GetInputCmd; } }
    }

    /// <summary>
    /// Input command: its parameters and code templates come from the button file.
    /// </summary>
    public class GetInputCmd : ParCmd2Base
    {
        #region member
        public const string C_XMLKEY = "ParCmd";
        public const string C_BTNFILE = "applications_getinput.btn";
        public const string C_IMGKEY = "imgGetInput";
        public const string C_NODKEY = "INPUT_";
        public const string C_NODTXT = "IN";
        public const string C_TOOLTIP = "TT_COMMAND_GETINPUT";
        #endregion

        public GetInputCmd(CustomStatementBase statement) :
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
    }
}
