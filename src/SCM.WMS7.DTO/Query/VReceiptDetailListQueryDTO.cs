using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VReceiptDetailListQueryDTO
    {
        public decimal? ARRIVED_QTY { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public decimal LINE_ID { get; set; }
        public List<decimal> LINE_IDS { get; set; }
        public decimal ORIGINAL_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PALLETIZED_QTY { get; set; }
        public decimal PREQC_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public decimal REJECTED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
    }
}
