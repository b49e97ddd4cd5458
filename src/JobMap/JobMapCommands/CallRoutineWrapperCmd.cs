namespace NordaVio.Applications.JobMap.JobMapCommands
{
	using System;
	using System.ComponentModel;
	using System.Xml;
	using VisualComponents.Create3D;
	using NordaVio.Applications.Helpers;
	using Interfaces = NordaVio.Applications.Interfaces;
	using Jobmap = NordaVio.Applications.JobMap;


	#region Command
	/// <summary>
	/// The SubRoutine Call wrapper class.
	/// </summary>
	public class CallRoutineWrapperCmd : ParCmd2Base
	{
		#region Constants
		private const string C_TEMPLATE_SRC_HEADER = "applications_callSub.src";
		private const string C_TEMPLATE_DAT_HEADER = "applications_callSub.dat";

		public const string C_XMLKEY = "CallSubCmd"; // Used when reading and writing the line back to XML
		public const string C_BTNFILE = "applications_callsub.btn"; // Button file for the panels
		public const string C_IMGKEY = "imgCallSub"; // Key to the image in  BItmapImageManager
		public const string C_NODKEY = "APPCS_"; // Key to underlying node in the UGS JobMap
		public const string C_NODTXT = "CALLSUB"; // Node text shows on JobMap node
		public const string C_TOOLTIP = "TT_COMMAND_CALLSUB"; // The ToolTip text for the button



		public const string C_PAR_SUBNAME = "SubName"; //KRL

		#endregion
		#region Private members
		private const string C_PROP_ROUTINE = "Routine";
		private ICallStatement m_CallStatement = null;

		private RoutineWrapperCmd m_OldRoutine = null;

		#endregion

		#region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="jobmap"></param>
		/// <param name="callStatement"></param>
		public CallRoutineWrapperCmd(JobMapViewModel jobmap, ICallStatement callStatement)
			: base(callStatement)
		{
			m_CallStatement = callStatement;

			Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);
			ParSubname = SubName;
			IniFile oIni = new IniFile(m_FullButtonFileName);

			IProperty propRoutine = m_CallStatement.GetProperty(C_PROP_ROUTINE);
			propRoutine.PropertyChanged += propRoutine_PropertyChanged;

			if (m_CallStatement.CallRoutine != null)
			{
				m_OldRoutine = Jobmap.GetJobmapCommand(m_CallStatement.CallRoutine) as RoutineWrapperCmd;
				if(m_OldRoutine!=null)
                {
					m_OldRoutine.PropertyChanged += m_OldRoutine_PropertyChanged;
					m_OldRoutine.OnDisposing += m_OldRoutine_OnDisposing;
				}
			}
		}

		/// <summary>
		/// The routine property has been changed.
		/// Switch to a new routine in the routine cmd
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void propRoutine_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			ParSubname = SubName;
			if (m_OldRoutine != null)
			{
				m_OldRoutine.PropertyChanged -= m_OldRoutine_PropertyChanged;
				m_OldRoutine.OnDisposing -= m_OldRoutine_OnDisposing;
				m_OldRoutine = null;
			}

			if (m_CallStatement.CallRoutine != null)
			{
				m_OldRoutine = Jobmap.GetJobmapCommand(m_CallStatement.CallRoutine) as RoutineWrapperCmd;
				if (m_OldRoutine != null)
				{
					m_OldRoutine.PropertyChanged += m_OldRoutine_PropertyChanged;
					m_OldRoutine.OnDisposing += m_OldRoutine_OnDisposing;
				}

			}
		}
		private void m_OldRoutine_OnDisposing(object sender, EventArgs e)
		{
			if (m_OldRoutine != null)
			{
				m_OldRoutine.PropertyChanged -= m_OldRoutine_PropertyChanged;
				m_OldRoutine.OnDisposing -= m_OldRoutine_OnDisposing;
			}
			m_OldRoutine = null;
			ParSubname = "";
		}
		private void m_OldRoutine_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			ParSubname = SubName;
		}

		/// <summary>
		/// Initialize the to a new SubName
		/// </summary>
		/// <param name="newSubName">The name of the new routine to call</param>
		/// <returns></returns>
		public bool Initialize(string newSubName)
		{
			if (m_CallStatement == null)
			{
				return false;
			}
			IRoutine routine = RoutineWrapperCmd.FindRoutine(newSubName, Jobmap.Program);
			// We should not throw exceptions in the initialize method, so we'll return false instead.
			if (routine == null)
			{
				return false;
			}
			m_CallStatement.CallRoutine = routine;

			ParSubname = SubName;
			return true;
		}
		public override bool Initialize(JobMapViewModel jm)
        {
			return true;
        }

        #endregion Constructors


        #region Properties
        public override object EncapsulatedObject
		{
			get { return m_CallStatement; }
		}

		/// <summary>
		/// Name of the routine called. It's value is also used when generating KRL code.
		/// The value of the C_PAR_SUBNAME parameter is updated every time when SubName is changed.
		/// </summary>
		private string ParSubname
		{
			get { return (string)GetParameterValueByName(C_PAR_SUBNAME); }
			set { SetParameterValueByName(C_PAR_SUBNAME, value); }
		}
		/// <summary>
		/// The name of the SubRoutine that will be called.
		/// </summary>
		public string SubName
		{
			get
			{
				if (m_CallStatement.CallRoutine != null)
				{
					return m_CallStatement.CallRoutine.Name;
				}
				return string.Empty;
			}
			set
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					m_CallStatement.CallRoutine = null;
					return;
				}
				IRoutine routine = RoutineWrapperCmd.FindRoutine(value, Jobmap.Program);
				m_CallStatement.CallRoutine = routine;
				ParSubname = SubName;
			}
		}
		public RoutineWrapperCmd RoutineCmd
		{
			get
			{
				return Jobmap.GetJobmapCommand(m_CallStatement.CallRoutine) as RoutineWrapperCmd;
			}
			set
			{
				if (value == null)
				{
					m_CallStatement.CallRoutine = null;
				}
				else
				{
					m_CallStatement.CallRoutine = value.RoutineVC;
				}
			}
		}


		#endregion Properties

		#region IO
		public override void xmlGet(XmlElement xmlSubElement)
		{
			base.xmlGet(xmlSubElement);
			foreach (XmlElement xmlChild in xmlSubElement.ChildNodes)
			{
				switch (xmlChild.Name)
				{
					case "Parameters":
						foreach (XmlAttribute xmlAttribute in xmlChild.Attributes)
						{
							switch (xmlAttribute.Name)
							{
								case C_PAR_SUBNAME:
									SubName = xmlAttribute.Value;
									break;
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// Adds the command to xml file root element.
		/// </summary>
		/// <param name="xmlFatherElement">Xml element.</param>
		/// <param name="oDoc">Xml document root node.</param>
		/// <returns></returns>
		public override XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
		{
			XmlElement xmlParent = base.xmlAdd(xmlFatherElement, oDoc);
			XmlElement xmlParameters = (XmlElement)xmlParent.SelectSingleNode("Parameters");
			xmlParameters.SetAttribute(C_PAR_SUBNAME, this.SubName);
			return xmlParent;
		}


		#endregion I/O

		#region Methods


		public override bool GenerateCodeHeader(out string Src, out string Dat, out string templateFileName)
		{
			LoadTemplatesHeader();
			templateFileName = TemplateSrcFileName;

			string src, dat;
			src = TemplateSrc;
			dat = TemplateDat;

			dat = dat.Replace("__SUBNAME__", Strings.KUKAProgName(SubName));

			return base.GenerateCode(out Src, out Dat, src, dat, true);
		}
		protected override void Dispose(bool disposing)
        {

			if (m_OldRoutine != null)
			{
				m_OldRoutine.PropertyChanged -= m_OldRoutine_PropertyChanged;
				m_OldRoutine.OnDisposing -= m_OldRoutine_OnDisposing;
				m_OldRoutine = null;
			}
			if (m_CallStatement != null)
			{
				IProperty propRoutine = m_CallStatement.GetProperty(C_PROP_ROUTINE);
				if (propRoutine != null)
				{
					propRoutine.PropertyChanged -= propRoutine_PropertyChanged;
					propRoutine = null;
				}
				m_CallStatement = null;
			}
			base.Dispose(disposing);
        }

		#endregion Methods

	}


    #endregion Command


    #region Statement
    /// <summary>
    /// The CFP(Call Routine) class.
    /// </summary>
    public class CFPStatement : JMCScopeStatementViewModel
	{
		public CFPStatement()
		{
			m_JobMapCommand = new CFPCmd(this);
		}

		#region IJMStatement


		public CFPCmd CFPCommand
		{
			get { return m_JobMapCommand as CFPCmd; }
		}


		#endregion IJMStatement


	}
    #endregion Statement

}
