/*
 * Records DESIGNATE_BY and DESIGNATE_DATE for one order line, with the responsible party, order id
 * and nullable line id; declared in the Query namespace.
 */
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingStockupDetailQueryDTO2
    {
        public string DESIGNATE_BY { get; set; }
        public DateTime? DESIGNATE_DATE { get; set; }
        public decimal? LINE_ID { get; set; }
        public string RESPONSIBLE_PARTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
