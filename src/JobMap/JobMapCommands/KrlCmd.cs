using System.ComponentModel;
using System.Xml;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.ViewModels;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// Represents a UserKrlStatement, which is shown in the FlowChart.This user statement allows to add user defined KRL code to the JobMap.
    /// </summary>
    public class UserKrlStatement : JMCStatementViewModel
    {
        public UserKrlStatement()
        {
            m_JobMapCommand = new UserKrlCmd(this);
        }

        /// <summary>
        /// Normalized accessor for the user statement JobMapCommand. Wrapper to access the UserKrlCommand.
        /// The internal member accessor (this.m_jobMapCommand) shall ONLY be used internally within user statement implementation!
        /// </summary>
        public UserKrlCmd UserKrlCommand { get { return this.m_JobMapCommand as UserKrlCmd; } }
    }
}

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class UserKrlCmd : ParCmd2Base
    {
        #region member
        public const string C_XMLKEY = "KRLCmd";
        public const string C_BTNFILE = "applications_userkrl.btn";
        public const string C_IMGKEY = "imgUserKRL";
        public new const string C_NODKEY = "USRKRL";
        public const string C_NODTXT = "USRKRL";
        public const string C_TOOLTIP = "TT_COMMAND_USERKRL";
        public const string PN_KrlSrc = "KrlSrc";
        public const string PN_EDIT = "Edit";
        #endregion

        #region constructor and destructor
        /// <summary>
        /// Constructor of the command.
        /// </summary>
        public UserKrlCmd(CustomStatementBase statement) :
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
            // add own properties that should appear in the program tree
            var prop = Statement.GetProperty(PN_EDIT);
            if (prop == null)
            {
                prop = Statement.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.Private);
                prop.Name = PN_EDIT;
            }
            prop.PropertyChanged += prop_ButtonEditPropertyChanged;
            return true;
        }
        /// <summary>
        /// Assumption: the property container is empty.
        /// Must be called directly after the constructor.
        /// </summary>
        /// <param name="krl"></param>
        /// <returns></returns>
        public bool Initialize(string krl)
        {
            KrlSrc = krl;
            return true;
        }
        #endregion

        #region Accessor

        /// <summary>
        /// KRL declaration source code.
        /// </summary>
        public string KrlSrc
        {
            get { return (string)GetParameterValueByName(PN_KrlSrc); }
            set { SetParameterValueByName(PN_KrlSrc, value); }
        }

        #endregion

        #region IJobMapCommand
        // Simulation realization 
        public override void ProcessSimulationNode(IExecutor executor)
        {
            ((IStatementExecutor)executor).Continue();
        }
        public override void ProcessSimulationNode(out string PrintMessage, ref IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info)
        {
            if (state == eSimulationState.eSIMSTATE_START)
                ResetSimulationNode();
            state = eSimulationState.eSIMSTATE_END;
            PrintMessage = m_nodText;
        }

        #endregion

        #region Json/XmlSerialization
        public override void xmlGet(XmlElement xmlSubElement)
        {
            base.xmlGet(xmlSubElement);

            foreach (XmlNode n in xmlSubElement.ChildNodes)
            {
                string key = n.Name;
                if (key == "KRL")
                    KrlSrc = n.Attributes["KRL"].Value;
            }
        }
        #endregion

        #region properties support
        /// <summary>
        /// Handles the ButtonEdit command of the user statement.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void prop_ButtonEditPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Edit();
        }

        public override void Edit()
        {
            UpdateDeclarationVariablesInCommand();
            EditingMode = true;
            UserKrlView editDialog = new UserKrlView(this);
            editDialog.Show();
            editDialog.Topmost = true;
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            // Remove all event handlers from the destructing instance.
            if (Statement != null)
            {
                var prop = Statement.GetProperty(PN_EDIT);
                if (prop != null)
                {
                    prop.PropertyChanged -= prop_ButtonEditPropertyChanged;
                    prop = null;
                }
            }
            // Free unmanaged resources of the destructing instance.
            // we don't have any
            base.Dispose(disposing);
        }
    }
}
