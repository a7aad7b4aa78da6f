using System;
using System.Collections.Generic;
using System.Linq;

namespace UtilsExtensionsAndHelpers.Extensions
{
    public static class IEnumerableExtensions
    {
        /// <summary>
        /// Copies to a list first, so the source is enumerated once, even if action modifies it.
        /// </summary>
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            items.ToList().ForEach(action);
        }

        /// <summary>
        /// Returns true if specified item is not in this collection.
        /// </summary>
        public static bool DoesntContain<T>(this IEnumerable<T> items, T value)
        {
            return !items.Contains(value);
        }

        /// <summary>
        /// Returns true if specified collection has no items.
        /// </summary>
        public static bool None<T>(this IEnumerable<T> items)
        {
            return !items.Any();
        }

        /// <summary>
        /// Returns true if specified collection has no items matching predicate.
        /// </summary>
        public static bool None<T>(this IEnumerable<T> items, Predicate<T> predicate)
        {
            // Wraps the Predicate so it fits the Func overload of Any.
            return !items.Any(i => predicate(i));
        }
        
        public static string JoinToString<T>(this IEnumerable<T> items, string separator)
        {
            // A null item throws NullReferenceException from ToString.
            return string.Join(separator, items.Select(o => o.ToString()).ToArray());
        }
    }
}
