/*
 * Bundles one order's edit record, its detail lines and its shipped history rows with customer,
 * location and order type ids; the lists are null until assigned.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingToTmsDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_LOCATION_ID { get; set; }
        public ShippingOrderEditDTO ORDER_DATA { get; set; }
        public List<ShippingOrderDetailEditDTO> ORDER_DETAILS { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public List<ShippingDetailHistoryQueryDTO> SHIPPING_DATAS { get; set; }
        public string WH_LOCATION_ID { get; set; }
    }
}
