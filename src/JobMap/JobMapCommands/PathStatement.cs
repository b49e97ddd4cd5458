/*
 * Scope statement view model whose command is a PathCmd, created for it in the constructor and
 * read back through PathCommand.
 */
using NordaVio.Applications.JobMap.ViewModels;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class PathStatement : JMCScopeStatementViewModel
    {
        public PathStatement()
        {
            m_JobMapCommand = new PathCmd(this);
        }

        public PathCmd PathCommand
        {
            get
            {
                return m_JobMapCommand as PathCmd;
            }
        }
    }
}
