/*
 * Carries a consumables match rule header: its ID, its name and an activity flag, all as strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ConsumablesMatchRuleEditDTO
    {
        public string CONSUMABLES_MATCH_RULE_ID { get; set; }
        public string CONSUMABLES_MATCH_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
