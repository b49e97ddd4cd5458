/*
 * A position statement that creates its own CircCmd, bound to itself, and exposes it typed through
 * CircCommand.
 */
using VisualComponents.Create3D;
using NordaVio.Applications.JobMap.ViewModels;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class CircStatement : JMCPositionStatementViewModel
    {
        public CircStatement()
        {
            m_JobMapCommand = new CircCmd(this);
        }

        public CircCmd CircCommand
        {
            // Null when the held command is not a CircCmd.
            get { return m_JobMapCommand as CircCmd; }
        }
    }
}
