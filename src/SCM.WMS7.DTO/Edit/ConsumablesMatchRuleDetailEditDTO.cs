/*
 * Holds one detail line of a consumables match rule, keyed by the rule ID and a decimal LINE_ID,
 * with an activity flag and two regirst fields.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ConsumablesMatchRuleDetailEditDTO
    {
        public string CONSUMABLES_MATCH_RULE_ID { get; set; }
        public string CONSUMABLES_REGIRST_PROCESS { get; set; }
        public string CONSUMABLES_REGIRST_TYPE { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
