/*
 * Holds a decomposing-in rule's id and its active flag.
 */
namespace SCM.WMS7.DTO.Query
{
    public class DecomposingInRuleQueryDTO
    {
        public string DECOMPOSING_IN_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
