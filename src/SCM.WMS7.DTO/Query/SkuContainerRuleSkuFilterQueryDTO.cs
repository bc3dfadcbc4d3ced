using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The vscr_sku_filter_list row as the UI edits and lists it (registered against vscr_sku_filter_list with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SkuContainerRuleSkuFilterQueryDTO
    {
        public string GUID { get; set; }
        public int LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_CONTAINER_RULE_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
