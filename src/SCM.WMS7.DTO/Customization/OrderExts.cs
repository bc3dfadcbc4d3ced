/*
 * Groups an external identifier with its shipping order and waybill numbers.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class OrderExts
    {
        public string ExternalId { get; set; }
        public string ShippingOrderId { get; set; }
        public string WaybillNo { get; set; }
    }
}
