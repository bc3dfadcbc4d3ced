using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptPoundDetailQueryDTO
    {
        public LpnQueryDTO LPN_DTO { get; set; }
        public string LPN_ID { get; set; }
        public string RECEIPT_LINE_ID { get; set; }
    }
}
