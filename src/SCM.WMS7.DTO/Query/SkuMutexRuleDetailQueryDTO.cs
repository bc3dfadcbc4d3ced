using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The sku_mutex_rule_detail row as the UI edits and lists it (registered against sku_mutex_rule_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SkuMutexRuleDetailQueryDTO
    {
        public string CONSTRAINT_ID { get; set; }
        public string FREIGHT_CLASS_SC { get; set; }
        public string GUID { get; set; }
        public string LIEF_CYCLE { get; set; }
        public decimal LINE_ID { get; set; }
        public int MAX_SKU_MUTEX_COUNT { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID2 { get; set; }
        public string SKU_FEATURES { get; set; }
        public string SKU_MUTEX_RULE_ID { get; set; }
        public string SKU_MUTEX_TYPE { get; set; }
        public string TEMPERATURE_PSC { get; set; }
    }
}
