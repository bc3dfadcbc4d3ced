// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.DynamicSearch
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Reflection;
    using global::System.Text;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

    /// <summary>Writes conditions as MySQL text with escaped literals.</summary>
    internal static class SqlWhereWriter
    {
        internal static string Write(QueryModel model, bool enhanceGroup)
        {
            if (model?.Items == null || model.Items.Count == 0) return string.Empty;
            var parts = new List<string>();
            var groups = new Dictionary<string, List<ConditionItem>>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var item in model.Items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Field)) continue;
                if (string.IsNullOrEmpty(item.OrGroup))
                {
                    var c = Condition(item);
                    if (c != null) parts.Add(c);
                    continue;
                }
                var key = enhanceGroup ? item.OrGroup.Split(',')[0] : item.OrGroup;
                if (!groups.TryGetValue(key, out var list))
                {
                    groups[key] = list = new List<ConditionItem>();
                    order.Add(key);
                }
                list.Add(item);
            }
            foreach (var key in order)
            {
                var items = groups[key];
                List<string> ors;
                if (enhanceGroup)
                {
                    ors = items.GroupBy(i => i.OrGroup)
                        .Select(g => g.Select(Condition).Where(c => c != null).ToList())
                        .Where(l => l.Count > 0)
                        .Select(l => "(" + string.Join(" AND ", l) + ")")
                        .ToList();
                }
                else
                {
                    ors = items.Select(Condition).Where(c => c != null).ToList();
                }
                if (ors.Count > 0) parts.Add("(" + string.Join(" OR ", ors) + ")");
            }
            return string.Join(" AND ", parts);
        }

        private static string Column(ConditionItem item)
        {
            var field = Identifier(QueryableSearcher.FieldName(item.Field));
            // A field written table.COLUMN keeps its table (a joined query needs it), unless a Prefix names one.
            var dot = item.Field.Trim().LastIndexOf('.');
            var prefix = !string.IsNullOrWhiteSpace(item.Prefix) ? item.Prefix.Trim() : dot > 0 ? item.Field.Trim().Substring(0, dot) : null;
            return prefix == null ? field : Identifier(prefix) + "." + field;
        }

        private static string Identifier(string name)
        {
            // Column and alias names are written as given, with anything that is not a name
            // character removed so that a field cannot carry SQL of its own.
            var sb = new StringBuilder();
            foreach (var ch in name ?? string.Empty)
            {
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '$') sb.Append(ch);
            }
            return sb.ToString();
        }

        internal static string Literal(object value)
        {
            value = QueryableSearcher.Plain(value);
            switch (value)
            {
                case null: return "NULL";
                case bool b: return b ? "1" : "0";
                case DateTime dt: return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                case DateTimeOffset dto: return "'" + dto.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                case global::System.Enum e: return Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _: case long _: case ulong _:
                case float _: case double _: case decimal _:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                default:
                    return "'" + Escape(Convert.ToString(value, CultureInfo.InvariantCulture)) + "'";
            }
        }

        internal static string Escape(string s)
        {
            return (s ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }

        private static string LikeText(object value)
        {
            return Escape(Convert.ToString(value, CultureInfo.InvariantCulture)).Replace("%", "\\%").Replace("_", "\\_");
        }

        private static string Condition(ConditionItem item)
        {
            var col = Column(item);
            var kind = QueryableSearcher.Classify(item.Method);
            var value = QueryableSearcher.Plain(item.Value);
            bool isList = QueryableSearcher.IsListValue(value);
            if (isList && (kind == CompareKind.Equal || kind == CompareKind.Contains)) kind = CompareKind.In;
            if (isList && (kind == CompareKind.NotEqual || kind == CompareKind.NotContains)) kind = CompareKind.NotIn;
            switch (kind)
            {
                case CompareKind.Skip: return null;
                case CompareKind.IsNull: return col + " IS NULL";
                case CompareKind.IsNotNull: return col + " IS NOT NULL";
                case CompareKind.NullOrEmpty: return "(" + col + " IS NULL OR " + col + " = '')";
                case CompareKind.In:
                case CompareKind.NotIn:
                    {
                        var values = QueryableSearcher.ToValueList(value);
                        if (values.Count == 0) return kind == CompareKind.In ? "1 = 0" : null;
                        return col + (kind == CompareKind.In ? " IN (" : " NOT IN (") + string.Join(",", values.Select(Literal)) + ")";
                    }
                case CompareKind.Contains: return value == null ? null : col + " LIKE '%" + LikeText(value) + "%'";
                case CompareKind.NotContains: return value == null ? null : col + " NOT LIKE '%" + LikeText(value) + "%'";
                case CompareKind.StartsWith: return value == null ? null : col + " LIKE '" + LikeText(value) + "%'";
                case CompareKind.EndsWith: return value == null ? null : col + " LIKE '%" + LikeText(value) + "'";
                case CompareKind.NotEqual: return value == null ? col + " IS NOT NULL" : col + " <> " + Literal(value);
                case CompareKind.GreaterThan: return value == null ? null : col + " > " + Literal(value);
                case CompareKind.GreaterThanOrEqual: return value == null ? null : col + " >= " + Literal(value);
                case CompareKind.LessThan: return value == null ? null : col + " < " + Literal(value);
                case CompareKind.LessThanOrEqual: return value == null ? null : col + " <= " + Literal(value);
                default: return value == null ? col + " IS NULL" : col + " = " + Literal(value);
            }
        }
    }
}
