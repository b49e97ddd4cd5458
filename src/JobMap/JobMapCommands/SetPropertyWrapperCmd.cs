/*
 * Job map command wrapping a set-property statement. It registers its node, image, button and XML
 * keys with the base, adds no code generation of its own, and its Edit takes no action.
 */
using NordaVio.Applications.Controls;
using NordaVio.Applications.JobMap.ViewModels;
using NordaVio.Helpers;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class SetPropertyWrapperCmd : ParCmd2Base
    {
        public const string C_XMLKEY = "SetPropertyCmd";
        public const string C_BTNFILE = "applications_setproperty.btn";
        public const string C_IMGKEY = "imgsetproperty";
        public const string C_NODKEY = "SetProperty";
        public const string C_NODTXT = "set prop";
        public const string C_TOOLTIP = "TT_COMMAND_SETPROPERTY";

        public const string PN_TargetProperty = "TargetProperty";
        public const string PN_ValueExpression = "ValueExpression";



        public SetPropertyWrapperCmd(JobMapViewModel jobMap,ISetPropertyStatement statement): base(statement)
        {
            Initialize(jobMap);
        }

        /// <summary>
        /// Runs the base setup only once and returns true even when no job map results.
        /// </summary>
        public override bool Initialize(JobMapViewModel jobmap)
        {
            if (m_initialized)
            {
                return true;
            }
            base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);

            return true;
        }

        public override void Edit()
        {

        }
    }
}
