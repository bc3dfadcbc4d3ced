/*
 * Carries one detail row of a distribute rule, keyed by DISTRIBUTE_RULE_ID and LINE_ID. Its
 * switches are strings rather than bools, and LINE_ID reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DistributeRuleDetailEditDTO
    {
        public string DISTRIBUTE_RULE_ID { get; set; }
        public int LINE_ID { get; set; }
        public string IS_BINDING_CONTAINER { get; set; }
        public string IS_CONTAINS_ORDERPOOL { get; set; }
        public string IS_HIDE_LOT { get; set; }
        public string ROUND_MODE { get; set; }
        public string SECOND_SURPLUS_HANDLE { get; set; }
        public string SURPLUS_HANDLE { get; set; }
    }
}
