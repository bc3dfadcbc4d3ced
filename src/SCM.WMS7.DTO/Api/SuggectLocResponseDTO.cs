using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SuggectLocResponseDTO
    {
        public string Batch { get; set; }
        public decimal? LimitQty { get; set; }
        public List<string> LocIds { get; set; }
        public string ReceiptId { get; set; }
        public task_assign_rule_detail RuleDetail { get; set; }
        public List<object> SuggestLocationList { get; set; }
    }
}
