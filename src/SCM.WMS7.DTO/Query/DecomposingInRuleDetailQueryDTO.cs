/*
 * Holds one line of a decomposing-in rule; LINE_ID here is a string, not a number.
 */
namespace SCM.WMS7.DTO.Query
{
    public class DecomposingInRuleDetailQueryDTO
    {
        public string DECOMPOSING_IN_RULE_ID { get; set; }
        public string LINE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
