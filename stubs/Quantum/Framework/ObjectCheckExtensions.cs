// Stand-in for the maker's framework (Quantum.Framework), which can't be had: null checks that the files call
// on any value (order.IsNull(), options.IsNotNull()).
namespace Quantum.Framework
{
    public static class ObjectCheckExtensions
    {
        /// <summary>Whether the value is null.</summary>
        public static bool IsNull(this object value)
        {
            return value == null;
        }

        /// <summary>Whether the value is not null.</summary>
        public static bool IsNotNull(this object value)
        {
            return value != null;
        }
    }
}
