/*
 * Small extension helpers: ordinal case-insensitive string equality, a null sequence treated as
 * empty, and insertion into a list already sorted by a comparer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorreDor.Helpers.Extensions
{
    public static class Extensions
    {
        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// Inserts before the first item that sorts after the new one.
        /// </summary>
        public static void AddSorted<T>(this IList<T> list, T item, IComparer<T> comparer)
        {
            int index = 0;
            // Skips every item that compares less than or equal, so equal items keep arrival
            // order: adding 5 to [1,5,7] inserts at index 2.
            while (index < list.Count && comparer.Compare(list[index], item) <= 0)
            {
                index++;
            }
            list.Insert(index, item);
        }
    }
}
