using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PutawayRuleDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string OrderContraintValue { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string PUTAWAY_STRATEGY_ID { get; set; }
        public string PutawayStrategyValue { get; set; }
        public string ReceivingContraintValue { get; set; }
        public string SkuContraintValue { get; set; }
        public string WH_ID { get; set; }
        public string IS_GENERATE_DEVICE_TASK { get; set; }
    }
}
