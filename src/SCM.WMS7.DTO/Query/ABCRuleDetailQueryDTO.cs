using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The abc_rule_detail row as the UI edits and lists it (registered against abc_rule_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ABCRuleDetailQueryDTO
    {
        public decimal? ABC_ACCUMULATIVE_TOTAL_PERCENT { get; set; }
        public decimal ABC_LEVEL { get; set; }
        public string ABC_RULE_ID { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
