/*
 * Extension helpers for the service layer over lists, collections and queries: trimming or
 * removing items, joining items into delimited text with optional truncation, casting a
 * non-generic list, ordering a query by one or several named fields, adding filler rows for paging
 * "skip" requests, throwing a business exception on empty results, building query conditions and
 * paging settings, and an in-memory sort over several fields. ToPageInfos turns rotation rule
 * details into "TABLE.FIELD" sort entries of the kind Sort reads through an IDataSourceProvide.
 * The class holds no state of its own, but FillCompletedItem changes the GoSkipSetting it is
 * given, and Ex_OrderBy and AppendPrefix change their arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.Applications.Infrastructure.DataSourceProvide;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

// LINQ相关静态扩展类·存放位置
namespace SCM.WMS7.Service.Common
{
    public static class IListExtensions
    {
        /// <summary>
        /// Does nothing on a null or empty list, so callers need not check before trimming the last
        /// item.
        /// </summary>
        public static void RemoveLast(this IList list)
        {
            if (list == null || list.Count == 0)
            {
                return;
            }
            list.RemoveAt(list.Count - 1);
        }

        /// <summary>
        /// 批量移除集合中数据
        /// </summary>
        /// <param name="list"></param>
        /// <param name="removeItems"></param>
        public static void RemoveAll<T>(this ICollection<T> list, ICollection<T> removeItems)
        {
            if (list == null || list.Count == 0 || removeItems == null || removeItems.Count == 0)
            {
                return;
            }
            // Each entry removes at most one occurrence through the collection's Remove, so a
            // value listed twice in removeItems removes two copies; entries not present in list
            // are skipped.
            foreach (var item in removeItems)
            {
                list.Remove(item);
            }
        }

        /// <summary>
        /// 返回指定分隔符连接后的字符串,字符串长度为 totalLength
        /// <para>totalLength 为 null时，代表全部连接</para>
        /// </summary>
        /// <param name="separator">分隔符</param>
        /// <param name="totalLength">字符串指定长度，null代表无限长度</param>
        /// <returns></returns>
        public static string Plain(this IList<string> list, int? totalLength = 100, string separator = ",")
        {
            if (list == null || list.Count == 0)
            {
                return string.Empty;
            }
            string result = string.Join(separator, list);
            if (totalLength != null && result.Length > totalLength.Value)
            {
                // When the joined string is too long, it is cut back to the last separator inside
                // the first totalLength characters, so no item is left half shown. If no separator
                // falls in that window (the first item alone is too long), it is cut at totalLength.
                int cut = result.Substring(0, totalLength.Value).LastIndexOf(separator);
                // Example: items "ab", "cd", "ef" with totalLength 6 join to "ab,cd,ef" (8 chars);
                // the window "ab,cd," has its last separator at index 5, so the result is "ab,cd".
                result = result.Substring(0, cut < 0 ? totalLength.Value : cut);
            }
            return result;
        }

        /// <summary>
        /// 返回指定分隔符连接后的字符串
        /// </summary>
        /// <param name="separator">分隔符</param>
        /// <returns></returns>
        public static string Plain<T>(this IEnumerable<T> list, string separator = ",") where T : struct
        {
            if (list == null)
            {
                return string.Empty;
            }
            // string.Join calls ToString on each value; a null sequence and an empty one both give
            // an empty string.
            return string.Join(separator, list);
        }
        /// <summary>
        /// 返回指定分隔符连接后的字符串
        /// </summary>
        /// <param name="separator">分隔符</param>
        /// <returns></returns>
        public static string Plain(this IEnumerable<string> list, string separator = ",")
        {
            if (list == null)
            {
                return string.Empty;
            }
            return string.Join(separator, list);
        }

        /// <summary>
        /// 指定的类型转换
        /// </summary>
        /// <param name="separator">分隔符</param>
        /// <returns></returns>
        public static List<T> ToList<T>(this IList list, string separator = ",") where T : class
        {
            if (list == null)
            {
                return null;
            }
            // An argument that already is a List<T> is returned as the same instance, not a copy,
            // so changes to the result also change the caller's list.
            var listt = list as List<T>;
            if (listt != null)
            {
                return listt;
            }
            if (list.Count == 0)
            {
                return new List<T>();
            }

            // Any element that cannot be cast to T makes the whole result null, so callers get
            // null both for a null list and for a list holding other types.
            try
            {
                listt = new List<T>(list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    listt.Add((T)list[i]);
                }
                return listt;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 按给定字段排序
        /// </summary>
        /// <param name="source"></param>
        /// <param name="OrderByPropertyList">KeyValuePair<字段,排序方式>字段, 排序方式 ASC-true/ DESC-false</param>
        /// <returns></returns>
        public static List<T> Ex_OrderBy<T>(this IQueryable<T> source, Dictionary<string, string> OrderByPropertyList) where T : class
        {
            // Keys and Values of a Dictionary enumerate in the same order, so this field and
            // direction come from the same entry.
            var OrderBy = OrderByPropertyList.Values.FirstOrDefault();
            var OrderByField = OrderByPropertyList.Keys.FirstOrDefault();

            if (OrderByPropertyList.Count() == 1)
            {
                // With a single entry the pair becomes one Dynamic LINQ ordering string, e.g.
                // {"QTY", "DESC"} gives "QTY DESC".
                return source.OrderBy($"{OrderByField} {OrderBy}").ToList();
            }
            else if (OrderByPropertyList.Count() > 1)
            {
                var type = typeof(T);
                // Each field is turned into a lambda such as T => T.QTY on one shared parameter;
                // the dynamic casts let the generic Queryable methods bind to the property's type
                // at run time.
                var param = Expression.Parameter(type, type.Name);
                Func<string, object> getOrderByPropertyExpression = (_PropertyName) =>
                {
                    return Expression.Lambda(Expression.Property(param, _PropertyName), param);
                };
                // In this branch only the exact upper-case text "DESC" sorts descending; any other
                // value sorts ascending.
                IOrderedQueryable<T> init = OrderBy == "DESC" ? Queryable.OrderByDescending(source, (dynamic)getOrderByPropertyExpression(OrderByField)) :
                    Queryable.OrderBy(source, (dynamic)getOrderByPropertyExpression(OrderByField));
                // Removing the first entry keeps the ThenBy loop from applying it a second time,
                // and it also removes that entry from the caller's dictionary.
                OrderByPropertyList.Remove(OrderByField);
                foreach (var cur in OrderByPropertyList)
                {
                    init = cur.Value == "DESC" ?
                        Queryable.ThenByDescending(init, (dynamic)getOrderByPropertyExpression(cur.Key))
                        : Queryable.ThenBy(init, (dynamic)getOrderByPropertyExpression(cur.Key));
                }
                return init.ToList();
            }
            else
            {
                //无排序
                return source.ToList();
            }
        }

        /// <summary>
        /// 添加成功标记
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static List<SyncResult> AddSucceed(this List<SyncResult> source)
        {
            // Only a non-null, empty list gets a single success row with IS_OK "Y"; a list that
            // already holds results, or null, is returned unchanged.
            if (source != null && source.Count == 0)
            {
                source.Add(new SyncResult { IS_OK = "Y" });
            }
            return source;
        }

        /// <summary>
        /// 跳转接口 如果数据完成但是页数不够假设添加一条数据
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static void FillCompletedItem<T>(this List<T> items, GoSkipSetting skipSetting, Func<T> fillAction) where T : class
        {
            // Filling runs only when a Position filter is set and no Direction is given.
            if (skipSetting == null || fillAction == null || skipSetting.Position == null || skipSetting.Direction != null)
            {
                return;
            }
            // Position is applied as a filter over the rows already loaded; a filler row is added
            // only when no loaded row matches it.
            var isCompleted = items.AsQueryable().Where(skipSetting.Position).Any();
            if (!isCompleted)
            {
                var model = fillAction();
                if (model != null)
                {
                    // Filler rows that implement IsDataCompleted are flagged as completed before
                    // they are added.
                    if (model is IsDataCompleted)
                    {
                        ((IsDataCompleted)(Object)model).IsCompleted = true;
                    }
                    items.Add(model);
                    // After filling, the setting is switched to IsLookupCircle and its
                    // DirectionType and Field are cleared.
                    skipSetting.IsLookupCircle = true;
                    skipSetting.DirectionType = null;
                    skipSetting.Field = null;
                }
            }
        }

        /// <summary>
        /// 跳转接口 如果数据完成但是页数不够假设添加一条数据
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static void FillCompletedItem<T>(this List<T> items, GoSkipSetting skipSetting, Func<List<T>> fillAction) where T : class
        {
            if (skipSetting == null || fillAction == null || skipSetting.Position == null || skipSetting.Direction != null)
            {
                return;
            }
            var isCompleted = items.AsQueryable().Where(skipSetting.Position).Any();
            if (!isCompleted)
            {
                var tmpList = fillAction();
                // The filler rows are flagged and appended only when IsEmpty does not report the
                // returned list as empty; the skip setting is then updated as in the single-row
                // overload.
                if (!tmpList.IsEmpty())
                {
                    tmpList.ForEach(f =>
                    {
                        IsDataCompleted d = f as IsDataCompleted;
                        if (d != null)
                        {
                            d.IsCompleted = true;
                        }
                    });
                    items.AddRange(tmpList);
                    skipSetting.IsLookupCircle = true;
                    skipSetting.DirectionType = null;
                    skipSetting.Field = null;
                }
            }
        }
        /// <summary>
        /// 检测不为空, 为空则抛出异常
        /// </summary>
        /// <param name="tipsEnum"></param>
        public static void CheckListExists<T>(this List<T> list, Tips tipsEnum = 0, string msg = "")
        {
            if (list == null || !list.Any() )
            {
                // A non-blank msg takes precedence; otherwise the description of tipsEnum is
                // placed into the standard not-found message.
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    throw new BusinessException(C.R(msg));
                }
                var tip = tipsEnum.GetDescription();
                throw new BusinessException(C.R($"未查询到符合条件的{tip}数据,请检查!"));
            }
        }

        /// <summary>
        /// 追条件的动态查询 将查询条件的字段 补齐为TABLE DOT FIELD_NAME动态组件可识别的格式
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static List<ConditionItem> AppendPrefix(this List<ConditionItem> list)
        {
            // Fields are changed in place and the same list is returned, so a second call prefixes
            // again, e.g. Prefix "a" and Field "b" give "a.b" and then "a.a.b".
            foreach (var item in list)
            {
                if (!string.IsNullOrEmpty(item.Prefix))
                {
                    item.Field = item.Prefix + "." + item.Field;
                }
            }
            return list;
        }

        /// <summary>
        /// 动态组件的数据分页封装
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        public static IQueryable<T> Page<T>(this IQueryable<T> source, PageInfo pageInfo)
        {
            // A null source or null pageInfo leaves the query unpaged.
            if (source == null || pageInfo == null)
            {
                return source;
            }
            // Delegates to the Page overload that takes the current page number and page size.
            return source.Page(pageInfo.CurrentPage, pageInfo.PageSize);
        }

        public static PageInfo MergeSort(this IList<PageInfo> sorts)
        {
            PageInfo result = new PageInfo();
            // Each entry adds "field direction" to one comma-separated SortField, e.g. {A, ASC}
            // and {B, DESC} give "A ASC,B DESC"; PageSize comes from the first entry, and an empty
            // list yields a default PageInfo.
            if (sorts.Count > 0)
            {
                result.SortField = string.Join(",", sorts.Select(n => { return string.Format("{0} {1}", n.SortField, n.SortDirection); }));
                result.PageSize = sorts.First().PageSize;
            }
            return result;
        }

        public static IList<ConditionItem> ToConditionItems(this ICollection<KeyValuePair<string, string>> conditionItems)
        {
            List<ConditionItem> items = new List<ConditionItem>();
            foreach (var item in conditionItems)
            {
                // A value without a comma becomes a plain equality condition on its key.
                if (item.Value.IndexOf(",") == -1)
                {
                    items.Add(new ConditionItem { Field = item.Key, Method = QueryMethod.Equal, Value = item.Value });
                }
                else
                {
                    string[] vs = item.Value.Split(',');
                    // A key containing "DATE" in any case is read as a range, e.g. key
                    // RECEIVE_DATE with value "a,b" gives RECEIVE_DATE >= a and RECEIVE_DATE <= b;
                    // parts after the second are ignored.
                    if (item.Key.Contains("DATE", StringComparison.OrdinalIgnoreCase))
                    {
                        items.Add(new ConditionItem { Field = item.Key, Method = QueryMethod.GreaterThanOrEqual, Value = vs[0] });
                        items.Add(new ConditionItem { Field = item.Key, Method = QueryMethod.LessThanOrEqual, Value = vs[1] });
                    }
                    else
                    {
                        // Other comma values become an In condition over all parts, e.g. "A,B,C"
                        // gives In [A, B, C].
                        items.Add(new ConditionItem { Field = item.Key, Method = QueryMethod.In, Value = vs.ToList() });
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// 使用QUICK SORT算法, 先取需要的数据 再排序 保证性能
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="arr"></param>
        /// <param name="pages"></param>
        /// <param name="dataProvide"></param>
        /// <param name="customized"></param>
        /// <param name="isNAConvertEmpty">是否把NUL当空字符串处理</param>
        /// <returns></returns>
        public static List<T> Sort<T>(this List<T> arr, List<PageInfo> pages, IDataSourceProvide dataProvide, Dictionary<string, IValueComparable> customized = null, bool isNAConvertEmpty = true) where T : class
        {
            // Sorting works on an array copy, so the input list keeps its order; Array.Sort is not
            // stable, so rows equal on every field may come back in any relative order.
            T[] arrq = arr.ToArray();
            Array.Sort<T>(arrq, (obj1, obj2) =>
            {
                foreach (var cur in pages)
                {
                    var asc = !"DESC".Equals(cur.SortDirection, StringComparison.OrdinalIgnoreCase);
                    // SortField must have the form "TABLE.FIELD", as ToPageInfos builds it, since
                    // both parts are passed to GetValue.
                    var fieldSplit = cur.SortField.Split(".");

                    // The provider is initialised with obj1 and then obj2 so each GetValue reads
                    // from the matching row.
                    dataProvide.InitByModel(obj1);
                    object sourceValue = dataProvide.GetValue(fieldSplit[0], fieldSplit[1]);

                    dataProvide.InitByModel(obj2);
                    object valueObject = dataProvide.GetValue(fieldSplit[0], fieldSplit[1]);

                    // Rows where both values are null are equal on this field, so the next sort
                    // field decides.
                    if (sourceValue == null && valueObject == null)
                        continue;

                    // A null value sorts first when ascending and last when descending.
                    if (sourceValue == null)
                        return asc ? -1 : 1;

                    if (valueObject == null)
                        return asc ? 1 : -1;
                    // When isNAConvertEmpty is set, the DataNull.TheNull marker is compared as an
                    // empty string.
                    if (isNAConvertEmpty && sourceValue.GetType().IsString() && (string)sourceValue == DataNull.TheNull)
                        sourceValue = string.Empty;
                    if (isNAConvertEmpty && valueObject.GetType().IsString() && (string)valueObject == DataNull.TheNull)
                        valueObject = string.Empty;
                    int result = 0;
                    // A custom comparer registered under the full "TABLE.FIELD" key replaces the
                    // default comparison for that field.
                    if (customized != null && customized.ContainsKey(cur.SortField))
                    {
                        result = customized[cur.SortField].Compare(sourceValue, valueObject);
                    }
                    else
                    {
                        // The default comparison needs the value to implement IComparable and to
                        // accept the other value's type.
                        result = (sourceValue as IComparable).CompareTo(valueObject);
                    }
                    // The first field with a non-zero result decides; descending negates it, e.g.
                    // a CompareTo result of 1 becomes -1.
                    if (result != 0)
                        return asc ? result : -result;
                }

                return 0;
            });
            return arrq.ToList();
        }

        public static List<PageInfo> ToPageInfos(this IList<rotation_rule_detail> rotations)
        {
            // A blank SORT_MODE_SC defaults to "ASC"; the field is written as
            // TABLE_NAME.ROTATION_FIELD, the form Sort splits.
            return rotations.Select(n =>
            {
                return new PageInfo
                {
                    SortField = n.TABLE_NAME + "." + n.ROTATION_FIELD,
                    SortDirection = string.IsNullOrEmpty(n.SORT_MODE_SC) ? "ASC" : n.SORT_MODE_SC
                };
            }).ToList();
        }
        /// <summary>
        /// list取区段
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="start">起始位置</param>
        /// <param name="end">结束位置</param>
        /// <returns></returns>
        public static List<T> Range<T>(this List<T> list, int start, int end)
        {
            // Both start and end are inclusive, e.g. start 2 and end 4 give the items at 2, 3 and
            // 4; a range past the list's end is cut short by Skip and Take, and start > end gives
            // an empty list.
            if (start > end)
            {
                return new List<T>();
            }
            return list.Skip(start).Take(end - start + 1).ToList();
        }
    }

}
