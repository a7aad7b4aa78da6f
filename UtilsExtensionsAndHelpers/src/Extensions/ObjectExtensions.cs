/*
 * Extension methods for negated equality and inclusive range tests on the numeric types and
 * DateTime; for ordered values IsOutside is exactly the complement of IsBetween.
 */
using System;

namespace UtilsExtensionsAndHelpers.Extensions {

    public static class ObjectExtensions {
        /// <summary>
        /// obj must not be null, since Equals is called on it; a null objToCompareTwo is simply
        /// passed to Equals.
        /// </summary>
        public static bool DoesntEqual(this object obj, object objToCompareTwo) { return (obj.Equals(objToCompareTwo) == false); }

        /// <summary>
        /// Both bounds are inclusive, so 5.0 lies between 1.0 and 5.0; with start above end nothing
        /// passes, and NaN fails every comparison, so IsBetween and IsOutside are both false for
        /// it.
        /// </summary>
        public static bool IsBetween(this double obj, double start, double end) { return (obj >= start && obj <= end); }
        
        public static bool IsBetween(this float obj, float start, float end) { return (obj >= start && obj <= end); }

        public static bool IsBetween(this int obj, int start, int end) { return (obj >= start && obj <= end); }

        public static bool IsBetween(this short obj, short start, short end) { return (obj >= start && obj <= end); }
        
        public static bool IsBetween(this long obj, long start, long end) { return (obj >= start && obj <= end); }
        
        public static bool IsBetween(this byte obj, byte start, byte end) { return (obj >= start && obj <= end); }
        
        public static bool IsBetween(this decimal obj, decimal start, decimal end) { return (obj >= start && obj <= end); }

        public static bool IsBetween(this DateTime obj, DateTime start, DateTime end) { return (obj >= start && obj <= end); }

        /// <summary>
        /// Only values strictly below start or above end count, so the bounds are inside; with
        /// start above end every non-NaN value is outside.
        /// </summary>
        public static bool IsOutside(this double obj, double start, double end) { return obj < start || obj > end; }

        public static bool IsOutside(this float obj, float start, float end) { return obj < start || obj > end; }

        public static bool IsOutside(this int obj, int start, int end) { return obj < start || obj > end; }

        public static bool IsOutside(this short obj, short start, short end) { return obj < start || obj > end; }
        
        public static bool IsOutside(this long obj, long start, long end) { return obj < start || obj > end; }
        
        public static bool IsOutside(this byte obj, byte start, byte end) { return obj < start || obj > end; }

        public static bool IsOutside(this decimal obj, decimal start, decimal end) { return obj < start || obj > end; }

        public static bool IsOutside(this DateTime obj, DateTime start, DateTime end) { return obj < start || obj > end; }
    }
}
