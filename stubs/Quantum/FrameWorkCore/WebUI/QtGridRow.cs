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

    /// <summary>One jqGrid row: its id and the record.</summary>
    public class QtGridRow<T>
    {
        public string id { get; set; }
        public T cell { get; set; }
    }
}
