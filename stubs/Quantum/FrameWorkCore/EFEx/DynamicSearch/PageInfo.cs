// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx.DynamicSearch
{
    using global::System;
    using global::System.Collections.Generic;

    /// <summary>
    /// Paging and sorting of a search. CurrentPage counts from 1. PageSize is int.MaxValue (no
    /// limit) until set; 0 or less also means no limit. SortField may hold several fields separated by commas, each optionally followed
    /// by ASC or DESC ("OWNER_ID ASC,SETTING_ID DESC"); SortDirection applies to the fields that
    /// carry no direction of their own (it may also be a comma list matching the fields).
    /// </summary>
    public class PageInfo
    {
        public int CurrentPage { get; set; } = 1;

        public int PageSize { get; set; } = int.MaxValue;

        public string SortField { get; set; }

        public string SortDirection { get; set; }

        /// <summary>Whether the search is cut into pages (Skip/Take) at all.</summary>
        public bool IsPaging { get; set; } = true;

        /// <summary>Rows matching the search, written back by the paged queries.</summary>
        public int TotalCount { get; set; }

        /// <summary>Whether the paged queries count the matching rows into TotalCount.</summary>
        public bool IsGetTotalCount { get; set; } = true;

        /// <summary>Explicit number of rows to skip; 0 means "derive it from CurrentPage".</summary>
        public int SkipCount { get; set; }

        public int GetSkipCountByPageIndex()
        {
            if (PageSize <= 0)
            {
                return 0;
            }
            long skip = (long)Math.Max(CurrentPage - 1, 0) * PageSize;
            return skip > int.MaxValue ? int.MaxValue : (int)skip;
        }

        /// <summary>The number of rows to skip: SkipCount when set, otherwise from CurrentPage.</summary>
        internal int EffectiveSkip => SkipCount > 0 ? SkipCount : GetSkipCountByPageIndex();

        public int GetTotalPage()
        {
            if (PageSize <= 0)
            {
                return TotalCount > 0 ? 1 : 0;
            }
            return (int)(((long)TotalCount + PageSize - 1) / PageSize);
        }

        /// <summary>
        /// The sort, one PageInfo per field with its SortField and SortDirection ("ASC" or "DESC"), in the order given.
        /// </summary>
        public List<PageInfo> SplitSortField()
        {
            var result = new List<PageInfo>();
            if (string.IsNullOrWhiteSpace(SortField))
            {
                return result;
            }
            var fields = SortField.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var dirs = (SortDirection ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < fields.Length; i++)
            {
                var parts = fields[i].Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                string dir = parts.Length > 1 ? parts[1] : (dirs.Length > i ? dirs[i] : (dirs.Length > 0 ? dirs[dirs.Length - 1] : "ASC"));
                dir = dir.Trim().StartsWith("DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
                // A field named twice keeps its last direction, in its first place.
                var existing = result.Find(n => string.Equals(n.SortField, parts[0], StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    existing.SortDirection = dir;
                }
                else
                {
                    result.Add(new PageInfo { SortField = parts[0], SortDirection = dir });
                }
            }
            return result;
        }
    }
}
