// Stand-in for the maker's framework (Quantum.Business), which can't be had: declared from its uses in src/.
namespace Quantum.Business
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

    internal static class MemoryCondition
    {
        private static bool TryRead(object item, string field, out object value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(field)) return false;
            var name = field.Trim();
            int dot = name.LastIndexOf('.');
            if (dot >= 0) name = name.Substring(dot + 1);
            if (item is IDictionary<string, object> dict)
            {
                foreach (var kv in dict)
                {
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        value = kv.Value;
                        return true;
                    }
                }
                return false;
            }
            if (item is IDictionary plain)
            {
                foreach (DictionaryEntry kv in plain)
                {
                    if (string.Equals(Convert.ToString(kv.Key, CultureInfo.InvariantCulture), name, StringComparison.OrdinalIgnoreCase))
                    {
                        value = kv.Value;
                        return true;
                    }
                }
                return false;
            }
            var prop = item.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null) return false;
            value = prop.GetValue(item);
            return true;
        }

        internal static bool Test(object item, ConditionItem c)
        {
            // A field the object does not have fails the condition.
            if (!TryRead(item, c.Field, out var actual)) return false;
            actual = QueryableSearcher.Plain(actual);
            string kind = QueryableSearcher.Classify(c.Method).ToString();
            var expected = QueryableSearcher.Plain(c.Value);
            bool isList = expected is IEnumerable && !(expected is string);
            if (isList && (kind == "Equal" || kind == "Contains")) kind = "In";
            if (isList && (kind == "NotEqual" || kind == "NotContains")) kind = "NotIn";
            switch (kind)
            {
                case "Skip": return true;
                case "IsNull": return actual == null;
                case "IsNotNull": return actual != null;
                case "NullOrEmpty": return actual == null || (actual is string s0 && s0.Length == 0);
                case "In":
                case "NotIn":
                    {
                        var values = expected is string es ? es.Split(',').Select(x => (object)x.Trim()) : ((IEnumerable)expected ?? new object[0]).Cast<object>().Select(QueryableSearcher.Plain);
                        bool found = values.Any(v => Compare(actual, v) == 0);
                        return kind == "In" ? found : !found;
                    }
                case "Contains":
                case "NotContains":
                case "StartsWith":
                case "EndsWith":
                    {
                        if (expected == null) return true;
                        var a = Convert.ToString(actual, CultureInfo.InvariantCulture);
                        var e = Convert.ToString(expected, CultureInfo.InvariantCulture);
                        if (a == null) return kind == "NotContains";
                        bool r = kind == "StartsWith" ? a.StartsWith(e, StringComparison.OrdinalIgnoreCase)
                            : kind == "EndsWith" ? a.EndsWith(e, StringComparison.OrdinalIgnoreCase)
                            : a.IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0;
                        return kind == "NotContains" ? !r : r;
                    }
                default:
                    {
                        if (expected == null)
                        {
                            if (kind == "Equal") return actual == null;
                            if (kind == "NotEqual") return actual != null;
                            return true;
                        }
                        if (actual == null) return kind == "NotEqual";
                        int cmp = Compare(actual, expected);
                        switch (kind)
                        {
                            case "NotEqual": return cmp != 0;
                            case "GreaterThan": return cmp > 0;
                            case "GreaterThanOrEqual": return cmp >= 0;
                            case "LessThan": return cmp < 0;
                            case "LessThanOrEqual": return cmp <= 0;
                            default: return cmp == 0;
                        }
                    }
            }
        }

        /// <summary>Compares as numbers, dates, or text without case, whichever both values read as.</summary>
        private static int Compare(object a, object b)
        {
            if (a == null && b == null) return 0;
            if (a == null) return -1;
            if (b == null) return 1;
            if (TryNumber(a, out var da) && TryNumber(b, out var db)) return da.CompareTo(db);
            if (TryDate(a, out var ta) && TryDate(b, out var tb)) return ta.CompareTo(tb);
            return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryNumber(object o, out decimal d)
        {
            d = 0;
            switch (o)
            {
                case string s: return decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out d);
                case bool _: return false;
                case global::System.Enum e: d = Convert.ToDecimal(Convert.ToInt64(e, CultureInfo.InvariantCulture)); return true;
                case IConvertible c when o is sbyte || o is byte || o is short || o is ushort || o is int || o is uint || o is long || o is ulong || o is float || o is double || o is decimal:
                    d = Convert.ToDecimal(c, CultureInfo.InvariantCulture); return true;
                default: return false;
            }
        }

        private static bool TryDate(object o, out DateTime t)
        {
            t = default(DateTime);
            if (o is DateTime dt) { t = dt; return true; }
            if (o is DateTimeOffset dto) { t = dto.DateTime; return true; }
            return o is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out t);
        }
    }
}
