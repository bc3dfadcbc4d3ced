using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingStockupDetailQueryDTO
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public string CUSTOMER_ID { get; set; }
        public decimal? DEMAND_QTY { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public List<decimal?> ORDER_LINE_IDS { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public decimal? ORIGINAL_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public decimal? QTY { get; set; }
        public decimal? REQUIRED_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SDSTOCK_DETAIL_KEY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public SkuQueryDTO SKU { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string INVENTORY_ID { get; set; }
        public string SOD_UDF11 { get; set; }
        public string SOD_UDF27 { get; set; }
        public string SOD_UDF29 { get; set; }
        public string SOD_UDF30 { get; set; }
        public string SO_REMARK { get; set; }
        public string SO_UDF7 { get; set; }
        public string SO_UDF8 { get; set; }
        public string SSD_UDF10 { get; set; }
        public string SSD_UDF8 { get; set; }
        public string SSD_UDF9 { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string STOCKUP_STATUS_SC { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
        public string VENDOR_ID { get; set; }
        public string WH_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string SSD_UDF1 { get; set; }
    }
}
