using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceiptDetailHistoryDto
    {
        public string EXTERNAL_LOT { get; set; }
        public string LPN_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
    }
}
