/*
 * A carton rule header: name, active flag and string flags for carton-first, provider-first, size
 * constraint and SKU mutual exclusion.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class CartonRuleEditDTO
    {
        public string CARTON_FIRST { get; set; }
        public string CARTON_RULE_ID { get; set; }
        public string CARTON_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public string SERVICE_PROVIDER_FIRST { get; set; }
        public string SIZE_CONSTRAINT { get; set; }
        public string SKU_MUTEX { get; set; }
    }
}
