// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: a page of a query or of a
// list, sorted by "FIELD [ASC|DESC],..." (fields that the rows do not have are left out).
namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch;

    public static class Pagination<T>
    {
        /// <summary>
        /// The rows from <paramref name="skip"/> on, at most <paramref name="take"/> of them (all when take is 0 or
        /// less), in the given order; <paramref name="total"/> is the number of rows of the whole query when
        /// <paramref name="isTotal"/>, else 0.
        /// </summary>
        public static IQueryable<T> PageList(IQueryable<T> query, int skip, int take, string sortField, string sortDirection, out int total, bool isTotal = true)
        {
            total = isTotal ? query.Count() : 0;
            query = Sort(query, new PageInfo { SortField = sortField, SortDirection = sortDirection });
            if (skip > 0)
                query = query.Skip(skip);
            if (take > 0 && take < int.MaxValue)
                query = query.Take(take);
            return query;
        }

        /// <summary>The query in the order of the page info (as it is without one).</summary>
        public static IQueryable<T> Sort(IQueryable<T> query, PageInfo pageInfo)
        {
            return pageInfo == null ? query : QueryableSearcher.ApplySort(query, pageInfo.SortField, pageInfo.SortDirection);
        }

        /// <summary>
        /// The page of the list that the search's PageInfo asks for (the whole list without one); the list's
        /// count is written to PageInfo.TotalCount.
        /// </summary>
        public static List<TItem> PagingListData<TItem>(SearchParameters searchParameters, List<TItem> list)
        {
            var pageInfo = searchParameters?.PageInfo;
            if (list == null || pageInfo == null)
                return list;
            return PageItems<TItem>(list, pageInfo);
        }

        /// <summary>The same for T a list or array type: the page as a new T.</summary>
        public static T PagingListData(SearchParameters searchParameters, T data)
        {
            var pageInfo = searchParameters?.PageInfo;
            if (data == null || pageInfo == null || !(data is IList list))
                return data;
            var itemType = typeof(T).IsArray
                ? typeof(T).GetElementType()
                : typeof(T).GetInterfaces().Concat(new[] { typeof(T) })
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    .Select(i => i.GetGenericArguments()[0]).FirstOrDefault() ?? typeof(object);
            var page = (IList)typeof(Pagination<T>).GetMethod(nameof(PageItems), BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(itemType).Invoke(null, new object[] { list, pageInfo });
            if (typeof(T).IsArray)
            {
                var array = Array.CreateInstance(itemType, page.Count);
                page.CopyTo(array, 0);
                return (T)(object)array;
            }
            var result = (IList)Activator.CreateInstance(typeof(T));
            foreach (var item in page)
                result.Add(item);
            return (T)result;
        }

        private static List<TItem> PageItems<TItem>(IList source, PageInfo pageInfo)
        {
            pageInfo.TotalCount = source.Count;
            return RepositoryCore.Page(source.Cast<TItem>().AsQueryable(), pageInfo, out _, false).ToList();
        }
    }
}
