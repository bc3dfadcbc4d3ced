/*
 * Describes one destination location rule detail line: constraint IDs and texts for the
 * destination, the order and the task detail, an implementation method, and the nested sort rows.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class DestinationLocRuleDetailEditDTO
    {
        public string DESTINATION_CONSTRAINTS { get; set; }
        public string DESTINATION_CONSTRAINTS_ID { get; set; }
        public string DESTINATION_LOC_RULE_ID { get; set; }
        public string GUID { get; set; }
        public string IMPLEMENTATION_METHOD { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string ORDER_CONSTRAINTS { get; set; }
        public string ORDER_CONSTRAINTS_ID { get; set; }
        /// <summary>
        /// Null until assigned; each row carries its own rule ID and a nullable LINE_ID.
        /// </summary>
        public List<DestinationLocRuleSortEditDTO> RULE_DETAIL_SORT { get; set; }
        public string TASK_DETAIL_CONSTRAINTS { get; set; }
        public string TASK_DETAIL_CONSTRAINTS_ID { get; set; }
    }
}
