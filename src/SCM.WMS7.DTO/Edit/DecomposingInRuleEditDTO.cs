/*
 * Carries a decomposing-in rule header: its ID and an activity flag.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DecomposingInRuleEditDTO
    {
        public string DECOMPOSING_IN_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
