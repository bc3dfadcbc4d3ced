// Stand-in for the maker's framework (Quantum.Framework), which can't be had: the string
// checks that guard clauses use ("x".IsNotNullOrEmpty(), "x".IsNullOrEmpty(), "x".IsNullOrWhiteSpace()).
namespace Quantum.Framework
{
    public static class StringCheckExtensions
    {
        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>Same as <see cref="IsNotNullOrEmpty"/>.</summary>
        public static bool IS_NOT_EMPTY(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
