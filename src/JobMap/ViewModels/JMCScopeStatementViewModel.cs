using NordaVio.Applications.Interfaces;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.ViewModels
{
    /// <summary>
    /// Statement of the robot program with statements of its own (folder, path, stopwatch...) that carries a job map command.
    /// </summary>
    public abstract class JMCScopeStatementViewModel : CustomScopeStatementBase, IJobMapCommandStatement
    {
        protected IkbJobMapCommand m_JobMapCommand;

        public IkbJobMapCommand JobMapCommand
        {
            get { return m_JobMapCommand; }
        }

        /// <summary>
        /// True while the statements of the scope run as a loop pass of the command
        /// </summary>
        public bool IsLoop { get; set; }

        /// <summary>
        /// The command runs the statement (and decides about its scope) in the simulation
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
