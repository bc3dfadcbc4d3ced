// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: query.PageListAsync(...),
// a page of a query with the count of the whole (counted by the database when the query is EF's).
// Also query.SafeToListAsync() and query.Pagation(pageInfo).
namespace Quantum.FrameWorkCore.EFEx
{
    using global::System.Linq;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::Microsoft.EntityFrameworkCore;
    using global::Microsoft.EntityFrameworkCore.Query;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch;

    public static class PagingQueryableExtensions
    {
        /// <summary>The rows of one page of the query as pageInfo says (sort, page, size); with IsGetTotalCount the count of the whole goes into pageInfo.TotalCount.</summary>
        public static global::System.Collections.Generic.List<T> Pagation<T>(this IQueryable<T> query, PageInfo pageInfo)
        {
            return RepositoryCore.Page(query, pageInfo, out _, pageInfo != null && pageInfo.IsGetTotalCount).ToList();
        }

        /// <summary>The rows of the query as a list: read asynchronously when the query is EF's, else at once; empty for a null query.</summary>
        public static Task<global::System.Collections.Generic.List<T>> SafeToListAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default)
        {
            if (source == null)
                return Task.FromResult(new global::System.Collections.Generic.List<T>());
            return source.Provider is IAsyncQueryProvider ? source.ToListAsync(cancellationToken) : Task.FromResult(source.ToList());
        }

        /// <summary>The page of the query (sorted, skip rows, take rows) with the count of the whole in total, as Pagination&lt;T&gt;.PageList does.</summary>
        public static IQueryable<T> PageList<T>(this IQueryable<T> query, int skip, int take, string sortField, string sortDirection, out int total, bool isTotal = true)
        {
            return Pagination<T>.PageList(query, skip, take, sortField, sortDirection, out total, isTotal);
        }

        public static async Task<PagedQuery<T>> PageListAsync<T>(this IQueryable<T> source, int skipCount, int pageSize, string sortField, string sortDirection,
            bool isTotal = true, CancellationToken cancellationToken = default)
        {
            int count = 0;
            if (isTotal)
                count = source.Provider is IAsyncQueryProvider
                    ? await source.CountAsync(cancellationToken).ConfigureAwait(false)
                    : source.Count();
            var query = QueryableSearcher.ApplySort(source, sortField, sortDirection);
            if (skipCount > 0)
                query = query.Skip(skipCount);
            if (pageSize > 0 && pageSize < int.MaxValue)
                query = query.Take(pageSize);
            return new PagedQuery<T>(query, count);
        }
    }
}
