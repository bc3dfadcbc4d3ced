/*
 * Converts stored filter and constraint rows into RuleSetValue lists and then into QueryModel
 * conditions for the dynamic search layer, and builds sort settings and constraint rows from
 * objects and strings. The usual path is ToRuleSetValue, then AdjustSpecailOp to expand special
 * operators into plain comparisons, then ToSearchQuery, which resolves Or groups and maps operator
 * symbols to QueryMethod values. Several methods read columns by property name through reflection,
 * so RuleT, AttrSet and TSortSetting types must expose the expected property names.
 * AdjustSpecailOp, ReverseOperator and CorrectTable change the objects passed to them instead of
 * building new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.PAD;
using SCM.WMS7.DTO.Web.inventory_adjust;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System.Reflection;

namespace SCM.WMS7.Service
{
    public static class ConstraintExtenstions
    {
        /// <summary>
        /// Case-insensitive: "NOTIN", "notin" or "NotIn" all become "NI"; any other operator is
        /// returned unchanged.
        /// </summary>
        private static string GetOp(string op)
        {
            if (op.ToUpper() == "NOTIN")
            {
                return "NI";
            }
            return op;
        }
        /// <summary>
        /// Null or empty input gives an empty list; otherwise each row maps to one rule, with
        /// SEQ_NO parsed through GetInt for SortId.
        /// </summary>
        public static List<RuleSetValue> ToRuleSetValue(this List<location_converge_order_filter> filters)
        {
            if (filters == null || filters.Count == 0)
            {
                return new List<RuleSetValue>();
            }
            return filters.Select(n => new RuleSetValue()
            {
                FiledValue = n.FILTER_FIELD,
                Group = n.GROUP,
                Logic = n.LOGIC,
                Op = GetOp(n.OPERATOR),
                Val = n.FILTER_VALUE,
                SortId = n.SEQ_NO.GetInt()
            }).ToList();
        }

        /// <summary>
        /// Builds conditions straight from the rows, without the Or-group handling used by the
        /// RuleSetValue overload.
        /// </summary>
        public static QueryModel ToSearchQuery(this List<location_converge_order_filter> filters)
        {
            var queryModel = new QueryModel();
            if (filters == null || filters.Count == 0)
            {
                return queryModel;
            }
            queryModel.Items.AddRange(filters.Select(n =>
            {
                var method = GetMethod(n.OPERATOR);
                object val = n.FILTER_VALUE;
                // For IN and NOTIN the stored value is a comma-separated string, so "A,B" becomes
                // the array {"A","B"}.
                if (method.IsIn(QueryMethod.IsIn, QueryMethod.UnIn))
                {
                    val = (val as string).Split(',');
                }
                return new ConditionItem()
                {
                    Field = n.FILTER_FIELD,
                    OrGroup = n.GROUP,
                    Method = method,
                    Value = val
                };
            }));
            return queryModel;
        }
        /// <summary>
        /// Public entry point to the same symbol-to-QueryMethod table used inside this class.
        /// </summary>
        public static QueryMethod ToMethod(this string op)
        {
            return GetMethod(op);
        }
        /// <summary>
        /// The match is exact and case-sensitive; any operator not listed, including unexpanded
        /// special ones such as "sdiff", falls to Equal. "≥" and "&gt;" map to different members
        /// (Greater and Gt), as do "≤" and "&lt;" (Less and Lt).
        /// </summary>
        private static QueryMethod GetMethod(string op)
        {
            switch (op)
            {
                case "⊂": return QueryMethod.CnIn;
                case "⊄": return QueryMethod.CnNotIn;
                case "==": return QueryMethod.Equal;
                case "<>": return QueryMethod.NotEqual;
                case "≥": return QueryMethod.Greater;
                case "≤": return QueryMethod.Less;
                case ">": return QueryMethod.Gt;
                case "<": return QueryMethod.Lt;
                case "IN": return QueryMethod.IsIn;
                case "NOTIN": return QueryMethod.UnIn;
                default: return QueryMethod.Equal;

            }
        }

        /// <summary>
        /// Rewrites day-offset operators as a date comparison, splits "mcn" into one "⊂" row per
        /// value, and returns any other row unchanged as a one-item list.
        /// </summary>
        public static List<constraints_detail> AdjustSpecailOp(this constraints_detail filter)
        {
            if (filter.OPERATOR.IsIn("sdiff", "ediff", "reduce", "plus"))
            {
                var d = DateTime.Now.Date;
                // VALUE must parse as an integer number of days, or Convert.ToInt32 throws.
                var num = Convert.ToInt32(filter.VALUE);
                // sdiff/reduce look back: VALUE "3" gives today minus 3 days with "≤"; ediff/plus
                // give today plus 3 days with "≥".
                if (filter.OPERATOR.IsIn("sdiff", "reduce"))
                {
                    num = -num;
                    filter.OPERATOR = "≤";
                }
                else
                {
                    filter.OPERATOR = "≥";
                }

                d = d.AddDays(num);
                // The date is written back as a string through ToDateTime with "-" and ":"
                // separators, replacing the day count.
                filter.VALUE = d.ToDateTime("-", ":");
                return new List<constraints_detail> { filter };
            }
            if (filter.OPERATOR.IsIn("mcn"))
            {
                // Each value of "A,B" gets its own mapped row with operator "⊂", so one input row
                // yields two.
                return filter.VALUE.Split(',').Select(n =>
                {
                    var con = filter.Map<constraints_detail, constraints_detail>();
                    con.VALUE = n;
                    con.OPERATOR = "⊂";
                    return con;
                }).ToList();
            }
            return new List<constraints_detail> { filter };
        }

        /// <summary>
        /// Fields are qualified as "table.field" when includeTable is set, with TABLE_NAME_SC used
        /// first and TABLE_FIELD_NAME as fallback.
        /// </summary>
        public static List<RuleSetValue> ToRuleSetValue(this IEnumerable<constraints_detail> filters, bool includeTable = true)
        {
            if (filters == null)
            {
                return new List<RuleSetValue>();
            }
            // SortId is numbered 1, 2, 3 in input order; the counter is read while ToList runs, so
            // the numbers follow the enumeration order of filters.
            int lineIdx = 1;
            return filters.Select(n => new RuleSetValue()
            {
                FiledValue = (includeTable ? (n.TABLE_NAME_SC ?? n.TABLE_FIELD_NAME) + "." : "") + n.TABLE_FIELD,
                Group = n.GROUP == null ? string.Empty : n.GROUP.ToString(),
                Logic = n.CONDITIONS,
                Op = n.OPERATOR,
                Val = n.VALUE,
                SortId = lineIdx++
            }).ToList();
        }

        /// <summary>
        /// Expands one rule into zero, one or two rules; callers must use the returned list, since
        /// filter itself may also be modified.
        /// </summary>
        public static List<RuleSetValue> AdjustSpecailOp(this RuleSetValue filter)
        {
            // Set only by the equality and inequality branches below, and appended after the main
            // rule at the end.
            RuleSetValue nullFilter = null;
            if (filter.Op.IsIn("sdiff", "ediff", "reduce", "plus"))
            {
                var d = DateTime.Now.Date;
                // Same day-offset rewrite as the constraints_detail overload: Val "2" with "plus"
                // gives "≥ today+2 days".
                var num = Convert.ToInt32(filter.Val);
                if (filter.Op.IsIn("sdiff", "reduce"))
                {
                    num = -num;
                    filter.Op = "≤";
                }
                else
                {
                    filter.Op = "≥";
                }

                d = d.AddDays(num);
                filter.Val = d.ToDateTime("-", ":");
                return new List<RuleSetValue> { filter };
            }
            if (filter.Op.IsIn("mcn"))
            {
                return filter.Val.Split(',').Select(n =>
                {
                    var con = filter.Map<RuleSetValue, RuleSetValue>();
                    con.Val = n;
                    con.Op = "⊂";
                    return con;
                }).ToList();
            }
            // Builds a window around the current time: Val "10" at 12:00 yields "≥ 11:50" and "≤
            // 12:10", sharing the original's SortId, Logic and Group; the original rule is
            // dropped.
            if (filter.Op == "infewminute")
            {
                var d = DateTime.Now;
                var num = Convert.ToInt32(filter.Val);
                var d1 = new RuleSetValue
                {
                    SortId = filter.SortId, Logic = filter.Logic, Group = filter.Group,
                    FiledValue = filter.FiledValue, Op = "≥", Val = d.AddMinutes(-num).ToDateTime("-", ":")
                };
                var d2 = new RuleSetValue
                {
                    SortId = filter.SortId, Logic = filter.Logic, Group = filter.Group,
                    FiledValue = filter.FiledValue, Op = "≤", Val = d.AddMinutes(num).ToDateTime("-", ":")
                };
                return new List<RuleSetValue> { d1, d2 };
            }
            // An "==" or "IN" rule with an empty value gets a companion rule with the same
            // operator and a null value, in the same group as the original.
            if (filter.Op.IsIn("==", "IN"))
            {
                if (string.IsNullOrEmpty(filter.Val))
                {
                    var groupid = string.Empty;
                    // When the rule has no group, a new GUID group is given to both the original
                    // and the companion so they stay together.
                    if (string.IsNullOrWhiteSpace(filter.Group))
                    {
                        groupid = CommonMethod.GenerateGUID();
                        filter.Group = groupid;
                    }
                    nullFilter = new RuleSetValue();
                    nullFilter.FiledValue = filter.FiledValue;
                    nullFilter.SortId = filter.SortId;
                    nullFilter.Logic = filter.Logic;
                    nullFilter.Group = filter.Group;
                    nullFilter.Op = filter.Op;
                    nullFilter.Val = null;
                }
            }
            else if (filter.Op.IsIn("<>", "NOTIN", "⊄"))
            {
                if (!string.IsNullOrEmpty(filter.Val))
                {
                    var groupid = string.Empty;
                    if (string.IsNullOrWhiteSpace(filter.Group))
                    {
                        groupid = CommonMethod.GenerateGUID();
                        filter.Group = groupid;
                    }

                    nullFilter = new RuleSetValue();
                    nullFilter.FiledValue = filter.FiledValue;
                    nullFilter.SortId = filter.SortId;
                    nullFilter.Logic = "OR";
                    nullFilter.Group = filter.Group;
                    nullFilter.Op = "==";
                    nullFilter.Val = null;
                }
            }
            else if (filter.Op.IsIn("Beforefewminutes"))
            {
                // An empty value drops the rule entirely by returning an empty list.
                if (string.IsNullOrEmpty(filter.Val))
                {
                    return new List<RuleSetValue>();
                }
                var date = DateTime.Now;
                var min = Convert.ToInt32(filter.Val);
                filter.Op = "≤";
                // Val "30" at 12:00 becomes "≤ 11:30".
                date = date.AddMinutes(-min);
                filter.Val = date.ToDateTime("-", ":");
                return new List<RuleSetValue> { filter };
            }
            // Val "3" gives "≥ today minus 2 days" at midnight, since the offset is 1 - 3 = -2;
            // Val "1" gives today's midnight.
            if (filter.Op.IsIn("sdaydiff"))
            {
                var d1 = DateTime.Now.Date;
                var d = Convert.ToInt32(filter.Val);
                d = 1 - d;
                filter.Op = "≥";
                d1 = d1.AddDays(d);
                filter.Val = d1.ToDateTime("-", ":");
                return new List<RuleSetValue> { filter };
            }

            var l = new List<RuleSetValue> { filter };
            if (nullFilter != null)
            {
                l.Add(nullFilter);
            }
            return l;
        }

        /// <summary>
        /// Null or empty input gives an empty QueryModel; otherwise Or groups are renumbered first
        /// and each rule becomes one ConditionItem.
        /// </summary>
        public static QueryModel ToSearchQuery(this IEnumerable<RuleSetValue> filters)
        {
            var queryModel = new QueryModel();
            if (filters == null || filters.Count() == 0)
            {
                return queryModel;
            }

            try
            {
                // If ConvertOrGroup throws on an unsupported grouping, the error is logged and the
                // rules keep their original Group values.
                filters = ConvertOrGroup(filters.ToList());
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
            }
            queryModel.Items.AddRange(filters.Select(n =>
            {
                var method = GetMethod(n.Op);
                object val = n.Val;
                if (method.IsIn(QueryMethod.IsIn, QueryMethod.UnIn))
                {
                    // IN values are stored as one comma-separated string and split here; a null
                    // value becomes a one-item list holding null.
                    val = val == null ? new string[] { null } : (val as string).Split(',');
                }
                // An exact empty string with Equal or NotEqual is turned into IN or NOT IN over
                // {"", null}; a null value does not take this path.
                if (n.Val == string.Empty && method.IsIn(QueryMethod.Equal, QueryMethod.NotEqual))
                {
                    string[] inval = { "", null };
                    if (method == QueryMethod.Equal)
                    {
                        method = QueryMethod.IsIn;
                    }
                    else
                    {
                        method = QueryMethod.UnIn;
                    }
                    return new ConditionItem()
                    {
                        Field = n.FiledValue,
                        OrGroup = n.Group,
                        Method = method,
                        Value = inval
                    };
                }
                return new ConditionItem()
                {
                    Field = n.FiledValue,
                    OrGroup = n.Group,
                    Method = method,
                    Value = val
                };
            }));
            return queryModel;
        }


        /// <summary>
        /// 将OrGroup，转换为Or Group
        /// </summary>
        /// <param name="conditions"></param>
        /// <returns></returns>
        private static List<RuleSetValue> ConvertOrGroup(List<RuleSetValue> conditions)
        {
            conditions = conditions.QtCopy().OrderBy(o => o.SortId).ToList();
            // Group 产生原因
            // 1. 产生OrGroup
            // 2. Or 产生OrGroup
            // 只支持单组Or，UI数据无法确定分组解析
            if (conditions.Where(n => !string.IsNullOrEmpty(n.Group) && n.Group.Split(',', StringSplitOptions.RemoveEmptyEntries).Length > 1).Any())
            {
                throw new ArgumentException("不支持Or条件嵌套");
            }
            //OrGroup 要对属性特殊处理
            var orgroup = "OrGroup,";
            // Commas are removed before grouping, so "g1," and "g1" fall in the same group.
            var l = conditions.Where(n => !string.IsNullOrEmpty(n.Group)).GroupBy(n => n.Group.Replace(",", string.Empty));
            int i = 1;
            foreach (var n in l)
            {
                // The first rule of each group must have Logic "or" in any case, and at most one
                // rule in the group may have Logic exactly "or" in lower case; otherwise an
                // ArgumentException is thrown.
                if (n.First().Logic.ToLower() != "or" || n.Count(a => a.Logic == "or") > 1)
                {
                    //抛出异常
                    throw new ArgumentException("分组设置正确或分组中存在多个or条件");
                }
                var groupid = i.ToString();
                i++;
                foreach (var m in n)
                {
                    m.Group = orgroup + groupid;
                }
            }
            // Each ungrouped "or" rule gets its own new group number, continuing after the grouped
            // ones.
            foreach (var n in conditions.Where(n => string.IsNullOrEmpty(n.Group) && "or" == n.Logic?.ToLower()))
            {
                n.Group = orgroup + i.ToString();
                i++;
            }
            return conditions;
        }

        /// <summary>
        /// Swaps each operator with its paired one in place and returns the same list; "&gt;",
        /// "&lt;" and unlisted operators such as "sdiff" stay as they are.
        /// </summary>
        public static List<RuleSetValue> ReverseOperator(this List<RuleSetValue> filters)
        {
            foreach (var n in filters)
            {
                if (n.Op == "==")
                {
                    n.Op = "<>";
                }
                else if (n.Op == "<>")
                {
                    n.Op = "==";
                }
                else if (n.Op == "⊂")
                {
                    n.Op = "⊄";
                }
                else if (n.Op == "⊄")
                {
                    n.Op = "⊂";
                }
                else if (n.Op == "≥")
                {
                    n.Op = "≤";
                }
                else if (n.Op == "≤")
                {
                    n.Op = "≥";
                }
                else if (n.Op == "IN")
                {
                    n.Op = "NOTIN";
                }
                else if (n.Op == "NOTIN")
                {
                    n.Op = "IN";
                }
                else if (n.Op == "plus")
                {
                    n.Op = "reduce";
                }
                else if (n.Op == "reduce")
                {
                    n.Op = "plus";
                }
            }
            return filters;
        }
        /// <summary>
        /// Reads rule columns by reflection: FILTER_VALUE, FILTER_FIELD, LOGIC and GROUP take the
        /// prefix, while OPERATOR and SEQ_NO are read without it.
        /// </summary>
        public static List<RuleSetValue> ToRuleSetValue<RuleT>(this List<RuleT> filters, string prefix = null, bool includeTable = true, string prefixGroup = null) where RuleT : class
        {
            if (prefix == null)
            {
                prefix = string.Empty;
            }
            var props = typeof(RuleT).GetProperties();
            var list = new List<RuleSetValue>();
            foreach (var n in filters)
            {
                var filterval = props.FirstOrDefault(f => f.Name == prefix + "FILTER_VALUE").GetValue(n)?.ToString();
                string field = props.FirstOrDefault(f => f.Name == prefix + "FILTER_FIELD").GetValue(n)?.ToString();
                // Logic is upper-cased, so "or" becomes "OR".
                string logic = props.FirstOrDefault(f => f.Name == prefix + "LOGIC").GetValue(n)?.ToString().ToUpper();
                string op = props.FirstOrDefault(f => f.Name == "OPERATOR").GetValue(n)?.ToString();
                string group = props.FirstOrDefault(f => f.Name == prefix + "GROUP").GetValue(n)?.ToString();
                var seqprop = props.FirstOrDefault(f => f.Name == "SEQ_NO");
                string sortid = null;
                if (seqprop != null)
                {
                    sortid = seqprop.GetValue(n)?.ToString();
                }
                // Rows without SEQ_NO, or with a null SEQ_NO, sort as "0".
                sortid = sortid ?? "0";
                if (includeTable)
                {
                    // With includeTable set, FILTER_TABLE must exist (First throws otherwise) and
                    // is joined as "table.field".
                    field = Convert.ToString(props.First(f => f.Name == prefix + "FILTER_TABLE").GetValue(n)) + "." + field;
                }
                // prefixGroup is added only to non-empty groups, so ungrouped rules stay
                // ungrouped.
                list.Add(new RuleSetValue()
                {
                    FiledValue = field,
                    Group = string.IsNullOrEmpty(group) ? group : (prefixGroup + group),
                    Logic = logic,
                    Op = op,
                    Val = filterval,
                    SortId = sortid.GetInt()
                });
            }
            return list;
        }

        /// <summary>
        /// Reads FILTER_FIELD from each row, looks it up among modelTypes through typeFind, and
        /// writes the found type's Name into FILTER_TABLE, or null when none is found.
        /// </summary>
        public static List<RuleT> CorrectTable<RuleT>(this List<RuleT> filters, TypeFind typeFind, string prefix = null, params Type[] modelTypes) where RuleT : class
        {
            if (filters.Count == 0)
            {
                return filters;
            }
            var fieldprop = typeof(RuleT).GetProperty(prefix + "FILTER_TABLE");
            var tableProp = typeof(RuleT).GetProperty(prefix + "FILTER_FIELD");

            // Types lacking either property are returned unchanged instead of throwing.
            if (fieldprop == null || tableProp == null)
            {
                return filters;
            }
            foreach (var n in filters)
            {
                var field = Convert.ToString(tableProp.GetValue(n));
                fieldprop.SetValue(n, typeFind.Find(field, modelTypes)?.Name);
            }
            return filters;
        }

        /// <summary>
        /// Convenience overload that creates its own TypeFind for a single call.
        /// </summary>
        public static List<RuleT> CorrectTable<RuleT>(this List<RuleT> filters, string prefix = null, params Type[] modelTypes) where RuleT : class
        {
            var typeFind = new TypeFind();
            return CorrectTable(filters, typeFind, prefix, modelTypes);
        }
        /// <summary>
        /// All five properties must exist on AttrSet; First throws InvalidOperationException when
        /// one is missing. Values are copied as strings.
        /// </summary>
        public static List<SCM.WMS7.DTO.Other.RuleSetValue> ToRuleSetAttributeValue<AttrSet>(this IEnumerable<AttrSet> filters) where AttrSet : class
        {
            var props = typeof(AttrSet).GetProperties();
            var list = new List<SCM.WMS7.DTO.Other.RuleSetValue>();
            foreach (var n in filters)
            {
                string tableName = props.First(f => f.Name == "TABLE_NAME_SC").GetValue(n)?.ToString();
                string fieldName = props.First(f => f.Name == "FIELD_NAME").GetValue(n)?.ToString();
                string lotattrField = props.First(f => f.Name == "LOT_ATTR_FIELD").GetValue(n)?.ToString();
                string isactive = props.First(f => f.Name == "IS_ACTIVE").GetValue(n)?.ToString();
                string isreplace = props.First(f => f.Name == "IS_REPLACE").GetValue(n)?.ToString();
                list.Add(new SCM.WMS7.DTO.Other.RuleSetValue()
                {
                    tableName = tableName,
                    tableField = fieldName,
                    lotAttrField = lotattrField,
                    isreplace = isreplace,
                    isactive = isactive
                });
            }
            return list;
        }

        /// <summary>
        /// Property names are resolved once; a missing sort field or direction property throws an
        /// ArgumentException before any row is read.
        /// </summary>
        public static List<PageInfo> ToPageSorts<TSortSetting>(this IEnumerable<TSortSetting> sortSettings, string sortField = "FIELD", string sortDirection = "SORT")
        {
            var sortFieldProp = typeof(TSortSetting).GetProperty(sortField);
            var sortDirectionProp = typeof(TSortSetting).GetProperty(sortDirection);
            if (sortFieldProp == null)
            {
                throw new ArgumentException("Sort Field 不存在");
            }

            if (sortDirectionProp == null)
            {
                throw new ArgumentException("Sort Direction 不存在");
            }
            return sortSettings.Select(n => new PageInfo()
            {
                SortField = Convert.ToString(sortFieldProp.GetValue(n)),
                SortDirection = Convert.ToString(sortDirectionProp.GetValue(n))
            }).ToList();
        }

        /// <summary>
        /// Each setting becomes "field direction" and the parts are combined with Plain(",");
        /// PageSize is set only when given.
        /// </summary>
        public static PageInfo ToPageInfo(this IEnumerable<PageInfo> sortSettings, int? pageSize = null)
        {
            var pageinfo = new PageInfo() { SortField = sortSettings.Select(n => n.SortField + " " + n.SortDirection).Plain(",") };
            if (pageSize != null)
            {
                pageinfo.PageSize = pageSize.Value;
            }
            return pageinfo;

        }

        /// <summary>
        /// Makes one "AND" constraint per named property of obj whose value is not empty; an
        /// unknown property name throws an ArgumentException.
        /// </summary>
        public static List<constraints_detail> ToConstraintDetails<T>(this T obj, string table, bool isSupportMulti = false, Func<string, string> fieldNameMapFunc = null, params string[] fields) where T : class
        {
            var l = new List<constraints_detail>();
            foreach (var n in fields)
            {
                var p = obj.GetType().GetProperty(n);
                if (p == null)
                {
                    throw new ArgumentException(obj.GetType().Name + "不包含属性" + n);
                }
                var val = p.GetValue(obj).ToStringVal();
                if (!string.IsNullOrEmpty(val))
                {
                    // With isSupportMulti, a value such as "A,B" uses "IN"; otherwise "==" is used
                    // even when commas are present.
                    string method = isSupportMulti && val.Contains(',') ? "IN" : "==";
                    l.Add(new constraints_detail()
                    {
                        FIELD_TABLE = table,
                        TABLE_NAME_SC = table,
                        TABLE_FIELD = fieldNameMapFunc != null ? fieldNameMapFunc(n) : n,
                        CONDITIONS = "AND",
                        OPERATOR = method,
                        VALUE = p.GetValue(obj).ToStringVal()
                    });
                }
            }
            return l;
        }

        /// <summary>
        /// Builds a single "AND" constraint with the quantity converted through ToStringVal as its
        /// value; the operator defaults to "==".
        /// </summary>
        public static constraints_detail ToConstraintDetail(this string field, string table, decimal qty, string method = "==")
        {
            return new constraints_detail()
            {
                FIELD_TABLE = table,
                TABLE_NAME_SC = table,
                TABLE_FIELD = field,
                CONDITIONS = "AND",
                OPERATOR = method,
                VALUE = qty.ToStringVal()
            };
        }

        /// <summary>
        /// Resolves to the string overload below with a null value, so it yields one "==" row with
        /// an empty VALUE and T's name as the table.
        /// </summary>
        public static List<constraints_detail> ToEmptyConstraintDetails<T>(this string field, bool isSupportMulti = false)
        {
            return field.ToConstraintDetails(typeof(T).Name, null, isSupportMulti);
        }

        /// <summary>
        /// An empty field gives an empty list; otherwise exactly one "AND" row is returned.
        /// </summary>
        public static List<constraints_detail> ToConstraintDetails(this string field, string table, string val, bool isSupportMulti = false)
        {
            var d = new List<constraints_detail>();
            if (string.IsNullOrEmpty(field))
            {
                return d;
            }
            // A null value stays "==" and is stored as an empty string.
            string method = isSupportMulti && !string.IsNullOrEmpty(val) && val.Contains(',') ? "IN" : "==";
            d.Add(new constraints_detail()
            {
                FIELD_TABLE = table,
                TABLE_NAME_SC = table,
                TABLE_FIELD = field,
                CONDITIONS = "AND",
                OPERATOR = method,
                VALUE = val ?? string.Empty
            });
            return d;
        }

    }
}
