/*
 * A BOM validation rule's id, name and active flag as edited.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BomValidationRuleEditDTO
    {
        public string BOM_VALIDATION_RULE_ID { get; set; }
        public string BOM_VALIDATION_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
