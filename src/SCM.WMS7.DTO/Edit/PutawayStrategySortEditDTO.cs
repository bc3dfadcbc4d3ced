using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PutawayStrategySortEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string PUTAWAY_STRATEGY_ID { get; set; }
    }
}
