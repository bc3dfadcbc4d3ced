using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class RelaySelectionRuleDetailQueryDTO
    {
        public string GUID { get; set; }
        public decimal? SORT_ID { get; set; }
    }
}
