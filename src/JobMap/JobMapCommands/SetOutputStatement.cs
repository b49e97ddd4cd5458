using NordaVio.Applications.JobMap.JobMapCommands;
using NordaVio.Applications.JobMap.ViewModels;


namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// Represents a SetOuputStatement, which is shown in the FlowChart.
    /// </summary>
    public class SetOutputStatement : JMCStatementViewModel
    {
        public SetOutputStatement()
        {
            m_JobMapCommand = new SetOutputCmd(this);
        }

        /// <summary>
        /// Normalized accessor for the JobMapCommand. Wrapper to access the SetOutputCommand.
        /// The internal member accessor (this.m_jobMapCommand) shall ONLY be used internally within user statement implementation!
        /// </summary>
        public SetOutputCmd SetOutputCommand { get { return this.m_JobMapCommand as SetOutputCmd; } }
    }
}
