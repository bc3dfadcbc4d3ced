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

    /// <summary>The data of a jqGrid page.</summary>
    public class QtGridData<T>
    {
        public int page { get; set; }
        public int total { get; set; }
        public int records { get; set; }
        public List<QtGridRow<T>> rows { get; set; }
    }
}
