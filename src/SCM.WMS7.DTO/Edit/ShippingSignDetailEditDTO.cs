using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingSignDetailEditDTO
    {
        public int Id { get; set; }
        public string SHIPPING_HISTORY_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SIGNER { get; set; }
        public DateTime? SIGN_DATE { get; set; }
        public string SIGN_NUM { get; set; }
        public decimal? SIGN_QTY { get; set; }
    }
}
