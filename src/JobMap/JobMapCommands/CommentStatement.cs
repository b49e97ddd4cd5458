namespace NordaVio.Applications.JobMap.JobMapCommands
{
	using VisualComponents.Create3D;
	using NordaVio.Applications.JobMap.ViewModels;


	#region Statement

	/// <summary>
	/// The comment class. This is what is added to the program as a statement.
	/// </summary>
	public class CommentStatement : JMCStatementViewModel
	{
		public CommentStatement()
		{
			m_JobMapCommand = new CommentCmd(this);
		}

		public CommentCmd CommentCommand
		{
			get { return m_JobMapCommand as CommentCmd; }
		}

	}

	#endregion CommentStatement

}
