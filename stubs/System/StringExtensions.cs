// Stand-in for the maker's framework string helpers (public static class System.StringExtensions), which can't
// be had: the checks that src/ calls on it by name (`using StringHelper = System.StringExtensions;`).
namespace System
{
    public static class StringExtensions
    {
        /// <summary>Whether the text has at least one character.</summary>
        public static bool IsNotNullOrEmpty(string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
