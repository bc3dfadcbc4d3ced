// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI), which can't be had: the resource
// lookup and the shared constants that src/ reads. There are no resource texts: a key is its own text.
namespace Quantum.FrameWorkCore.WebUI
{
    using global::System.Globalization;

    /// <summary>Resource lookup and formatting on a string: "KEY".R(), C.R("{0} ...").Fmt(a).</summary>
    public static class CResourceExtensions
    {
        /// <summary>The text of a resource key (the key itself; see <see cref="C.R(string)"/>).</summary>
        public static string GetI18nValue(this string key)
        {
            return C.R(key);
        }

        /// <summary>string.Format of the text with the arguments.</summary>
        public static string Fmt(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>string.Format of the text with the arguments.</summary>
        public static string FormatTo(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>string.Format of the text with the arguments.</summary>
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        public static string R(this string key, params object[] args)
        {
            return C.R(key, args);
        }
    }
}
