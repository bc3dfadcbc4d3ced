/*
 * Carries a task assignment rule's ID and its active flag, both as strings.
 */
namespace SCM.WMS7.DTO.Query
{
    public class TaskAssignRuleQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
    }
}
