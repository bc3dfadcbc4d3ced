/*
 * Carries a device task rule header: ID, name and activity flag.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DeviceTaskRuleEditDTO
    {
        public string DEVICE_TASK_RULE_ID { get; set; }
        public string DEVICE_TASK_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
