/*
 * Holds the warehouse, rule ID and IS_DEFAULT flag of a validation OT rule, with the flag kept as
 * a string.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ValidationOtRuleQueryDTO
    {
        public string IS_DEFAULT { get; set; }
        public string VALIDATION_OT_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
