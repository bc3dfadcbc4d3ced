using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingStockupDetailDTO : SCM.WMS7.DTO.Api.IsDataCompleted
    {
        public decimal? ACTURAL_PICK_QTY { get; set; }
        public string CARTON_ID { get; set; }
        public string FLOOR_LEVEL { get; set; }
        public bool IsCompleted { get; set; }
        public string LOC { get; set; }
        public string LOT_ATTR_FIELD { get; set; }
        public string LPN_ID { get; set; }
        public string ORDER_STATUS_DESC { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PICK_TASK_ID { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public SkuQueryDTO SKU { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string STOCK_PICK_ID { get; set; }
        public decimal? TOTAL_PICK_QTY { get; set; }
        public decimal? TOTAL_STOCKUP_QTY { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
        public string WAVE_ID { get; set; }
        public List<StockPickDetail> stockPickDetails { get; set; }
    }
}
