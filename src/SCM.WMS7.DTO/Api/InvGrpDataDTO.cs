/*
 * Holds one inventory row keyed by LOC, LPN_ID, OWNER_ID and SKU_ID. It has a nullable available
 * quantity and nullable produce and expire dates.
 */
using System;
namespace SCM.WMS7.DTO.Api
{
    public class InvGrpDataDTO
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
    }
}
