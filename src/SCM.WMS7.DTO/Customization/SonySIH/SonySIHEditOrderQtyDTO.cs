using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.SonySIH
{
    public class SonySIHEditOrderQtyDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string SKU_ID { get; set; }
    }
}
