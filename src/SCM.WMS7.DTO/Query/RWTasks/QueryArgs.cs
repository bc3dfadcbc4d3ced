/*
 * Carries a query's filter as a list of framework ConditionItem entries, plus grouping, ordering
 * and aggregate strings and a page index and size.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public class QueryArgs
    {
        public string Aggregates { get; set; }
        public List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> Filter { get; set; }
        public string GroupField { get; set; }
        public string OrderField { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }
}
