using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The group_support_rule row as the UI edits and lists it (registered against group_support_rule with AddModelDto in RegisterOraModel).
    /// </summary>
    public class GroupSupportRuleQueryDTO
    {
        public string GROUP_SUPPORT_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_MIX_LOT_ATTRIBUTE { get; set; }
        public string IS_MIX_SKU { get; set; }
        public string IS_TAILBOX_PALLET { get; set; }
    }
}
