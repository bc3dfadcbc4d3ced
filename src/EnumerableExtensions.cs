/*
 * Extension helpers for sequences and queries: positional access, reading enum Description
 * attributes, mapping QueryMethod to search operator text, sorting by a property through a rank
 * dictionary, paging, projecting items to dynamic objects and joining strings. Sort and ThenBy
 * build on each other: Sort starts a dictionary-ranked ordering and ThenBy adds further keys to
 * it. The IQueryable Sort runs the framework paging query synchronously and writes the total row
 * count back into the PageInfo it receives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// IEnumerable扩展
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// 获取指定位置的数据
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static TSource Get<TSource>(this IEnumerable<TSource> source, int index)
        {
            // Returns default(TSource) when the index is out of range. Count() and the later First
            // or Take/Skip each enumerate the source, so a query source runs more than once.
            TSource result = default;
            int total = source.Count();
            if (index < 0)
            {
                // Negative indexes count from the end. With 5 items, -1 becomes 4 and -5 becomes
                // 0.
                index = total + index;
            }
            if (index < total && total > 0)
            {
                //如果是第一个，不能用Skip，否则会导致SQL错误
                if (index == 0) result = source.First();
                else
                    result = source.Take(index + 1).Skip(index).FirstOrDefault();
            }
            return result;
        }

        /// <summary>
        /// 获取枚举类的描述
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string GetDescription<TSource>(this TSource source) where TSource : struct
        {
            // The field is looked up by the value's name, so a value with no named field (a
            // combined or undefined enum value) finds no field and falls back to ToString().
            FieldInfo fi = source.GetType().GetField(source.ToString());
            if (fi != null)
            {
                DescriptionAttribute[] attributes =
                    (DescriptionAttribute[]) fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attributes != null && attributes.Length > 0)
                    return attributes[0].Description;
            }
            return source.ToString();
        }

        /// <summary>
        /// QueryMethod转换为linq操作符(字符串linq查询)
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string ToOp(this QueryMethod source)
        {
            switch (source)
            {
                case QueryMethod.Equal: return "==";
                case QueryMethod.NotEqual: return "<>";
                case QueryMethod.Contains: return "⊂";
                case QueryMethod.In: return "IN";
                case QueryMethod.NotIn: return "NOTIN";
                case QueryMethod.GT: return ">";
                case QueryMethod.GTE: return "≥";
                case QueryMethod.LT: return "<";
                case QueryMethod.LTE: return "≤";
                case QueryMethod.StartWith: return "sw";
                // Operators not listed, such as NotContains, raise a BusinessException whose text
                // joins the localized message with the localized method name.
                default: throw new BusinessException(C.R("Extensions_000001") + C.R(source.ToString()));
            }
        }

        /// <summary>
        /// List排序，使用字典处理自定义排序
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TSortType"></typeparam>
        /// <param name="data"></param>
        /// <param name="sortField"></param>
        /// <param name="dictionaries"></param>
        /// <returns></returns>
        public static IOrderedEnumerable<T> Sort<T, TSortType>(this IEnumerable<T> data, string sortField,
            Dictionary<TSortType, int> dictionaries) where T : class
        {
            // The property lookup is case-sensitive. When no property matches, the input is
            // returned as IOrderedEnumerable in its original order.
            var prop = typeof(T).GetProperty(sortField);
            if (prop == null) return data as IOrderedEnumerable<T> ?? data.OrderBy(n => 0);
            Type sortType = typeof(TSortType);
            return data.OrderBy(n =>
            {
                // Each property value is converted to TSortType before the dictionary lookup, so
                // the dictionary key type need not equal the property type.
                TSortType sortValue = (TSortType) Convert.ChangeType(prop.GetValue(n), sortType);
                // Values missing from the dictionary get int.MaxValue and sort after every mapped
                // value; OrderBy is stable, so they keep their input order. Example: ranks
                // {"B":0,"A":1} on items A, C, B give B, A, C.
                return sortValue == null || !dictionaries.ContainsKey(sortValue) ? int.MaxValue : dictionaries[sortValue];
            });
        }

        /// <summary>
        /// List排序，使用字典处理自定义排序
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TSortType"></typeparam>
        /// <param name="data"></param>
        /// <param name="sortField"></param>
        /// <param name="dictionaries"></param>
        /// <returns></returns>
        public static IOrderedEnumerable<T> ThenBy<T, TSortType>(this IOrderedEnumerable<T> data, string sortField,
            Dictionary<TSortType, int> dictionaries) where T : class
        {
            var prop = typeof(T).GetProperty(sortField);
            // An unknown property name adds no key and returns the existing ordering unchanged.
            if (prop == null) return data;
            Type sortType = typeof(TSortType);
            return data.ThenBy(n =>
            {
                TSortType sortValue = (TSortType) Convert.ChangeType(prop.GetValue(n), sortType);
                return sortValue == null || !dictionaries.ContainsKey(sortValue) ? int.MaxValue : dictionaries[sortValue];
            });
        }

        /// <summary>
        ///对list数据分页
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        public static List<TSource> Pagination<TSource>(this IEnumerable<TSource> source, PageInfo pageInfo)
            where TSource : class
        {
            // A null pageInfo returns every item, reusing the list when the source already is one.
            if (pageInfo == null) return source as List<TSource> ?? source.ToList();
            return
                Quantum.FrameWorkCore.EFEx.Pagination<TSource>.PagingListData<TSource>(
                    new SearchParameters() {PageInfo = pageInfo}, source as List<TSource> ?? source.ToList());
        }

        /// <summary>
        /// 查询排序分页放回数据
        /// </summary>
        /// <returns>The page.</returns>
        /// <param name="source">Source.</param>
        /// <param name="page">Page.</param>
        public static List<TSource> Sort<TSource>(this IQueryable<TSource> source, PageInfo page,
            CancellationToken cancellationToken = default)
        {
            // A SkipCount of 0 means the skip is derived from the page index. The async call is
            // blocked on with .Result, so this runs synchronously on the calling thread.
            var count = source.PageListAsync(page.SkipCount == 0 ? page.GetSkipCountByPageIndex() : page.SkipCount,
                page.PageSize, page.SortField, page.SortDirection, true, cancellationToken).Result;
            var result = count.Query.ToList();
            // The total row count is stored on the caller's PageInfo, so callers read
            // page.TotalCount after this call.
            page.TotalCount = count.Count;
            return result;
        }

        /// <summary>
        /// 将List转换为动态类型,不设置返回字段
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <param name="includeFields">显示字段</param>
        /// <returns></returns>
        public static List<dynamic> ToDynamic<TSource>(this IEnumerable<TSource> source, List<string> includeFields)
            where TSource : class
        {
            if (source == null)
                return new List<dynamic>();
            // With no field list the items are returned as they are, with all their properties.
            if (includeFields == null || includeFields.Count == 0)
                return source.Cast<dynamic>().ToList();
            var includeProperties = typeof(TSource)
                .GetProperties().Where(n => includeFields.Contains(n.Name));
            var result = new List<dynamic>();
            foreach (var item in source)
            {
                // Each item becomes an ExpandoObject holding only the selected properties, filled
                // through its dictionary interface.
                IDictionary<string, object> oItem = new System.Dynamic.ExpandoObject();
                foreach (var prop in includeProperties)
                {
                    oItem.Add(prop.Name, prop.GetValue(item));
                }
                result.Add(oItem);
            }
            return result;
        }

        /// <summary>
        /// 字符串集合排序后，使用符号连接字符串
        /// </summary>
        /// <param name="source"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        public static string ToUnqiue(this IEnumerable<string> source, char delimiter = ',')
        {
            // Sorts with the default string comparer and then joins; duplicates are kept, so
            // {"b","a","b"} gives "a,b,b".
            return string.Join<string>(delimiter, source.OrderBy(n => n));
        }
    }
}
