/*
 * Wraps a runtime while statement as a job map command that can hold child commands. The
 * constructor passes the statement to the base and then runs Initialize. Unless m_initialized is
 * already set, Initialize hands this class's node key, image key, node text, button file and XML
 * key to the base initializer. Any command is accepted as a child.
 */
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
    /// This is a bridge between UX application and the runtime While statement object.
    /// </summary>
    public class WhileWrapperCmd : ParCmd2Base
    {
        #region Consts
        public const string C_XMLKEY = "WhileCmd";
        public const string C_BTNFILE = "applications_while.btn";
        public const string C_IMGKEY = "imgWhile";
        public const string C_NODKEY = "WHILE_";
        public const string C_NODTXT = "While";
        public const string C_TOOLTIP = "TT_COMMAND_WHILE";
        #endregion

        public WhileWrapperCmd(JobMapViewModel jobMap, IWhileStatement statement) : base(statement)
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

        /// <summary>
        /// No filtering: every newChild, even null, yields true, whereas StopwatchCmd rejects null
        /// and nested stopwatches.
        /// </summary>
        public override bool CanHaveAsChild(IkbJobMapCommand newChild)
        {
            // All children possible?
            return true;
        }
        #endregion

        public override void Edit()
        {
        }
        #endregion
        #endregion
    }
}
