// Stand-in for the maker's Braroro.Mizar.TC.Libs.Abstractions.Extensions helpers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Mizar.TC.Libs.Abstractions.Extensions
{
    /// <summary>
    /// Date and collection helpers.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Returns the time the given minutes earlier.
        /// </summary>
        public static DateTime SubtractMinutes(this DateTime time, int minutes)
        {
            return time.AddMinutes(-minutes);
        }

        /// <summary>
        /// Runs the action on each item and returns the items.
        /// </summary>
        public static IEnumerable<T> ForEachItem<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }

            return source;
        }

        /// <summary>
        /// Leaves out the null items.
        /// </summary>
        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> source)
            where T : class
        {
            return source.Where(item => item != null);
        }
    }
}
