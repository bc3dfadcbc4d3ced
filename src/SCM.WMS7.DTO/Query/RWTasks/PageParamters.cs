/*
 * Carries paging and shaping settings as strings; PageIndex and PageSize default to 0 when not
 * set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public class PageParamters
    {
        public string Aggregates { get; set; }
        public string GroupBy { get; set; }
        public string OrderBy { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }
}
