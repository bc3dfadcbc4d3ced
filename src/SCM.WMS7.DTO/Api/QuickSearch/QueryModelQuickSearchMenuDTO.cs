using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QuickSearch
{
    public class QueryModelQuickSearchMenuDTO
    {
        public string Module { get; set; }
        public string Operation { get; set; }
        public string OrderId { get; set; }
        public global::Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters Search { get; set; }
    }
}
