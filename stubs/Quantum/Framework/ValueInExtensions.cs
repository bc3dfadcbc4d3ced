// Stand-in for the maker's framework (Quantum.Framework), which can't be had: value.In(a, b, c), whether a value
// is one of the given ones.
namespace Quantum.Framework
{
    using global::System.Collections.Generic;
    using global::System.Linq;

    public static class ValueInExtensions
    {
        /// <summary>Whether value equals one of values (false when there are none).</summary>
        public static bool In<T>(this T value, params T[] values)
        {
            return values != null && values.Contains(value, EqualityComparer<T>.Default);
        }
    }
}
