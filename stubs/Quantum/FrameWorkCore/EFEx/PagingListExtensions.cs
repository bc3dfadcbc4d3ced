// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: list.PagingListDataAsync(search),
// the page of an in-memory list that a search asks for.
namespace Quantum.FrameWorkCore.EFEx
{
    using global::System.Collections.Generic;
    using global::System.Threading.Tasks;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch;

    public static class PagingListExtensions
    {
        /// <summary>The page of the list that the search's PageInfo asks for, as Pagination&lt;T&gt;.PagingListData gives it (the list's count goes to PageInfo.TotalCount).</summary>
        public static Task<List<T>> PagingListDataAsync<T>(this List<T> list, SearchParameters search)
        {
            return Task.FromResult(Pagination<List<T>>.PagingListData<T>(search, list));
        }
    }
}
