/*
 * Holds an operation check rule header: its id, its name and an active flag kept as a string.
 */
namespace SCM.WMS7.DTO.Query
{
    public class OperationCheckRuleQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string OPERATION_RULE_ID { get; set; }
        public string OPERATION_RULE_NAME { get; set; }
    }
}
