/*
 * Holds a converge rule's id, name and active flag as strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LocationConvergeRuleEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string LOC_CONVERGE_RULE_ID { get; set; }
        public string LOC_CONVERGE_RULE_NAME { get; set; }
    }
}
