/*
 * A position statement view model whose constructor makes a PtpHomeCmd bound to itself;
 * PtpHomeCommand returns that command, typed.
 */
using VisualComponents.Create3D;
using NordaVio.Applications.JobMap.ViewModels;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class PtpHomeStatement : JMCPositionStatementViewModel
    {
        public PtpHomeStatement()
        {
            m_JobMapCommand = new PtpHomeCmd(this);
        }

        public PtpHomeCmd PtpHomeCommand
        {
            get { return m_JobMapCommand as PtpHomeCmd; }
        }
    }
}
