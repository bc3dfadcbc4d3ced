/*
 * Carries a putaway strategy header with two child lists, PutawayStrategySqlEditList and
 * putaway_strategy_detail. Both lists are null on a new instance, so code that reads them must
 * check for null before iterating.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PutawayStrategyEditDTO
    {
        public string PUTAWAY_STRATEGY_ID { get; set; }
        public List<PutawayStrategySqlEditDTO> PutawayStrategySqlEditList { get; set; }
        public List<PutawayStrategyDetailEditDTO> putaway_strategy_detail { get; set; }
        public string BUSINESS_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PROCESS_LOGIC_SC { get; set; }
        public string RULE_CALL_NAME { get; set; }
        public string RULE_PARAMETER { get; set; }
        public string STRATEGY_SQL { get; set; }
        public string WH_ID { get; set; }
    }
}
