/*
 * Carries a paged query result whose data is a list of strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Excel
{
    public class PagedQueryResult
    {
        public List<string> Data { get; set; }
    }
}
