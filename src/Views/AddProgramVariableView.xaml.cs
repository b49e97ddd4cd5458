/*
 * A window that collects the routine, type, name and initial value for a new program variable. The
 * constructor fills the type list from the shared view model's language database and the routine
 * list from its program. The Add handler then checks the name against the chosen routine before it
 * asks the view model to create the variable, and it closes the window only when creation
 * succeeds.
 */
using NordaVio.Applications.ViewModels;
using VisualComponents.Create3D;
using System.Windows;


namespace NordaVio.Applications.Views
{
	/// <summary>
	/// Interaction logic for AddProgramVariableView.xaml
	/// </summary>
	public partial class AddProgramVariableView : Window
	{
		private ProgramVariablesViewModel m_ProgramVariables = null;
		private ProgramVariableViewModel m_ProgramVariable = null;


		/// <summary>
		/// Both arguments are kept, and programvariables must be non-null because the constructor
		/// reads its JobMap straight away.
		/// </summary>
		public AddProgramVariableView(ProgramVariablesViewModel programvariables, ProgramVariableViewModel programvariable)
		{
			this.InitializeComponent();
			m_ProgramVariables = programvariables;
			m_ProgramVariable = programvariable;

			// Fill combo box with variable types
			CmbVarType.Items.Add(this.m_ProgramVariables.JobMap.JobMaps.LanguageDatabase.GetStr("LBL_BOOLEAN"));
			CmbVarType.Items.Add(this.m_ProgramVariables.JobMap.JobMaps.LanguageDatabase.GetStr("LBL_INTEGER"));
			CmbVarType.Items.Add(this.m_ProgramVariables.JobMap.JobMaps.LanguageDatabase.GetStr("LBL_REAL"));
			CmbVarType.SelectedIndex = 0;

			// add the MAIN, and all procedures to the combobox
			CmbRoutine.Items.Add("*GLOBAL*");
			CmbRoutine.Items.Add(m_ProgramVariables.JobMap.Program.MainRoutine.Name);
			foreach (IRoutine routine in m_ProgramVariables.JobMap.Program.Routines)
			{
				CmbRoutine.Items.Add(routine.Name);
			}
			// Index 0 is the *GLOBAL* entry, so a new variable starts at program scope. The main
			// routine comes next, followed by every other routine.
			CmbRoutine.SelectedIndex = 0;

			this.TxtVarName.Text = "myvar";
		}


		private void cmdAdd_Click(object sender, RoutedEventArgs e)
		{
			// A variable is only created when no existing variable was passed to the constructor.
			if (m_ProgramVariable == null)
      {
				// Check the variable name
				if (!m_ProgramVariables.IsValidVariableName(TxtVarName.Text, CmbRoutine.SelectedItem as string))
					return;

				// Variable is valid, so create it
				ProgramVariableType vartype = (ProgramVariableType)(CmbVarType.SelectedIndex + 1);
				// When CreateVariable returns false the dialog stays open, so the user can correct
				// the entry.
				if (m_ProgramVariables.CreateVariable(CmbRoutine.Text, vartype, TxtVarName.Text, TxtVarValue.Text))
					Close();
			}
		}

		private void cmdCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private IProperty ProgramVariableProperty
		{
			get
			{
				if (m_ProgramVariable == null)
					return null;
				return m_ProgramVariable.Property;
			}
		}
	}
}
