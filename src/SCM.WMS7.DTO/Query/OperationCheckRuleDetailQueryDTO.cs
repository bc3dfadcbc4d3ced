/*
 * Holds one detail line of an operation check rule: module and operation names, a message
 * template, an active flag kept as a string, and a line number that reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Query
{
    public class OperationCheckRuleDetailQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string MODULE_NAME { get; set; }
        public string OPERATION_NAME { get; set; }
        public string OPERATION_RULE_ID { get; set; }
        public string TEMPLATE_MSG { get; set; }
    }
}
