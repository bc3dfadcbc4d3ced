/*
 * The header of a workstation assignment rule: its id, its active flag and its module, all as
 * text.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class WorkstationAssignmentRuleEditDTO
    {
        public string WS_ASSIGNMENT_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string MODULE { get; set; }
    }
}
