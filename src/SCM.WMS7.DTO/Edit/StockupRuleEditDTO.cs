/*
 * Holds one stockup rule with its flags, constraint ids and field lines nested in
 * StockupRuleDetailList, with no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class StockupRuleEditDTO
    {
        public string IS_GENERATE_DEVICE_TASK { get; set; }
        public string IS_WHOLE_ORDER_STOCK { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
        public string STOCK_SETTING { get; set; }
        /// <summary>
        /// StockupRuleDetailList is null until assigned. Each line's STOCKUP_RULE_ID is separate
        /// from this one, so callers copy it across to keep them in step.
        /// </summary>
        public List<StockupRuleDetailEditDTO> StockupRuleDetailList { get; set; }
        public string DEVICE_TASK_CONSTRAINTS_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string ST_UDF1 { get; set; }
        public string TRACKING_LPN_CONSTRAINTS_ID { get; set; }
        public string TRACKING_NO_VERIFICATION { get; set; }
    }
}
