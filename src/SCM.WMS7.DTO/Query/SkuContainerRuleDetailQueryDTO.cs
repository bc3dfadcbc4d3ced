using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The sku_container_rule_detail row as the UI edits and lists it (registered against sku_container_rule_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SkuContainerRuleDetailQueryDTO
    {
        public decimal? BOTTOMING_QTY { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CONTAINER_TYPE { get; set; }
        public decimal? HEAPPLATE_QTY { get; set; }
        public int LINE_ID { get; set; }
        public decimal? MIN_GROUP_SUPPORT_QTY { get; set; }
        public string SKU_CONTAINER_RULE_ID { get; set; }
    }
}
