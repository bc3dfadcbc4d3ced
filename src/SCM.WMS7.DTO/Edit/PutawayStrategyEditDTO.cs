using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PutawayStrategyEditDTO
    {
        public string PUTAWAY_STRATEGY_ID { get; set; }
        public List<PutawayStrategySqlEditDTO> PutawayStrategySqlEditList { get; set; }
        public List<PutawayStrategyDetailEditDTO> putaway_strategy_detail { get; set; }
    }
}
