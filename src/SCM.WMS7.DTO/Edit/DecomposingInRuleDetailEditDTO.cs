/*
 * Holds a decomposing-in rule detail line; its LINE_ID is a string here, not a number.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DecomposingInRuleDetailEditDTO
    {
        public string DECOMPOSING_IN_RULE_ID { get; set; }
        public string LINE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
