using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    /// <summary>An order's transport as OutboundInfoService's transport import selects it from v_shipping_list: the members are that select list (Select(p => new ShippingTransportDTO { ... })).</summary>
    public class ShippingTransportDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string INCO_TERMS_SC { get; set; }
        public string IS_BILLING { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string TRANSPORT_MODE_GID { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
    }
}
