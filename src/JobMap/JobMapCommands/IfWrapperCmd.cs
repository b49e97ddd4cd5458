/*
 * Wraps a runtime If statement as a job map command and builds its two fixed branch nodes. After
 * the base setup, Initialize creates a THEN and an ELSE dummy command over the same statement.
 * Each one is linked as a child, registered with the job map and given a dummy node. The else
 * branch also receives its header template name from the button file. The If node itself accepts
 * no direct children, so statements go into the two branches.
 */
using VisualComponents.Create3D;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.ViewModels;
using VisualComponents.UX.Applications.Langs.Properties;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.CodeGenerator;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// This is a bridge between UX application and the runtime If statement object.
    /// </summary>
    public class IfWrapperCmd : ParCmd2Base
    {
        #region Consts
        public const string C_XMLKEY = "IfCmd";
        public const string C_BTNFILE = "applications_if.btn";
        public const string C_IMGKEY = "imgIf";
        public const string C_NODKEY = "IF____";
        public const string C_NODTXT = "If";
        public const string C_TOOLTIP = "TT_COMMAND_IF";
        #endregion

        /// <summary>
        /// Created once in Initialize and exposed read-only through ThenCommand and ElseCommand.
        /// </summary>
        private IfThenDummyCmd m_Then;
        private IfElseDummyCmd m_Else;

        public IfThenDummyCmd ThenCommand
        {
            get
            {
                return m_Then;
            }
        }

        public IfElseDummyCmd ElseCommand
        {
            get
            {
                return m_Else;
            }
        }

        public IfWrapperCmd(JobMapViewModel jobMap, IIfStatement statement) : base(statement)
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

            // m_FullButtonFileName is used only after the base initializer has run, so the INI
            // file is opened here.
            IniFile file = new IniFile(m_FullButtonFileName);

            //Create child statements
            m_Then = new IfThenDummyCmd(jobmap, (IIfStatement)this.Statement, this);
            m_Then.Parent = this;
            this.Children.Add(m_Then);
            jobmap.RegisterCommand(m_Then);
            this.Jobmap.AddDummyNode(m_Then);

            m_Else = new IfElseDummyCmd(jobmap, (IIfStatement)this.Statement, this);
            // A missing SrcFile3 entry gives an empty name, and the else header then loads no
            // template.
            m_Else.HeaderTemplate = file.ReadIniString("Command", "SrcFile3", "");

            m_Else.Parent = this;
            this.Children.Add(m_Else);
            jobmap.RegisterCommand(m_Else);
            jobmap.AddDummyNode(m_Else);

            // The node starts expanded, so both branch nodes show.
            IsExpanded = true;

            return true;
        }


        #region Scope
        public override bool CanHaveChildren
        {
            get
            {
                return true;
            }
        }

        public override bool CanHaveAsChild(IkbJobMapCommand newChild)
        {
            // No direct children; commands go into the then or else branch instead.
            return false;
        }
        #endregion

        public override void Edit()
        {
        }
        #endregion
        #endregion
    }
}
