using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptDetailLpnQueryDTO
    {
        public string AREA_ID { get; set; }
        public string LOC { get; set; }
        public object LPN_DTO { get; set; }
        public string LPN_ID { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string PO_ID { get; set; }
        public decimal? PO_LINE_ID { get; set; }
        public string PT_LOGICAL_LOC { get; set; }
        public string RECEIPT_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
