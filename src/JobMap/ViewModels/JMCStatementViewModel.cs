using NordaVio.Applications.Interfaces;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.ViewModels
{
    /// <summary>
    /// Statement of the robot program that carries a job map command.
    /// The derived statement creates its command in its constructor (m_JobMapCommand = new XxxCmd(this)).
    /// </summary>
    public abstract class JMCStatementViewModel : CustomStatementBase, IJobMapCommandStatement
    {
        protected IkbJobMapCommand m_JobMapCommand;

        public IkbJobMapCommand JobMapCommand
        {
            get { return m_JobMapCommand; }
        }

        /// <summary>
        /// The command runs the statement in the simulation
        /// </summary>
        public override void Execute(IExecutor executor)
        {
            if (m_JobMapCommand == null || executor == null)
            {
                base.Execute(executor);
                return;
            }
            m_JobMapCommand.ProcessSimulationNode(executor);
        }
    }
}
