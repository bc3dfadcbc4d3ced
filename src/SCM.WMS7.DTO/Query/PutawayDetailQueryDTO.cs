using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PutawayDetailQueryDTO
    {
        public decimal? ALREADY_PUTAWAY_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string EXTERNAL_RECEIPT_ID2 { get; set; }
        public decimal LINE_ID { get; set; }
        public decimal? LOC_PUTAWAY_QTY { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PICK_LOC { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string RECOMMEND_LOC { get; set; }
        public string SKU_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PT_STATUS_CODE { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
    }
}
