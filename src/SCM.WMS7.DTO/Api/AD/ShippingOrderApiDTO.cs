using SCM.WMS7.DTO.UI.Basic;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.AD
{
    public class ShippingOrderApiDTO
    {
        public List<ShippingOrderDetailApiDTO> Details { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string WAYBILL_NO { get; set; }
    }
}
