/*
 * Carries a data default rule header: its ID and an activity flag.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DataDefaultRuleEditDTO
    {
        public string DATA_DEFAULT_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
