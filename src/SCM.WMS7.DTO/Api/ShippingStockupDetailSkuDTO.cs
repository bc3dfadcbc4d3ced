using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingStockupDetailSkuDTO
    {
        public string EA_UOM_ID { get; set; }
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_RULE { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public int? STOCKUP_STATUS_SC { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
        public string DEFAULT_STOCKUP_RULE_ID { get; set; }
    }
}
