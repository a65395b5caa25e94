/*
 * List and comparison helpers: deep copy of cloneable items, and clamping a value into a range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace valrevan.WebCam
{
    public static class Extensions
    {
        public static List<T> Clone<T>(this List<T> listToClone) where T : ICloneable
        {
            return listToClone.Select(item => (T)item.Clone()).ToList();
        }

        /// <summary>
        /// Uses CompareTo, e.g. 15.Clamp(0, 10) gives 10 and (-3).Clamp(0, 10) gives 0.
        /// </summary>
        public static T Clamp<T>(this T value, T minimum, T maximum) where T : IComparable
        {
            if (value.CompareTo(minimum) < 0)
                return minimum;

            if (value.CompareTo(maximum) > 0)
                return maximum;

            return value;
        }
    }
}
