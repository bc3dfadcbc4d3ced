using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasPickDetailEditDTO
    {
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string VAS_ORDER_ID { get; set; }
    }
}
