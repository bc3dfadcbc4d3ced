// Stand-in for the maker's framework (Quantum.FrameWorkCore.Utility), which can't be had: the helpers the
// files call by their class name (Quantum.FrameWorkCore.Utility.Extensions.RemoveNull(...)). They are plain
// static methods here, as the extension forms live in Quantum.Framework (SequenceExtensions,
// ConvertValueExtensions), which every file imports.
namespace Quantum.FrameWorkCore.Utility
{
    using global::System.Collections.Generic;

    public static class Extensions
    {
        /// <summary>The elements of source that are not null.</summary>
        public static IEnumerable<T> RemoveNull<T>(IEnumerable<T> source)
        {
            return global::Quantum.Framework.SequenceExtensions.RemoveNull(source);
        }

        /// <summary>See Quantum.Framework.ConvertValueExtensions.ToConvertValue.</summary>
        public static T ToConvertValue<T>(object model, bool toText = true, int? decimals = null)
        {
            return global::Quantum.Framework.ConvertValueExtensions.ToConvertValue<T>(model, toText, decimals);
        }
    }
}
