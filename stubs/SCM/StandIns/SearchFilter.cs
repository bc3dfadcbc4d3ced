// Part of the stand-ins for the other systems of the suite: applies the framework's dynamic search
// (SearchParameters: QueryModel.Items of Field, Method, Value, OrGroup; PageInfo) to the lists the stand-ins
// keep, as the real services do in their databases. Read by reflection, so any search object of that shape
// works.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SCM.StandIns
{
    public static class SearchFilter
    {
        public static List<T> Apply<T>(IEnumerable<T> source, object searchParameters)
        {
            var rows = (source ?? Enumerable.Empty<T>()).Where(r => r != null).ToList();
            if (searchParameters == null)
                return rows;
            var queryModel = Get(searchParameters, "QueryModel");
            var items = (Get(queryModel, "Items") as IEnumerable)?.Cast<object>().Where(i => i != null).ToList() ?? new List<object>();
            if (items.Count > 0)
            {
                var plain = items.Where(i => string.IsNullOrEmpty(Get(i, "OrGroup") as string)).ToList();
                var groups = items.Where(i => !string.IsNullOrEmpty(Get(i, "OrGroup") as string))
                                  .GroupBy(i => (string)Get(i, "OrGroup")).ToList();
                rows = rows.Where(r => plain.All(c => Matches(r, c)) && groups.All(g => g.Any(c => Matches(r, c)))).ToList();
            }
            return Page(rows, Get(searchParameters, "PageInfo"));
        }

        private static List<T> Page<T>(List<T> rows, object pageInfo)
        {
            if (pageInfo == null)
                return rows;
            var size = ToInt(Get(pageInfo, "PageSize"));
            var index = ToInt(Get(pageInfo, "CurrentPage") ?? Get(pageInfo, "PageIndex"));
            Set(pageInfo, "TotalCount", rows.Count);
            if (size <= 0 || Get(pageInfo, "IsPaging") is bool paging && !paging)
                return rows;
            if (index <= 0)
                index = 1;
            return rows.Skip((index - 1) * size).Take(size).ToList();
        }

        private static bool Matches(object row, object condition)
        {
            var field = Get(condition, "Field") as string;
            if (string.IsNullOrEmpty(field))
                return true;
            var prop = row.GetType().GetProperty(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null)
                return true;
            var actual = prop.GetValue(row);
            var expected = Get(condition, "Value");
            // The framework names one operation many ways (Equal, EQ, EqualTo, NOT_IN, NotIn, UnIn, ...):
            // compare by the words in the name.
            var method = (Get(condition, "Method")?.ToString() ?? "Equal").Replace("_", string.Empty).ToLowerInvariant();
            var negated = method.StartsWith("not") || method.StartsWith("no") || method.StartsWith("un") || method.StartsWith("cnnot")
                          || method == "neq" || method.StartsWith("exclude") || method == "but";
            bool result;
            var values = expected is string || expected == null ? null : (expected as IEnumerable)?.Cast<object>().ToList();
            if (method.Contains("isnotnull"))
                return !string.IsNullOrEmpty(Text(actual));
            if (method.Contains("isnull") || method.Contains("ifnull") || method.Contains("emptystring"))
                result = string.IsNullOrEmpty(Text(actual));
            else if (values != null)
                result = values.Any(v => Same(actual, v));
            else if (method.Contains("greater") || method.Contains("great") || method == "gt" || method == "gte")
                result = method.Contains("equal") || method == "gte" ? Compare(actual, expected) >= 0 : Compare(actual, expected) > 0;
            else if (method.Contains("less") || method == "lt" || method == "lte")
                result = method.Contains("equal") || method == "lte" ? Compare(actual, expected) <= 0 : Compare(actual, expected) < 0;
            else if (method.Contains("leftlike") || method.Contains("startwith"))
                result = Text(actual).StartsWith(Text(expected), StringComparison.OrdinalIgnoreCase);
            else if (method.Contains("rightlike") || method.Contains("endwith"))
                result = Text(actual).EndsWith(Text(expected), StringComparison.OrdinalIgnoreCase);
            else if (method.Contains("like") || method.Contains("contain") || method.Contains("includ") || method.Contains("instr") || method.Contains("within"))
                result = Text(actual).IndexOf(Text(expected), StringComparison.OrdinalIgnoreCase) >= 0;
            else
                result = Same(actual, expected);
            return negated ? !result : result;
        }

        private static bool Same(object a, object b)
        {
            return string.Equals(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
        }

        private static int Compare(object a, object b)
        {
            if (decimal.TryParse(Text(a), NumberStyles.Any, CultureInfo.InvariantCulture, out var x)
                && decimal.TryParse(Text(b), NumberStyles.Any, CultureInfo.InvariantCulture, out var y))
                return x.CompareTo(y);
            if (a is DateTime da && DateTime.TryParse(Text(b), CultureInfo.InvariantCulture, DateTimeStyles.None, out var db))
                return da.CompareTo(db);
            return string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string Text(object o)
        {
            return o == null ? string.Empty : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        private static int ToInt(object o)
        {
            return o == null ? 0 : int.TryParse(Text(o), out var i) ? i : 0;
        }

        private static object Get(object o, string name)
        {
            if (o == null)
                return null;
            var p = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null)
                return p.GetValue(o);
            var f = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            return f?.GetValue(o);
        }

        private static void Set(object o, string name, int value)
        {
            var p = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanWrite)
                p.SetValue(o, ObjectCopy.ConvertTo(value, p.PropertyType));
        }
    }
}
