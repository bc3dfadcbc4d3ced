using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingOrderDetailQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
        public string BUYER_PO { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOT_ATTR01 { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public decimal? ORIGINAL_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal PALLET_PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_ORDER_OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string UOM_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public List<LotTemplateDetailQueryDTO> lotTemplateDetailQueries { get; set; }
        public string CASE_ID { get; set; }
        public string SOD_UDF5 { get; set; }
    }
}
