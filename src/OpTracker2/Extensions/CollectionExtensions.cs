/*
 * Extensions on ObservableCollection that act on or reorder the items in place, so bindings to the
 * same collection stay attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace OpTracker2.Extensions
{
    public static class CollectionExtensions
    {
        public static void ForEach<T>(this ObservableCollection<T> collection, Action<T> action)
        {
            // Iterating a copy lets the action add or remove items without breaking the loop.
            foreach (T item in collection.ToList())
            {
                action(item);
            }
        }

        /// <summary>
        /// Sorts in place by moving the items, so bound lists show the new order.
        /// </summary>
        public static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison, bool ascending)
        {
            List<T> sorted = collection.OrderBy(x => x, Comparer<T>.Create(comparison)).ToList();
            if (!ascending)
            {
                sorted.Reverse();
            }
            for (int i = 0; i < sorted.Count; i++)
            {
                // Items before i are already placed, so [3,1,2] ascending moves 1 to index 0, then
                // 2 to index 1.
                collection.Move(collection.IndexOf(sorted[i]), i);
            }
        }
    }
}
