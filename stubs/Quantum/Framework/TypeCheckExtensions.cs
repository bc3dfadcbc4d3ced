// Stand-in for the maker's framework (Quantum.Framework), which can't be had: checks on a property's type that
// the reflection code calls on System.Type (type.IsDecimal(), type.IsString(), type.GetUnNullableType()).
namespace Quantum.Framework
{
    using global::System;

    public static class TypeCheckExtensions
    {
        /// <summary>Whether the type is decimal or decimal?.</summary>
        public static bool IsDecimal(this Type type)
        {
            return type != null && GetUnNullableType(type) == typeof(decimal);
        }

        /// <summary>Whether the type is string.</summary>
        public static bool IsString(this Type type)
        {
            return type == typeof(string);
        }

        /// <summary>The underlying type of a Nullable&lt;T&gt;; any other type as it is.</summary>
        public static Type GetUnNullableType(this Type type)
        {
            return type == null ? null : Nullable.GetUnderlyingType(type) ?? type;
        }
    }
}
