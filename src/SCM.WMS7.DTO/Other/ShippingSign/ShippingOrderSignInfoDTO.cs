using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.ShippingSign
{
    public class ShippingOrderSignInfoDTO
    {
        public string ORDER_STATUS_DESCR { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE_DESCR { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? TOTAL_NOTSIGN_QTY { get; set; }
        public decimal? TOTAL_SIGN_QTY { get; set; }
    }
}
