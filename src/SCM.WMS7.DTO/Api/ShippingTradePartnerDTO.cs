using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    /// <summary>A row of BaseInfoService.UpdateShippingTradePartner's request from TMS (order, waybill and stop), whose members it reads by hand; nothing maps or fills it.</summary>
    public class ShippingTradePartnerDTO
    {
        public string externalOrderId { get; set; }
        public string soUdf26 { get; set; }
        public string stop { get; set; }
        public string waybillNo { get; set; }
    }
}
