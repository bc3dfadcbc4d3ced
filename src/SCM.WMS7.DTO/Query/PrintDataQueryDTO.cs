using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PrintDataQueryDTO
    {
        public string DetailSummary { get; set; }
        public List<billing_payable_detail> Details { get; set; }
        public string Header { get; set; }
        public string HeaderLayout { get; set; }
    }
}
