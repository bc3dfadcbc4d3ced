using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A packing list: ShippingPackingService answers shipping_packing rows as this DTO and ReviewService maps it back onto the row it saves, so it carries the table's columns.</summary>
    public class ShippingPackingEditDTO
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public string PACKING_STATUS_SC { get; set; }
        public string PACKING_TYPE_SC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public decimal TOTAL_CARTON_COUNT { get; set; }
        public decimal? TOTAL_PACKING_QTY { get; set; }
        public string WAVE_ID { get; set; }
        public string WAYBILL_NO { get; set; }
        public List<ShippingPackingDetailEditDTO> packingdetail { get; set; }
        public string WH_ID { get; set; }
        public string EXTERNAL_PACKING_ID { get; set; }
        public int PACKING_REVIEW_MODE { get; set; }
        public string PACKING_UDF20 { get; set; }
    }
}
