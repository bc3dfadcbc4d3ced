using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    /// <summary>The request of BaseInfoService.TMSUpdataOrder (an order's destination), whose members it copies by hand onto the TMS request; nothing maps or fills it.</summary>
    public class ShippingTradePartnerDto
    {
        public string CUSTOMER_ADDRESS { get; set; }
        public string CUSTOMER_CITY { get; set; }
        public string CUSTOMER_CONTACT { get; set; }
        public string CUSTOMER_COUNTY { get; set; }
        public string CUSTOMER_PHONE { get; set; }
        public string CUSTOMER_STATE { get; set; }
        public string DOMAIN_NAME { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string ORDER_TYPE_PSC { get; set; }
    }
}
