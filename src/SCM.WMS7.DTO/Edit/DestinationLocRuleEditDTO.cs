/*
 * Carries a destination location rule header: ID, name, destination location type, task source and
 * activity flag.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DestinationLocRuleEditDTO
    {
        public string DESTINATION_LOC_RULE_ID { get; set; }
        public string DESTINATION_LOC_RULE_NAME { get; set; }
        public string DESTINATION_LOC_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string TASK_SOURCE { get; set; }
    }
}
