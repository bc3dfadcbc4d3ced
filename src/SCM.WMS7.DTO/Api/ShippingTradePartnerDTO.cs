using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingTradePartnerDTO
    {
        public string externalOrderId { get; set; }
        public string soUdf26 { get; set; }
        public string stop { get; set; }
        public string waybillNo { get; set; }
    }
}
