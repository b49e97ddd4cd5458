/*
 * Wraps a LinCmd in a position statement: the constructor creates the command with this statement
 * as its owner, and LinCommand returns it typed.
 */
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
	using NordaVio.Applications.JobMap;
	using NordaVio.Applications.JobMap.ViewModels;

    public class LinStatement : JMCPositionStatementViewModel
	{
		public LinStatement()
		{
			this.m_JobMapCommand = new LinCmd(this);
		}

		public LinCmd LinCommand
		{
			get { return this.m_JobMapCommand as LinCmd; }
		}
	}
}
