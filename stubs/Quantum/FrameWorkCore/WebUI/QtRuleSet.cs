// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI), which can't be had: turns the rows of
// a filter rule (RuleSetValue) into a SQL condition. Values are quoted as SQL strings (' doubled).
namespace Quantum.FrameWorkCore.WebUI
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;

    public static class QtRuleSet
    {
        /// <summary>
        /// The SQL condition of the rule rows, in SortId order: each row is "field op value", joined to the
        /// row before by its Logic (AND when blank); following rows of the same non-blank Group are bracketed.
        /// <paramref name="fieldNameMap"/> (optional) renames fields; <paramref name="tableAlias"/> (optional)
        /// is put before fields that name no table. No rows give an empty condition.
        /// </summary>
        public static StringBuilder BuildSqlWhereByRule(this IEnumerable<RuleSetValue> rules, IDictionary<string, string> fieldNameMap = null, string tableAlias = null)
        {
            var sb = new StringBuilder();
            if (rules == null)
                return sb;
            var rows = rules.Where(r => r != null && !string.IsNullOrWhiteSpace(r.FiledValue)).OrderBy(r => r.SortId).ToList();
            string openGroup = null;
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var group = string.IsNullOrWhiteSpace(row.Group) ? null : row.Group.Trim();
                if (sb.Length > 0)
                {
                    if (openGroup != null && openGroup != group)
                    {
                        sb.Append(')');
                        openGroup = null;
                    }
                    sb.Append(IsOr(row.Logic) ? " OR " : " AND ");
                }
                if (group != null && openGroup != group)
                {
                    var next = i + 1 < rows.Count ? rows[i + 1] : null;
                    var nextGroup = next == null || string.IsNullOrWhiteSpace(next.Group) ? null : next.Group.Trim();
                    if (nextGroup == group)
                    {
                        sb.Append('(');
                        openGroup = group;
                    }
                }
                var field = row.IsIgnoreParseField ? row.FiledValue.Trim() : FieldName(row.FiledValue, fieldNameMap, tableAlias);
                sb.Append(Condition(field, row.Method != null ? row.Method.ToString() : row.Op, row.Val, row.Value2));
            }
            if (openGroup != null)
                sb.Append(')');
            return sb;
        }

        /// <summary>Same as <see cref="BuildSqlWhereByRule"/>; the condition is meant to run on the warehouse database.</summary>
        public static StringBuilder BuildSqlWhereByRuleForDB(this IEnumerable<RuleSetValue> rules, IDictionary<string, string> fieldNameMap = null)
        {
            return BuildSqlWhereByRule(rules, fieldNameMap, null);
        }

        private static bool IsOr(string logic)
        {
            return !string.IsNullOrWhiteSpace(logic) && (logic.Trim().Equals("OR", StringComparison.OrdinalIgnoreCase) || logic.Trim() == "||");
        }

        private static string FieldName(string field, IDictionary<string, string> map, string alias)
        {
            var name = field.Trim();
            if (map != null && map.TryGetValue(name, out var mapped) && !string.IsNullOrWhiteSpace(mapped))
                name = mapped;
            if (!string.IsNullOrEmpty(alias) && !name.Contains("."))
                name = alias + "." + name;
            return name;
        }

        private static string Quote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        private static string LikeQuote(string value)
        {
            var escaped = (value ?? string.Empty).Replace("'", "''").Replace("%", "\\%").Replace("_", "\\_");
            return "'%" + escaped + "%'";
        }

        private static string InList(string value)
        {
            var items = (value ?? string.Empty).Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim()).Where(v => v.Length > 0).Select(Quote).ToList();
            return items.Count == 0 ? "('')" : "(" + string.Join(",", items) + ")";
        }

        private static string Condition(string field, string op, string value, string value2 = null)
        {
            switch ((op ?? "==").Trim().ToUpperInvariant())
            {
                case "<>":
                case "NOTEQUAL":
                case "!=":
                case "NE":
                    return value == null ? field + " IS NOT NULL" : "(" + field + " <> " + Quote(value) + " OR " + field + " IS NULL)";
                case ">":
                case "GREATERTHAN":
                case "GT":
                    return field + " > " + Quote(value);
                case "<":
                case "LESSTHAN":
                case "LT":
                    return field + " < " + Quote(value);
                case "≥":
                case ">=":
                case "GREATERTHANOREQUAL":
                case "GE":
                    return field + " >= " + Quote(value);
                case "≤":
                case "<=":
                case "LESSTHANOREQUAL":
                case "LE":
                    return field + " <= " + Quote(value);
                case "⊂":
                case "LIKE":
                case "CONTAINS":
                case "CN":
                    return field + " LIKE " + LikeQuote(value);
                case "⊄":
                case "NOTLIKE":
                case "NOTCONTAINS":
                case "NC":
                    return "(" + field + " NOT LIKE " + LikeQuote(value) + " OR " + field + " IS NULL)";
                case "IN":
                    return field + " IN " + InList(value);
                case "NOTIN":
                case "NI":
                    return "(" + field + " NOT IN " + InList(value) + " OR " + field + " IS NULL)";
                case "BETWEEN":
                case "BT":
                    return field + " BETWEEN " + Quote(value) + " AND " + Quote(value2);
                default:
                    return value == null ? field + " IS NULL" : field + " = " + Quote(value);
            }
        }
    }
}
