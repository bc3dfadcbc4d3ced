using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Telvovik
{
    public class PutawayStrategyCustomizedQueryDTO
    {
        public string AREA_ID { get; set; }
        public decimal? AREA_RATIO { get; set; }
        public string LOC { get; set; }
        public decimal? LOC_SURPLUS_LPN_QTY { get; set; }
    }
}
