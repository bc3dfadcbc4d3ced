using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingPackingDetailQueryDTO
    {
        public string CARTON_NO { get; set; }
        public int CARTON_STATUS { get; set; }
        public string CARTON_STATUS_DESC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string SPD_REMARK { get; set; }
        public string SPD_UDF10 { get; set; }
        public string WAYBILL_NO { get; set; }
    }
}
