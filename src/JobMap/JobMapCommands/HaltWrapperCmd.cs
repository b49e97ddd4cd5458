/*
 * Wraps a runtime halt statement as a job map command so it can appear as a node. The constructor
 * hands the statement to the base class and then runs Initialize. Initialize passes this class's
 * node key, image key, node text, button file and XML key to the base initializer. Edit is an
 * empty override.
 */
using VisualComponents.Create3D;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.ViewModels;
using NordaVio.Applications.Helpers;
using VisualComponents.UX.Applications.Langs.Properties;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// This is a bridge between UX application and the runtime Halt statement object.
    /// </summary>
    public class HaltWrapperCmd : ParCmd2Base
    {
        #region Consts
        public const string C_XMLKEY = "HaltCmd";
        public const string C_BTNFILE = "applications_halt.btn";
        public const string C_IMGKEY = "imgHalt";
        public const string C_NODKEY = "HALT__";
        public const string C_NODTXT = "HALT";
        public const string C_TOOLTIP = "TT_COMMAND_HALT";
        #endregion

        public HaltWrapperCmd(JobMapViewModel jobMap, IHaltStatement statement) : base(statement)
        {
            Initialize(jobMap);
        }

        #region Methodes

        #region IkbJobMapCommand implementation

        public override bool Initialize(JobMapViewModel jobmap)
        {
            // Returns true without repeating the base setup once m_initialized is already set.
            if (m_initialized)
            {
                return true;
            }

            // init members
            base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);
            return true;
        }


        public override void Edit()
        {
        }
        #endregion
        #endregion
    }
}
