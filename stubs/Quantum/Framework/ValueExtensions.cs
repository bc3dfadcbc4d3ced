// Stand-in for the maker's framework (Quantum.Framework), which can't be had: conversions of single values that
// the application calls as extension methods (GetInt, CTString, ToDecimalOrNull, ToNullableType, IsNotEmpty and
// IsValidJson on text).
namespace Quantum.Framework
{
    using global::System;
    using global::System.Globalization;

    public static class ValueExtensions
    {
        /// <summary>The whole part of the number (0 for null).</summary>
        public static int GetInt(this decimal? value)
        {
            return value.HasValue ? (int)value.Value : 0;
        }

        /// <summary>The whole part of the number.</summary>
        public static int GetInt(this decimal value)
        {
            return (int)value;
        }

        /// <summary>The number itself.</summary>
        public static int GetInt(this int value)
        {
            return value;
        }

        /// <summary>The number (0 for null).</summary>
        public static int GetInt(this int? value)
        {
            return value ?? 0;
        }

        /// <summary>The text read as a whole number (a decimal text is cut to its whole part); 0 when it is none.</summary>
        public static int GetInt(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;
            if (int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                return i;
            return decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? (int)d : 0;
        }

        /// <summary>The number as text, without trailing zeros; null for null.</summary>
        public static string CTString(this decimal? value)
        {
            return value?.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        /// <summary>The text read as a number; null when it is empty or not a number.</summary>
        public static decimal? ToDecimalOrNull(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;
        }

        /// <summary>
        /// The text as a value of <paramref name="type"/> (string, number, date, bool, enum, their nullable forms):
        /// null for an empty text given a nullable or reference type; throws when the text does not read as the type.
        /// </summary>
        public static object ToNullableType(this string value, Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (type == typeof(string) || type == typeof(object))
                return value;
            var underlying = Nullable.GetUnderlyingType(type);
            if (string.IsNullOrEmpty(value))
            {
                if (underlying != null || !type.IsValueType)
                    return null;
                return Activator.CreateInstance(type);
            }
            if (global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableSearcher.TryConvert(value, type, out var result))
                return result;
            throw new FormatException($"'{value}' is not a value of {(underlying ?? type).Name}.");
        }

        /// <summary>Whether the text is a JSON document (object, array or value).</summary>
        public static bool IsValidJson(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            try
            {
                global::Newtonsoft.Json.Linq.JToken.Parse(value);
                return true;
            }
            catch (global::Newtonsoft.Json.JsonReaderException)
            {
                return false;
            }
        }

        /// <summary>Whether the text is neither null nor empty.</summary>
        public static bool IsNotEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
