// Stand-in for the maker's framework (Quantum.Framework), which can't be had: "KEY".R(), "KEY".Resolve(), "KEY".ServiceValue() and "KEY".WithMessage(),
// the text of a resource key on the key itself, for the files that import no Quantum.FrameWorkCore.WebUI (there is no resource text:
// the key is its own text, see C.R). Beside CResourceExtensions.R(this string, params object[]) of WebUI the
// call without arguments binds here (normal form before expanded params), so files with both stay unambiguous.
namespace Quantum.Framework
{
    using global::Quantum.FrameWorkCore.WebUI;

    public static class ResourceExtensions
    {
        public static string R(this string key)
        {
            return C.R(key);
        }

        /// <summary>The text of a resource key (see C.R: the key itself), as "KEY".Resolve().</summary>
        public static string Resolve(this string key)
        {
            return C.R(key);
        }

        /// <summary>The text of a service resource key (see C.R: the key itself).</summary>
        public static string ServiceValue(this string key)
        {
            return C.R(key);
        }

        /// <summary>The message of a resource key (the key itself), formatted with the arguments when there are any.</summary>
        public static string WithMessage(this string key, params object[] args)
        {
            return C.R(key, args);
        }
    }
}
