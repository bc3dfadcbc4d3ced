/*
 * Holds a generate task rule header with its BILL_TYPE and EXCUTE_MODE and the ids of a grid port
 * rule and a loc converge rule, all as strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class GenerateTaskRuleEditDTO
    {
        public string GENERATE_TASK_RULE_ID { get; set; }
        public string GENERATE_TASK_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public string BILL_TYPE { get; set; }
        public string EXCUTE_MODE { get; set; }
        public string GRID_PORT_RULE_ID { get; set; }
        public string LOC_CONVERGE_RULE_ID { get; set; }
    }
}
