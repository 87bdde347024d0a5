using System.Collections.Generic;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
    /// <summary>
    /// The sequence helpers that the enhancer uses, written without LINQ.
    /// </summary>
    internal static class EnumerableHelper
    {
        public delegate TResult Func<T, TResult>(T arg);

        /// <summary>
        /// True when some element matches; stops at the first match.
        /// </summary>
        public static bool Any<T>(IEnumerable<T> source, Func<T, bool> predicate)
        {
            foreach (T item in source)
            {
                if (predicate(item))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
