/*
 * Holds an early warning rule header: its id, module and type, OWNER_ID, TIMER_ID and an IS_ACTIVE
 * flag string.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class EarlyWarningRuleEditDTO
    {
        public string EARLY_WARNING_MODULE { get; set; }
        public string EARLY_WARNING_RULE_ID { get; set; }
        public string EARLY_WARNING_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string TIMER_ID { get; set; }
        public string OWNER_ID { get; set; }
    }
}
