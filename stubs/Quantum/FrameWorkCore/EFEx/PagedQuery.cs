// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: the result of
// PageListAsync - the query of the page and the number of rows of the whole query.
namespace Quantum.FrameWorkCore.EFEx
{
    using global::System.Linq;

    public class PagedQuery<T>
    {
        public PagedQuery(IQueryable<T> query, int count)
        {
            Query = query;
            Count = count;
        }

        /// <summary>The rows of the page (not read yet).</summary>
        public IQueryable<T> Query { get; }

        /// <summary>The number of rows of the whole query (0 when it was not counted).</summary>
        public int Count { get; }
    }
}
