// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI), which can't be had: turns one page of
// query results into the JSON shape a jqGrid reads ({ page, total, records, rows }, each row with its id),
// paging figures taken from the search's PageInfo. src/ reaches it by reflection (Convert2JqGrid<T, TKey>).
namespace Quantum.FrameWorkCore.WebUI
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Linq.Expressions;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch;

    public class QtGrid
    {
        /// <summary>
        /// The jqGrid data of <paramref name="datas"/> (the current page): page number, page count and record
        /// count from the search's PageInfo (records: its TotalCount, else the number of rows), and the rows with
        /// the id that <paramref name="idSelector"/> reads.
        /// </summary>
        public static QtGridData<T> Convert2JqGrid<T, TKey>(SearchParameters search, IEnumerable<T> datas, Expression<Func<T, TKey>> idSelector,
            string udfDisplayForQueryGuid = "", bool renderHiddenColumn = true)
        {
            var rows = (datas ?? Enumerable.Empty<T>()).ToList();
            var pageInfo = search?.PageInfo;
            var records = pageInfo != null && pageInfo.TotalCount > 0 ? pageInfo.TotalCount : rows.Count;
            var pageSize = pageInfo != null && pageInfo.IsPaging && pageInfo.PageSize > 0 && pageInfo.PageSize != int.MaxValue ? pageInfo.PageSize : Math.Max(records, 1);
            var id = idSelector?.Compile();
            return new QtGridData<T>
            {
                page = pageInfo != null && pageInfo.CurrentPage > 0 ? pageInfo.CurrentPage : 1,
                total = (int)Math.Ceiling(records / (double)pageSize),
                records = records,
                rows = rows.Select(r => new QtGridRow<T> { id = id == null ? null : global::System.Convert.ToString(id(r)), cell = r }).ToList()
            };
        }
    }
}
