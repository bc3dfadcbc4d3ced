using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The sku_container_rule row as the UI edits and lists it (registered against sku_container_rule with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SkuContainerRuleQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string SKU_CONTAINER_RULE_ID { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public string SKU_CONTAINER_RULE_NAME { get; set; }
    }
}
