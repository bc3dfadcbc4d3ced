/*
 * Describes one default-value setting under a device task rule line: the target table and field, a
 * source table and field or a fixed default, a must-evaluate flag, and its constraint with the
 * constraint detail rows.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class DeviceTaskRuleDetailDefaultEditDTO
    {
        public string CONSTRAINTS_ID { get; set; }
        /// <summary>
        /// Null until assigned; holds the constraint detail rows that go with CONSTRAINTS_ID.
        /// </summary>
        public List<ConstraintsDetailEditDTO> ConstraintsDetailEditDTOs { get; set; }
        public decimal? DETAIL_LINE_ID { get; set; }
        public string DEVICE_TASK_RULE_ID { get; set; }
        public string FIELD { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string TABLE_NAME { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string FIXED_DEFAULT_VALUE { get; set; }
        public string FROM_FIELD { get; set; }
        public string FROM_TABLE_NAME_SC { get; set; }
        public string IS_MUST_EVALUATION { get; set; }
    }
}
