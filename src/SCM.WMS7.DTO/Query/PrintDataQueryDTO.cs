/*
 * Print payload built from PrintData groups for the header, the details and the detail summary,
 * plus a header layout given as plain strings.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PrintDataQueryDTO
    {
        public List<PrintData> DetailSummary { get; set; }
        public List<PrintData> Details { get; set; }
        public List<PrintData> Header { get; set; }
        public List<string> HeaderLayout { get; set; }
    }
}
