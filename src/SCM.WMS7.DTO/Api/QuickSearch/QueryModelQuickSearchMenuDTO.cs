/*
 * Combines a QuickSearchMenuDTO, operation and order text, and a list of dynamic-search
 * ConditionItem entries, each null until assigned.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QuickSearch
{
    public class QueryModelQuickSearchMenuDTO
    {
        public QuickSearchMenuDTO Module { get; set; }
        public string Operation { get; set; }
        public string OrderId { get; set; }
        public List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> Search { get; set; }
    }
}
