/*
 * Computes the width of a tree item's panel by taking the available width and subtracting a fixed
 * margin plus an indent for each nesting level. The nesting depth comes from the type of the
 * panel's data context, and for commands it is found by walking parent links. Any malformed or
 * failing input falls back to a width of 100.
 */
using System;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.ViewModels;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;


namespace NordaVio.Applications.Views
{
	public class TreeviewItemStackPanelWidthConverter : IMultiValueConverter
	{
		/// <summary>
		/// values[0] is expected to be the panel, and values[1] its available width as a boxed
		/// double.
		/// </summary>
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values.Length != 2)
                return 100.0;
			if (values[1] == System.Windows.DependencyProperty.UnsetValue)
                return 100.0;

			try
			{
				VirtualizingStackPanel panel = values[0] as VirtualizingStackPanel;
				if (panel == null)
                    return 100.0;

				// A data context of any other type keeps depth 0.
				int depth = 0; // how deep in the tree do we have to go
				if (panel.DataContext is ControllerMapViewModel)
				{
					depth = 0;
				}
				else if (panel.DataContext is ControllerViewModel)
				{
					depth = 1;
				}
				else if (panel.DataContext is KinematicComponentViewModel)
				{
					depth = 1 + ((KinematicComponentViewModel)panel.DataContext).Depth;
				}
				else if (panel.DataContext is JobMapViewModel)
				{
					depth = 0;
				}
				else if (panel.DataContext is IkbJobMapCommand)
				{
					// Depth is 1 plus one for each ancestor, so a command whose parent has no
					// parent of its own gives 2.
					IkbJobMapCommand cmd = (IkbJobMapCommand)panel.DataContext;
					depth = 1;
					while(cmd.Parent != null)
					{
						depth++;
						cmd = cmd.Parent;
					}
				}
				else if (panel.DataContext is RslMapViewModel)
				{
					depth = 0;
				}
				else if (panel.DataContext is RslRoutineWrapper)
				{
					depth = 1;
				}

				// Example: an available width of 300 at depth 2 gives 300 - 2 - 32 = 266. If
				// values[1] is not a double, the cast throws here and the exception is caught
				// below.
				double width = (double) values[1] - 2 - (depth * 16);

				return width;
			}
			catch (Exception)
			{
				return 100.0;
			}
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new System.NotSupportedException();
		}
	}
}
