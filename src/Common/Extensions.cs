/*
 * Two generic helpers. One sorts an ObservableCollection in place by a sequence of Move calls, so
 * observers see individual moves instead of a rebuilt list. The other runs an action on each item
 * of any sequence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace wellevia.Extensions
{
    internal static class Extensions
    {
        /// <summary>
        /// Sorts a copy, then moves each item to slot i. For example, [c,a,b] sorts to [a,b,c].
        /// Step 0 moves a from 1 to 0, giving [a,c,b]. Step 1 moves b from 2 to 1, giving [a,b,c].
        /// </summary>
        internal static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison)
        {
            var sortableList = new List<T>(collection);
            sortableList.Sort(comparison);

            for (var i = 0; i < sortableList.Count; i++)
            {
                collection.Move(collection.IndexOf(sortableList[i]), i);
            }
        }

        internal static void ForEach<T>(this IEnumerable<T> enumerable, Action<T > action)
        {
            foreach(var item in enumerable)
            {
                action.Invoke(item);
            }
        }
    }
}
