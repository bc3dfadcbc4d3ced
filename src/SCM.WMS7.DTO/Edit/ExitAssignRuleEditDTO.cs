/*
 * Holds an exit assign rule header: its id, its name and an IS_ACTIVE flag string.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ExitAssignRuleEditDTO
    {
        public string EXIT_ASSIGN_RULE_ID { get; set; }
        public string EXIT_ASSIGN_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
