using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The sorter_rule row as the UI edits and lists it (registered against sorter_rule with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SorterRuleQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string SORTER_RULE_ID { get; set; }
        public decimal SORTER_RULE_UDF1 { get; set; }
    }
}
