/*
 * Exposes a wrapped custom statement as a comment command. Initialize(jobmap) registers the node,
 * image, button and XML keys once and hides the colour parameter. The string overload and the
 * properties read and write the two named parameters. Simulation prints the comment, and xmlGet
 * restores both values from the saved Parameters element.
 */
namespace NordaVio.Applications.JobMap.JobMapCommands
{
	using System;
	using System.Xml;
	using VisualComponents.Create3D;
	using Interfaces = NordaVio.Applications.Interfaces;
	using NordaVio.Applications.Helpers;
	using NordaVio.Applications.JobMap;
	using Jobmap = NordaVio.Applications.JobMap;

	
	#region Command

	/// <summary>
	/// The comment class.
	/// </summary>
	public class CommentCmd : ParCmd2Base
	{
		#region Constants
		// Used when reading and writing the line back to XML
		public const string C_XMLKEY = "ParCmd";
		// Button file for the panels
		public const string C_BTNFILE = "applications_comment.btn";
		// Key to the image in  BItmapImageManager
		public const string C_IMGKEY = "imgComment";
		// Key to underlying node in the UGS JobMap
		public const string C_NODKEY = "MESSAG";
		// Node text shows on JobMap node
		public const string C_NODTXT = "COMMENT";
		// The ToolTip text for the button
		public const string C_TOOLTIP = "TT_COMMAND_COMMENT";

		public const string PN_Comment = "sParameter1";
		public const string PN_Color = "stParameter1";

		#endregion


		#region Constructors
		public CommentCmd(VisualComponents.Create3D.CustomStatementBase statement)
			: base(statement)
		{
		}
		#endregion Constructors


		#region Methods
		public override bool Initialize(JobMapViewModel jobmap)
		{
			// Returns early when the flag is already set, so the base registration and the hiding
			// of the colour parameter are skipped.
			if (m_initialized)
			{
				return true;
			}
			base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);

			// Hide color, not needed
			CParameter col = GetParameter(PN_Color);
			// The colour parameter is hidden only when GetParameter finds it; otherwise the method
			// still reports success.
			if (col != null)
			{
				col.IsVisible = false;
			}

			return true;
		}

		/// <summary>
		/// Sets colour before the comment text; callers that omit the colour get "Black".
		/// </summary>
		public bool Initialize(string comment, string color="Black")
        {
			Color = color;
			Comment = comment;
			return true;
        }


        #endregion Methods

        #region Properties
        public string Comment
        {
			get => (string)GetParameterValueByName(PN_Comment);
			set => SetParameterValueByName(PN_Comment, value);
        }

		public string Color
		{
			get => (string)GetParameterValueByName(PN_Color);
			set => SetParameterValueByName(PN_Color, value);
		}

		/// <summary>
		/// Copies the colour parameter's domain into an array in the same order, so a domain of
		/// three entries gives a three-element array; foreach casts each entry to string.
		/// </summary>
		public string[] Colors
		{
			get
			{
				CParameter par = Parameters[PN_Color];
				System.Collections.Generic.List<object> dom = par.domain;
				string[] stRet = new string[dom.Count];
				int i = 0;
				foreach(string sCol in dom)
				{
					stRet[i] = sCol;
					i++;
				}
				return stRet;
			}
		}

        #endregion Properties

        #region Simulation
        public override void ProcessSimulationNode(IExecutor executor)
		{
			// Prints the comment text, then hands control straight back to the executor.
			Jobmap.JobMaps.Msg.PrintMsg(Comment);
			((IStatementExecutor)executor).Continue();
		}

		public override void ProcessSimulationNode(out string PrintMessage, ref IMotionTarget motiontarget,
			ref Interfaces.eSimulationState state, ref Interfaces.eSimulationInfo info)
		{
			// This overload ends at once and reports the node text, not the comment.
			state = Interfaces.eSimulationState.eSIMSTATE_END;
			PrintMessage = m_nodText;
		}

        #endregion Simulation

		#region I/O
		public override void xmlGet(XmlElement xmlSubElement)
		{
			base.xmlGet(xmlSubElement);

			foreach (XmlNode xmlN2 in xmlSubElement.ChildNodes)
			{
				// Only the first Parameters child, matched without regard to case, is read; the
				// method returns after it even when that element has no attributes.
				if (string.Equals(xmlN2.Name, "Parameters", StringComparison.InvariantCultureIgnoreCase))
				{
					if (xmlN2.Attributes.Count > 0)
					{
						Comment = xmlN2.Attributes[PN_Comment].Value;
						Color = xmlN2.Attributes[PN_Color].Value;
					}
					return;
				}
				
			}
		}
		#endregion I/O

		public override void Edit()
		{
			base.Edit();
		}

	}
	#endregion Command

}
