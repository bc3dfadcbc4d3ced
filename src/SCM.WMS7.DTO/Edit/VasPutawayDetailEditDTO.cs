using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasPutawayDetailEditDTO
    {
        public decimal? PUTAWAY_QTY { get; set; }
        public string TO_LOC { get; set; }
        public string VAS_FINISH_GUID { get; set; }
        public string VAS_ORDER_ID { get; set; }
    }
}
