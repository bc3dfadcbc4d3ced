using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// In-memory paging: sort by field names ("A,B" with directions "ASC,DESC" or "A DESC"), skip
    /// and take, and report the total before paging.
    /// </summary>
    public static class Pagination<T>
    {
        /// <summary>
        /// Sorts and pages a query. total is the count before paging (counted only when
        /// getTotal is true, otherwise -1).
        /// </summary>
        public static IQueryable<T> PageList(IQueryable<T> source, int skip, int take, string sortField, string sortDirection, out int total, bool getTotal = true)
        {
            total = getTotal ? source.Count() : -1;
            var sorted = Sort(source, new global::Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo { SortField = sortField, SortDirection = sortDirection });
            if (skip > 0)
            {
                sorted = sorted.Skip(skip);
            }
            if (take > 0 && take < int.MaxValue)
            {
                sorted = sorted.Take(take);
            }
            return sorted;
        }

        /// <summary>
        /// Pages a list (T is the list type, such as List&lt;X&gt;) by the page info of the search
        /// parameters, and stores the total count in it.
        /// </summary>
        public static T PagingListData(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters, T data)
        {
            if (data == null || searchParameters?.PageInfo == null || !(data is IList list))
            {
                return data;
            }
            var pageInfo = searchParameters.PageInfo;
            global::System.Type itemType = typeof(T).IsArray ? typeof(T).GetElementType()
                : typeof(T).GetInterfaces().Concat(new[] { typeof(T) })
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    .Select(i => i.GetGenericArguments()[0]).FirstOrDefault() ?? typeof(object);
            var method = typeof(Pagination<T>).GetMethod(nameof(PageItems), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static)
                .MakeGenericMethod(itemType);
            var paged = (IList)method.Invoke(null, new object[] { list, pageInfo });
            if (typeof(T).IsArray)
            {
                var array = global::System.Array.CreateInstance(itemType, paged.Count);
                paged.CopyTo(array, 0);
                return (T)(object)array;
            }
            var result = (IList)global::System.Activator.CreateInstance(typeof(T));
            foreach (var item in paged)
            {
                result.Add(item);
            }
            return (T)result;
        }

        private static List<TItem> PageItems<TItem>(IList source, global::Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo pageInfo)
        {
            var query = source.Cast<TItem>().AsQueryable();
            if (pageInfo.IsGetTotalCount)
            {
                pageInfo.TotalCount = source.Count;
            }
            query = Pagination<TItem>.Sort(query, pageInfo);
            if (pageInfo.IsPaging)
            {
                int skip = pageInfo.SkipCount > 0 ? pageInfo.SkipCount : pageInfo.GetSkipCountByPageIndex();
                if (skip > 0)
                {
                    query = query.Skip(skip);
                }
                if (pageInfo.PageSize > 0 && pageInfo.PageSize < int.MaxValue)
                {
                    query = query.Take(pageInfo.PageSize);
                }
            }
            return query.ToList();
        }

        internal static IQueryable<T> Sort(IQueryable<T> source, global::Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo pageInfo)
        {
            bool first = true;
            foreach (var sort in pageInfo.SplitSortField())
            {
                var property = typeof(T).GetProperties().FirstOrDefault(p => string.Equals(p.Name, sort.Key, global::System.StringComparison.OrdinalIgnoreCase));
                if (property == null)
                {
                    continue;
                }
                var parameter = Expression.Parameter(typeof(T), "n");
                var lambda = Expression.Lambda(Expression.Property(parameter, property), parameter);
                bool desc = sort.Value == "DESC";
                string name = first ? (desc ? "OrderByDescending" : "OrderBy") : (desc ? "ThenByDescending" : "ThenBy");
                source = (IQueryable<T>)typeof(Queryable).GetMethods()
                    .First(m => m.Name == name && m.GetParameters().Length == 2)
                    .MakeGenericMethod(typeof(T), property.PropertyType)
                    .Invoke(null, new object[] { source, lambda });
                first = false;
            }
            return source;
        }
    }
}
