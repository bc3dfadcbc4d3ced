// Stand-in for the maker's framework (Quantum.FrameWorkCore.Extension), which can't be had: helpers over sequences,
// declared from their uses in src/.
namespace Quantum.FrameWorkCore.Extension
{
    using global::System.Collections.Generic;
    using global::System.Linq;

    public static class IEnumerable
    {
        /// <summary>Whether the sequence holds the value (false for a null sequence).</summary>
        public static bool Contains<T>(IEnumerable<T> source, T value)
        {
            return source != null && source.Contains(value);
        }
    }
}
