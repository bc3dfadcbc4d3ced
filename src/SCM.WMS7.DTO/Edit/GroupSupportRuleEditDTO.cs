/*
 * Holds a group support rule id with its flags IS_ACTIVE, IS_MIX_SKU, IS_MIX_LOT_ATTRIBUTE and
 * IS_TAILBOX_PALLET, all kept as strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class GroupSupportRuleEditDTO
    {
        public string GROUP_SUPPORT_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_MIX_LOT_ATTRIBUTE { get; set; }
        public string IS_MIX_SKU { get; set; }
        public string IS_TAILBOX_PALLET { get; set; }
    }
}
