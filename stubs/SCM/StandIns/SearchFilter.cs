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
            if (size <= 0)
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
            var method = (Get(condition, "Method")?.ToString() ?? "Equal").ToLowerInvariant();
            var values = expected is string || expected == null ? null : (expected as IEnumerable)?.Cast<object>().ToList();
            if (values != null)
            {
                var contained = values.Any(v => Same(actual, v));
                return method.StartsWith("not") ? !contained : contained;
            }
            switch (method)
            {
                case "notequal":
                case "notequalto":
                    return !Same(actual, expected);
                case "contains":
                case "like":
                    return Text(actual).IndexOf(Text(expected), StringComparison.OrdinalIgnoreCase) >= 0;
                case "startswith":
                    return Text(actual).StartsWith(Text(expected), StringComparison.OrdinalIgnoreCase);
                case "endswith":
                    return Text(actual).EndsWith(Text(expected), StringComparison.OrdinalIgnoreCase);
                case "greaterthan":
                    return Compare(actual, expected) > 0;
                case "greaterthanorequal":
                    return Compare(actual, expected) >= 0;
                case "lessthan":
                    return Compare(actual, expected) < 0;
                case "lessthanorequal":
                    return Compare(actual, expected) <= 0;
                default:
                    return Same(actual, expected);
            }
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
