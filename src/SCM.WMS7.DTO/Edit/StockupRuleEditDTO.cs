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
        public List<StockupRuleDetailEditDTO> StockupRuleDetailList { get; set; }
    }
}
