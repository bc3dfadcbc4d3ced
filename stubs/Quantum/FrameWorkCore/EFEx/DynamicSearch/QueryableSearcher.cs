// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx.DynamicSearch
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Linq.Expressions;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

    public static class QueryableSearcher
    {
        private static readonly Dictionary<string, CompareKind> Kinds = BuildKinds();

        private static Dictionary<string, CompareKind> BuildKinds()
        {
            var d = new Dictionary<string, CompareKind>(StringComparer.Ordinal);
            void Add(CompareKind k, params string[] names)
            {
                foreach (var n in names) d[n] = k;
            }
            Add(CompareKind.Equal, "EQUAL", "Eq", "Equal", "Equals", "EqualTo", "EQ", "EqualSensitive", "EqualsTo",
                "EqualForString", "EQUALS", "equal", "eq", "and", "Item");
            Add(CompareKind.NotEqual, "NotEqual", "NEQ", "NotEq", "NotEqualTo", "NOT_EQUAL", "NotEquals", "Neq", "Unequal", "But");
            Add(CompareKind.GreaterThan, "GreaterThan", "GreatThan", "Gt", "GT", "GREATERTHAN", "Greaterthan", "Greater", "Great",
                "大于", "GreaterThen",
                // The one caller (InvMoveServiceNew.GeneratePicks) filters the stock with some available quantity by it: AVAILABLE_QTY, 0.
                "AtLeastOneForCheck");
            Add(CompareKind.GreaterThanOrEqual, "GREATERTHANOREQUAL", "GreaterThanOrEqual", "GreaterThanEqual", "GreaterThanOrEqualTo",
                "GreatThanOrEqual", "GTE", "Gte", "GtEq", "GreaterOrEqual", "GreaterThanEquals", "GreaterThanAndEqual", "GreaterEqual",
                "GreaterThanContainValue");
            Add(CompareKind.LessThan, "LESSTHAN", "LessThan", "LT", "Lt", "Less");
            Add(CompareKind.LessThanOrEqual, "LessThanOrEqual", "LessThanOrEqualTo", "LESSTHANOREQUAL", "LTE", "LessThanEquals",
                "LessThanAndEqual", "LessThanEqual", "LessEqual", "LessThanContainValue");
            // LeftLike is "like '%v%'" in the code's own SQL writer (SearchParametersExtension).
            Add(CompareKind.Contains, "Contains", "CONTAINS", "Contain", "Like", "LIKE", "LeftLike", "ContainsKeywords", "STRICT_CONTAIN",
                "INCLUDE", "Include", "Includes", "IncludeAll", "ContainsProperty", "EqualForContains", "InStr");
            Add(CompareKind.NotContains, "NotContains", "NoContains", "NoContain", "NOT_INCLUDE", "NotLeftLike");
            Add(CompareKind.StartsWith, "StartWith", "StartsWith", "RightLike", "INCLUDE_LEFT");
            Add(CompareKind.EndsWith, "EndWith", "INCLUDE_RIGHT");
            Add(CompareKind.In, "IN", "In", "In_String", "InList", "StdIn", "InCollection", "InSelect", "IsIn", "ContainsIn",
                "InStringCollection", "InArray", "CnIn", "List_IN", "InEq", "ContainsIN", "in_array", "InclusiveContainedIn", "Included",
                "IncludedIn", "Within", "InValues", "in_", "StringIn", "INARRAY", "ContainsList", "InWithArray", "CollectionContains",
                "Inside", "ExistIn", "Arr", "in1", "指定数据", "ForeachIn", "Any", "IncludeAny", "Contained", "ContainedIn",
                "EqualToList", "ArrayEqualTo");
            Add(CompareKind.NotIn, "NotIn", "NOTIN", "NOT_IN", "UnIn", "CnNotIn", "StdNotIn", "NotInStringCollection",
                "NotCollectionContains", "Exclude", "NotForeachIn", "Not_In", "Out", "NotContained");
            Add(CompareKind.IsNull, "IsNull", "ISNULL", "Null", "IfNull");
            Add(CompareKind.IsNotNull, "IsNotNull");
            Add(CompareKind.NullOrEmpty, "EmptyString");
            Add(CompareKind.Skip, "None");
            return d;
        }

        public static CompareKind Classify(QueryMethod method)
        {
            return Kinds.TryGetValue(method.ToString(), out var kind) ? kind : CompareKind.Equal;
        }

        /// <summary>
        /// A value read from JSON as the plain value: a System.Text.Json element becomes text,
        /// number, bool, null or a list; a Newtonsoft JValue its value.
        /// </summary>
        internal static object Plain(object value)
        {
            if (value is global::System.Text.Json.JsonElement el)
            {
                switch (el.ValueKind)
                {
                    case global::System.Text.Json.JsonValueKind.String: return el.GetString();
                    case global::System.Text.Json.JsonValueKind.Number: return el.TryGetInt64(out var l) ? (object)l : el.GetDecimal();
                    case global::System.Text.Json.JsonValueKind.True: return true;
                    case global::System.Text.Json.JsonValueKind.False: return false;
                    case global::System.Text.Json.JsonValueKind.Array: return el.EnumerateArray().Select(x => Plain(x)).ToList();
                    case global::System.Text.Json.JsonValueKind.Null:
                    case global::System.Text.Json.JsonValueKind.Undefined: return null;
                    default: return el.GetRawText();
                }
            }
            if (value is global::Newtonsoft.Json.Linq.JValue jv)
            {
                return jv.Value;
            }
            return value;
        }

        internal static bool IsListValue(object value)
        {
            value = Plain(value);
            return value is IEnumerable && !(value is string);
        }

        /// <summary>The values of an IN-like condition: a collection, or a comma-separated string.</summary>
        internal static List<object> ToValueList(object value)
        {
            value = Plain(value);
            var list = new List<object>();
            if (value == null)
            {
                return list;
            }
            if (value is string s)
            {
                list.AddRange(s.Split(',').Select(x => (object)x.Trim()).Where(x => ((string)x).Length > 0));
                return list;
            }
            if (value is IEnumerable e)
            {
                foreach (var item in e) list.Add(Plain(item));
                return list;
            }
            list.Add(value);
            return list;
        }

        internal static string FieldName(string field)
        {
            if (string.IsNullOrWhiteSpace(field)) return null;
            field = field.Trim().Trim('`', '"', '[', ']');
            int dot = field.LastIndexOf('.');
            return dot >= 0 ? field.Substring(dot + 1).Trim('`', '"', '[', ']') : field;
        }

        internal static PropertyInfo FindProperty(Type type, string field)
        {
            var name = FieldName(field);
            if (name == null) return null;
            return type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
                ?? type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }

        internal static Expression<Func<T, bool>> BuildPredicate<T>(QueryModel queryModel, string prefix)
        {
            if (queryModel?.Items == null || queryModel.Items.Count == 0)
            {
                return null;
            }
            var param = Expression.Parameter(typeof(T), "x");
            Expression all = null;
            // An OrGroup "A,B" belongs to the outer group A and, inside it, to the AND-group "A,B" (as
            // SearchParameters.GetSqlWhereEnhanceGroup writes it); the conditions of a plain OrGroup are each
            // their own AND-group, so they are joined with OR.
            var groups = new Dictionary<string, Dictionary<string, Expression>>(StringComparer.Ordinal);
            var groupOrder = new List<string>();
            var index = 0;
            foreach (var item in queryModel.Items)
            {
                if (item == null) continue;
                if (!string.IsNullOrEmpty(prefix) && !string.IsNullOrEmpty(item.Prefix)
                    && !string.Equals(prefix, item.Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var prop = FindProperty(typeof(T), item.Field);
                if (prop == null) continue;
                var body = BuildCondition(param, prop, item);
                if (body == null) continue;
                if (string.IsNullOrEmpty(item.OrGroup))
                {
                    all = all == null ? body : Expression.AndAlso(all, body);
                }
                else
                {
                    var outer = item.OrGroup.Split(',')[0];
                    var inner = item.OrGroup.Contains(',') ? item.OrGroup : item.OrGroup + "#" + index++;
                    if (!groups.TryGetValue(outer, out var g))
                    {
                        groups[outer] = g = new Dictionary<string, Expression>(StringComparer.Ordinal);
                        groupOrder.Add(outer);
                    }
                    g[inner] = g.TryGetValue(inner, out var and) ? Expression.AndAlso(and, body) : body;
                }
            }
            foreach (var key in groupOrder)
            {
                var or = groups[key].Values.Aggregate(Expression.OrElse);
                all = all == null ? or : Expression.AndAlso(all, or);
            }
            return all == null ? null : Expression.Lambda<Func<T, bool>>(all, param);
        }

        private static Expression Holder(object value, Type type)
        {
            var holderType = typeof(ValueHolder<>).MakeGenericType(type);
            var holder = Activator.CreateInstance(holderType, value);
            return Expression.Property(Expression.Constant(holder), "Value");
        }

        private static Expression BuildCondition(ParameterExpression param, PropertyInfo prop, ConditionItem item)
        {
            Expression member = Expression.Property(param, prop);
            Type propType = prop.PropertyType;
            Type baseType = Nullable.GetUnderlyingType(propType) ?? propType;
            bool canBeNull = !propType.IsValueType || Nullable.GetUnderlyingType(propType) != null;
            var kind = Classify(item.Method);
            var value = Plain(item.Value);

            // A contains-like or equal-like method given a collection is an IN.
            if (IsListValue(value) && (kind == CompareKind.Equal || kind == CompareKind.Contains))
            {
                kind = CompareKind.In;
            }
            else if (IsListValue(value) && (kind == CompareKind.NotEqual || kind == CompareKind.NotContains))
            {
                kind = CompareKind.NotIn;
            }

            switch (kind)
            {
                case CompareKind.Skip:
                    return null;
                case CompareKind.IsNull:
                    return canBeNull ? Expression.Equal(member, Expression.Constant(null, propType)) : (Expression)Expression.Constant(false);
                case CompareKind.IsNotNull:
                    return canBeNull ? Expression.NotEqual(member, Expression.Constant(null, propType)) : (Expression)Expression.Constant(true);
                case CompareKind.NullOrEmpty:
                    if (propType == typeof(string))
                    {
                        return Expression.OrElse(Expression.Equal(member, Expression.Constant(null, typeof(string))),
                            Expression.Equal(member, Expression.Constant(string.Empty)));
                    }
                    return canBeNull ? Expression.Equal(member, Expression.Constant(null, propType)) : (Expression)Expression.Constant(false);
                case CompareKind.In:
                case CompareKind.NotIn:
                    {
                        var values = ToValueList(value);
                        var listType = typeof(List<>).MakeGenericType(propType);
                        var typed = (IList)Activator.CreateInstance(listType);
                        foreach (var v in values)
                        {
                            if (TryConvert(v, propType, out var cv)) typed.Add(cv);
                        }
                        var contains = typeof(Enumerable).GetMethods()
                            .First(m => m.Name == nameof(Enumerable.Contains) && m.GetParameters().Length == 2)
                            .MakeGenericMethod(propType);
                        Expression call = Expression.Call(contains, Holder(typed, listType), member);
                        return kind == CompareKind.In ? call : Expression.Not(call);
                    }
                case CompareKind.Contains:
                case CompareKind.NotContains:
                case CompareKind.StartsWith:
                case CompareKind.EndsWith:
                    {
                        if (value == null) return null;
                        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                        Expression str = propType == typeof(string) ? member : Expression.Call(member, typeof(object).GetMethod(nameof(ToString)));
                        string methodName = kind == CompareKind.StartsWith ? nameof(string.StartsWith)
                            : kind == CompareKind.EndsWith ? nameof(string.EndsWith) : nameof(string.Contains);
                        var method = typeof(string).GetMethod(methodName, new[] { typeof(string) });
                        Expression notNull = canBeNull ? Expression.NotEqual(member, Expression.Constant(null, propType)) : null;
                        Expression call = Expression.Call(str, method, Holder(text, typeof(string)));
                        if (notNull != null) call = Expression.AndAlso(notNull, call);
                        return kind == CompareKind.NotContains ? Expression.Not(call) : call;
                    }
                default:
                    {
                        if (value == null)
                        {
                            if (kind == CompareKind.Equal) return canBeNull ? Expression.Equal(member, Expression.Constant(null, propType)) : (Expression)Expression.Constant(false);
                            if (kind == CompareKind.NotEqual) return canBeNull ? Expression.NotEqual(member, Expression.Constant(null, propType)) : (Expression)Expression.Constant(true);
                            return null;
                        }
                        if (!TryConvert(value, propType, out var converted))
                        {
                            throw new ArgumentException($"The value '{value}' of the search condition on {prop.Name} cannot be read as {baseType.Name}.");
                        }
                        var right = Holder(converted, propType);
                        if (baseType == typeof(string) && kind != CompareKind.Equal && kind != CompareKind.NotEqual)
                        {
                            var compare = Expression.Call(typeof(string).GetMethod(nameof(string.Compare), new[] { typeof(string), typeof(string) }), member, right);
                            var zero = Expression.Constant(0);
                            switch (kind)
                            {
                                case CompareKind.GreaterThan: return Expression.GreaterThan(compare, zero);
                                case CompareKind.GreaterThanOrEqual: return Expression.GreaterThanOrEqual(compare, zero);
                                case CompareKind.LessThan: return Expression.LessThan(compare, zero);
                                default: return Expression.LessThanOrEqual(compare, zero);
                            }
                        }
                        if (baseType.IsEnum)
                        {
                            // Enum columns compare through their numeric value.
                            var numType = global::System.Enum.GetUnderlyingType(baseType);
                            var numTarget = propType == baseType ? numType : typeof(Nullable<>).MakeGenericType(numType);
                            member = Expression.Convert(member, numTarget);
                            right = Expression.Convert(right, numTarget);
                        }
                        switch (kind)
                        {
                            case CompareKind.NotEqual: return Expression.NotEqual(member, right);
                            case CompareKind.GreaterThan: return Expression.GreaterThan(member, right);
                            case CompareKind.GreaterThanOrEqual: return Expression.GreaterThanOrEqual(member, right);
                            case CompareKind.LessThan: return Expression.LessThan(member, right);
                            case CompareKind.LessThanOrEqual: return Expression.LessThanOrEqual(member, right);
                            default: return Expression.Equal(member, right);
                        }
                    }
            }
        }

        /// <summary>Reads a search value as the type of the column (nullable, enum, date, number, bool).</summary>
        internal static bool TryConvert(object value, Type target, out object result)
        {
            result = null;
            value = Plain(value);
            var baseType = Nullable.GetUnderlyingType(target) ?? target;
            if (value == null)
            {
                return !target.IsValueType || baseType != target;
            }
            if (target.IsInstanceOfType(value))
            {
                result = value;
                return true;
            }
            try
            {
                if (value is string s)
                {
                    s = s.Trim();
                    if (s.Length == 0 && baseType != typeof(string))
                    {
                        return baseType != target;
                    }
                    if (baseType == typeof(string)) { result = s; return true; }
                    if (baseType.IsEnum) { result = global::System.Enum.Parse(baseType, s, true); return true; }
                    if (baseType == typeof(Guid)) { result = Guid.Parse(s); return true; }
                    if (baseType == typeof(bool))
                    {
                        result = s == "1" || s.Equals("Y", StringComparison.OrdinalIgnoreCase) || s.Equals("true", StringComparison.OrdinalIgnoreCase);
                        return true;
                    }
                    if (baseType == typeof(DateTime))
                    {
                        result = DateTime.Parse(s, CultureInfo.InvariantCulture);
                        return true;
                    }
                    if (baseType == typeof(DateTimeOffset)) { result = DateTimeOffset.Parse(s, CultureInfo.InvariantCulture); return true; }
                    if (baseType == typeof(TimeSpan)) { result = TimeSpan.Parse(s, CultureInfo.InvariantCulture); return true; }
                    result = Convert.ChangeType(s, baseType, CultureInfo.InvariantCulture);
                    return true;
                }
                if (baseType == typeof(string))
                {
                    result = value is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.InvariantCulture);
                    return true;
                }
                if (baseType.IsEnum)
                {
                    result = global::System.Enum.ToObject(baseType, Convert.ChangeType(value, global::System.Enum.GetUnderlyingType(baseType), CultureInfo.InvariantCulture));
                    return true;
                }
                if (value is global::System.Enum)
                {
                    value = Convert.ChangeType(value, global::System.Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
                }
                result = Convert.ChangeType(value, baseType, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>Sorts by "A ASC,B DESC" (fields that are not properties of T are left out).</summary>
        internal static IQueryable<T> ApplySort<T>(IQueryable<T> source, string sortField, string sortDirection)
        {
            var sort = new PageInfo { SortField = sortField, SortDirection = sortDirection }.SplitSortField();
            bool first = true;
            IOrderedQueryable<T> ordered = null;
            foreach (var pair in sort)
            {
                var prop = FindProperty(typeof(T), pair.SortField);
                if (prop == null) continue;
                var param = Expression.Parameter(typeof(T), "x");
                var lambda = Expression.Lambda(Expression.Property(param, prop), param);
                bool desc = pair.SortDirection == "DESC";
                string method = first ? (desc ? nameof(Queryable.OrderByDescending) : nameof(Queryable.OrderBy))
                    : (desc ? nameof(Queryable.ThenByDescending) : nameof(Queryable.ThenBy));
                var call = Expression.Call(typeof(Queryable), method, new[] { typeof(T), prop.PropertyType },
                    (first ? source : ordered).Expression, Expression.Quote(lambda));
                ordered = (IOrderedQueryable<T>)source.Provider.CreateQuery<T>(call);
                first = false;
            }
            return ordered ?? source;
        }
    }
}
