/*
 * Colours a variable-name field light green when the name is valid for the given routine, light
 * pink when it is not, and transparent when the inputs cannot be used. It runs the same
 * IsValidVariableName check that the add dialog makes before it creates a variable.
 */
using System;
using NordaVio.Applications.ViewModels;
using System.Windows.Media;
using System.Windows.Data;
using System.Globalization;


namespace NordaVio.Applications.Views
{
	public class ProgramVariableValidColorConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values.Length != 3)
				return Brushes.Transparent;

			try
			{
				// The order of the values matters: name, then routine, then the view model. A
				// non-string in either of the first two slots throws, and the result is
				// transparent.
				string varname = (string)values[0];
				string routine = (string)values[1];

				// Cast the third variable to a ProgramVariablesViewModel
				ProgramVariablesViewModel programvariables = null;
				if (values[2] is ProgramVariablesViewModel)
					programvariables = (ProgramVariablesViewModel)values[2];
				if (programvariables == null)
					return Brushes.Transparent;

				// Check the variable name
				if (programvariables.IsValidVariableName(varname, routine))
					return Brushes.LightGreen;

				return Brushes.LightPink;
			}
			catch (System.Exception)
			{
				return Brushes.Transparent;
			}

		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new System.NotSupportedException();
		}
	}
}
