using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The sorter_rule_detail row as the UI edits and lists it (registered against sorter_rule_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SorterRuleDetailQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string SORTER_RULE_ID { get; set; }
        public decimal SORTING_PORT { get; set; }
    }
}
