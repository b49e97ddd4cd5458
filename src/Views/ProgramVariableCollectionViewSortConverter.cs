/*
 * Wraps a variable list in a view sorted first by RoutineName and then by DisplayName, so
 * variables are grouped by routine and read alphabetically within each group. Converting back
 * returns the source collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;


namespace NordaVio.Applications.Views
{
	public class ProgramVariableCollectionViewSortConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return null;
			ListCollectionView view = new ListCollectionView((IList)value);
			view.SortDescriptions.Add(new SortDescription("RoutineName", ListSortDirection.Ascending));
			// This second key only decides the order of items whose RoutineName values are equal.
			view.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
			return view;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			CollectionView view = (CollectionView)value;
			return view.SourceCollection;
		}

	}
}
