using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VasPutawayDetailQueryDTO
    {
        public decimal? PUTAWAY_QTY { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_PUTAWAY_GUID { get; set; }
    }
}
