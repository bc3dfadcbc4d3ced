using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingPickDetailQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
        public decimal ALLOCATE_RULE_LINE_ID { get; set; }
        public string AREA_ID { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string CARTON_TYPE { get; set; }
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string EA_UOM_ID { get; set; }
        public string EDI_SYNC_FLG { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_ORDER_ID2 { get; set; }
        public string FCL_LOGO { get; set; }
        public string IS_BIND_CONTAINER { get; set; }
        public string IS_EXCEED_ALLOCATE { get; set; }
        public string IS_LOAD { get; set; }
        public string ITEM_CODE { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public LpnEditDTO LPN_DTO { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_LEVEL { get; set; }
        public decimal? PACK_LEVEL_QTY { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PICKED_BY { get; set; }
        public DateTime? PICKED_DATE { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICK_ID { get; set; }
        public string PICK_LICENSEPLATE_NUM { get; set; }
        public string PICK_LOC { get; set; }
        public string PICK_LPN { get; set; }
        public string PICK_MANAGENO { get; set; }
        public string PICK_UDF1 { get; set; }
        public string PICK_UDF10 { get; set; }
        public string PICK_UDF2 { get; set; }
        public string PICK_UDF3 { get; set; }
        public string PICK_UDF4 { get; set; }
        public string PICK_UDF5 { get; set; }
        public string PICK_UDF6 { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public List<string> PickIds { get; set; }
        public string QUANTITY { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        public decimal? REPLACE_RATIO_QTY { get; set; }
        public string REPLENISHMENT_ID { get; set; }
        public string REPLENISHMENT_STATUS { get; set; }
        public decimal? REVIEWED_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public ShippingOrderQueryDTO SHIPPINGORDER { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_ORDER_PICK_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SO_UDF6 { get; set; }
        public string STOCKUP_GUID { get; set; }
        public decimal? STOCKUP_LINE_ID { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string WAVE_LINE_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
        public string CUST_ORDER_ID { get; set; }
        public string DROP_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string ORDER_STATUS_DESCR { get; set; }
        public string SOD_UDF11 { get; set; }
        public SkuQueryDTO SKU { get; set; }
        public string UOM_NAME { get; set; }
    }
}
