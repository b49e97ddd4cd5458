// Stand-in for the host API (VisualComponents.UX.Shared): collection extension methods the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace VisualComponents.UX.Shared
{
    public static class CollectionExtensions
    {
        /// <summary>Runs <paramref name="action"/> on every item, in order.</summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }

        /// <summary>A new ObservableCollection holding the items.</summary>
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> items)
        {
            return new ObservableCollection<T>(items);
        }
    }
}
