/*
 * Holds one line of a device task rule: module, order constraint, task issue, push, execute and
 * merge settings, carry rule and priority, with nested constraint details.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class DeviceTaskRuleDetailEditDTO
    {
        public List<ConstraintsDetailEditDTO> ConstraintsDetailEditDTOs { get; set; }
        public string DEVICE_TASK_RULE_ID { get; set; }
        /// <summary>
        /// Nullable here, unlike the decimal LINE_ID on the default settings.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string MODULE { get; set; }
        public string ORDER_CONSTRAINTS_ID { get; set; }
        public string TASK_EXECUTE_MODE { get; set; }
        public string TASK_ISSUED_MODE { get; set; }
        public string TASK_PUSH_MODE { get; set; }
        public string CARRY_RULE_ID { get; set; }
        public string TASK_MERGE_STATUS { get; set; }
        public decimal? TASK_PRIORITY { get; set; }
    }
}
