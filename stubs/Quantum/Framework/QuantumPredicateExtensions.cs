// Stand-in for the maker's framework (Quantum.Framework), which can't be had: membership and code-equality
// tests that src/ calls as extensions.
namespace Quantum.Framework
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;

    public static class QuantumPredicateExtensions
    {
        /// <summary>Whether <paramref name="value"/> is one of <paramref name="values"/> (false when there are none).</summary>
        public static bool QuantumPredicate<T>(this T value, IEnumerable<T> values)
        {
            return values != null && values.Contains(value);
        }

        /// <summary>Whether two codes are the same, ignoring case (two nulls are the same; null is not "").</summary>
        public static bool EqualsEx(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
