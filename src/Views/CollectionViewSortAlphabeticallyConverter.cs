/*
 * Presents a list sorted by Name in ascending order through a new ListCollectionView, and returns
 * the underlying collection when converting back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace NordaVio.Applications.Views
{
	public class CollectionViewSortAlphabeticallyConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return null;
			// The bound value must implement IList. The view sorts its own copy of the order and
			// does not rearrange the source list.
			ListCollectionView view = new ListCollectionView((IList)value);
			view.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
			return view;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			CollectionView view = (CollectionView)value;
			return view.SourceCollection;
		}

	}
}
