// Stand-in for the maker's framework (Quantum.FrameWorkCore.Utility), which can't be had: lenient conversions.
namespace Quantum.FrameWorkCore.Utility
{
    using global::System;
    using global::System.Globalization;

    public static class DataConver
    {
        /// <summary>The value as an int: numbers are truncated toward zero; null, blank or unreadable text gives 0.</summary>
        public static int GetInt(object value)
        {
            switch (value)
            {
                case null:
                    return 0;
                case int i:
                    return i;
                case decimal m:
                    return (int)decimal.Truncate(m);
                case IConvertible c when !(value is string):
                    try { return Convert.ToInt32(Math.Truncate(c.ToDouble(CultureInfo.InvariantCulture))); }
                    catch (OverflowException) { return 0; }
            }
            var s = value.ToString().Trim();
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                return n;
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d >= int.MinValue && d <= int.MaxValue)
                return (int)decimal.Truncate(d);
            return 0;
        }
    }
}
