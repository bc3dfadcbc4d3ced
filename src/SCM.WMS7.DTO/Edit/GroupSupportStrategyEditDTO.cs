/*
 * Holds one group support strategy: its name, a GROUP_SUPPORT_RULE_ID shared by name with
 * GroupSupportRuleEditDTO, first, second and big-SKU container ids, flag strings, and an int
 * LINE_ID that reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class GroupSupportStrategyEditDTO
    {
        public string GROUP_SUPPORT_STRATEGY_ID { get; set; }
        public string BIG_SKU_FIRST_CONTAINER_ID { get; set; }
        public string GROUP_SUPPORT_RULE_ID { get; set; }
        public string GROUP_SUPPORT_STRATEGY_NAME { get; set; }
        public string IS_SAME_PACKING { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public int LINE_ID { get; set; }
        public string SKU_FIRST_CONTAINER_ID { get; set; }
        public string SKU_SECOND_CONTAINER_ID { get; set; }
    }
}
