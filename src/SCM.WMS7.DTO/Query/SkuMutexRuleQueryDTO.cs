using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The sku_mutex_rule row as the UI edits and lists it (registered against sku_mutex_rule with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SkuMutexRuleQueryDTO
    {
        public string SKU_MUTEX_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string SKU_MUTEX_RULE_NAME { get; set; }
    }
}
