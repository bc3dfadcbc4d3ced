// Stand-in for the maker's framework (Quantum.FrameWorkCore.Utility), which can't be had: string helpers
// that src/ uses to put text into SQL it builds (values inside quotes, and identifiers).
namespace Quantum.FrameWorkCore.Utility
{
    using global::System.Text;

    public static class StringUtil
    {
        /// <summary>
        /// Makes a value safe inside a single-quoted SQL string: ' is doubled and \ is doubled (MySQL reads
        /// backslash escapes). Null stays null.
        /// </summary>
        public static string ReplaceSQLInject(this string value)
        {
            if (value == null)
                return null;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Keeps only what an SQL identifier may hold (letters, digits, _, . and $); everything else, such as
        /// quotes, spaces, semicolons and comment marks, is dropped. Null stays null.
        /// </summary>
        public static string ReplaceSpecialCharacter(this string value)
        {
            if (value == null)
                return null;
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '.' || ch == '$')
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        public static bool IsNotNullOrWhiteSpace(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }
    }
}
