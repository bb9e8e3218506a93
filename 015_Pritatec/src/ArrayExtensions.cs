using System;

namespace Pritatec.Common
{
    /// <summary>
    /// List-style helpers for arrays.
    /// </summary>
    public static class ArrayExtensions
    {
        /// <summary>
        /// Runs the action on each element, in order.
        /// </summary>
        public static void ForEach<T>(this T[] array, Action<T> action)
        {
            foreach (T item in array)
            {
                action(item);
            }
        }
    }
}
