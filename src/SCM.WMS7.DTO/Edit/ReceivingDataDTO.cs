using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceivingDataDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string INBOUND_ID { get; set; }
        public string LOC { get; set; }
        public string PO_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public string SKU_ID { get; set; }
    }
}
