// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: a page of a query or of a
// list, sorted by "FIELD [ASC|DESC],..." (fields that T does not have are left out).
namespace Quantum.FrameWorkCore.EFEx
{
    using global::System.Collections.Generic;
    using global::System.Linq;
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
            query = QueryableSearcher.ApplySort(query, sortField, sortDirection);
            if (skip > 0)
                query = query.Skip(skip);
            if (take > 0 && take < int.MaxValue)
                query = query.Take(take);
            return query;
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
            return RepositoryCore.Page(list.AsQueryable(), pageInfo, out _, true).ToList();
        }
    }
}
