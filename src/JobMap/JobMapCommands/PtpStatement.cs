/*
 * Wraps a PtpCmd in a position statement view model: the constructor creates it, and a typed
 * property exposes it.
 */
using VisualComponents.Create3D;
using NordaVio.Applications.JobMap.ViewModels;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class PtpStatement : JMCPositionStatementViewModel
    {
        public PtpStatement()
        {
            m_JobMapCommand = new PtpCmd(this);
        }

        public PtpCmd PtpCommand
        {
            // The `as` cast returns null if m_JobMapCommand holds something other than a PtpCmd.
            get { return m_JobMapCommand as PtpCmd; }
        }
    }
}
