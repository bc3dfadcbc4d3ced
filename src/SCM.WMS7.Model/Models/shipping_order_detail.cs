using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_order_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHIPPING_ORDER_ID), nameof(LINE_ID))]
    [Table("shipping_order_detail")]
    public partial class shipping_order_detail
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string ALLOCATE_CONTROL { get; set; }
        public string ALLOCATE_LOCS { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
        public string ALLOCATION_ID { get; set; }
        public string ALT_SKU_ID { get; set; }
        public decimal BOM_QTY { get; set; }
        public string BOM_SKU { get; set; }
        public string BUYER_PO { get; set; }
        public decimal CANCELLED_QTY { get; set; }
        public string CASE_ID { get; set; }
        public decimal CASE_QTY { get; set; }
        public decimal COMPLETE_SET_QTY { get; set; }
        public decimal CONSIGN_QTY { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DEST_ADDRESS { get; set; }
        public string DEST_CITY { get; set; }
        public string DEST_CODE { get; set; }
        public string DEST_DISTRICT { get; set; }
        public string DEST_NAME { get; set; }
        public string DEST_PROVINCE { get; set; }
        public string DEST_ZIP_CODE { get; set; }
        public string DIVISION_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public decimal? FB_QTY { get; set; }
        public decimal? GROSS_WGT { get; set; }
        public decimal HEIGHT { get; set; }
        public decimal? HOLD_QTY { get; set; }
        public string ID { get; set; }
        public string INTERNAL_SKU_CODE { get; set; }
        public decimal? INV_QTY { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_MANUAL_STOCKUP { get; set; }
        public string ITEM_CODE { get; set; }
        public string ITEM_ID { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string Key { get; set; }
        public decimal LENGTH { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOTATTR_CONSTRAINT_ID { get; set; }
        public string LOTTABLE09 { get; set; }
        public string LPN_ID { get; set; }
        public decimal? NET_WGT { get; set; }
        public decimal NORMAL_ALLOC_QTY { get; set; }
        public string OPERATOR_USER { get; set; }
        public string ORDER_ID { get; set; }
        public string ORDER_LINE { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE { get; set; }
        public decimal? ORIGINAL_ORDER_QTY { get; set; }
        public decimal? ORIGINAL_QTY { get; set; }
        public string OUTBOUND_ID { get; set; }
        public decimal? OUTBOUND_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PALLET_NO { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? PREALLOCATED_QTY { get; set; }
        public int PREALLOCATED_STATUS_SC { get; set; }
        public string PREALLOCATE_RULE_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        public string REMARK { get; set; }
        public decimal REP_CONFIRM_QTY { get; set; }
        public decimal REP_QTY { get; set; }
        public decimal? REVIEWED_QTY { get; set; }
        public string RKEY { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public decimal? SHIPPING_LOT_KINDS_QTY { get; set; }
        public string SHIPPING_ORDER_DETAIL_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_ORDER_VER { get; set; }
        public string SHIPPING_TO_CITY { get; set; }
        public string SHIPPING_TO_PROVINCE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SO_ID { get; set; }
        public decimal SO_LINE_ID { get; set; }
        public int STATUS { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public int? STOCKUP_STATUS_SC { get; set; }
        public decimal THEORY_WEIGHT { get; set; }
        public decimal? TOTAL_AMOUNT { get; set; }
        public decimal TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string TRANSACTION_ID { get; set; }
        public decimal? UNIT_PRICE { get; set; }
        public string UOM_ID { get; set; }
        public string UPC_CODE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal? VALID_AVAIABLE_QTY { get; set; }
        public string VAS_DATE_A { get; set; }
        public string VAS_DATE_B { get; set; }
        public string VAS_DATE_C { get; set; }
        public string VAS_LOT_ATTR01 { get; set; }
        public string VAS_LOT_ATTR02 { get; set; }
        public string VAS_LOT_ATTR03 { get; set; }
        public string VAS_LOT_ATTR04 { get; set; }
        public string VAS_LOT_ATTR05 { get; set; }
        public string VAS_LOT_ATTR06 { get; set; }
        public string VAS_LOT_ATTR07 { get; set; }
        public string VAS_LOT_ATTR08 { get; set; }
        public string VAS_LOT_ATTR09 { get; set; }
        public string VAS_LOT_ATTR10 { get; set; }
        public string VAS_LOT_ATTR11 { get; set; }
        public string VAS_LOT_ATTR12 { get; set; }
        public string VAS_LOT_ATTR13 { get; set; }
        public string VAS_LOT_ATTR14 { get; set; }
        public string VAS_LOT_ATTR15 { get; set; }
        public string VAS_LOT_ATTR16 { get; set; }
        public string VAS_LOT_ATTR17 { get; set; }
        public string VAS_LOT_ATTR18 { get; set; }
        public string VAS_LOT_ATTR19 { get; set; }
        public string VAS_LOT_ATTR20 { get; set; }
        public string VAS_LOT_ATTR21 { get; set; }
        public string VAS_LOT_ATTR22 { get; set; }
        public string VAS_LOT_ATTR23 { get; set; }
        public string VAS_LOT_ATTR24 { get; set; }
        public string VAS_LOT_ATTR25 { get; set; }
        public string VAS_LOT_ATTR26 { get; set; }
        public string VAS_LOT_ATTR27 { get; set; }
        public string VAS_LOT_ATTR28 { get; set; }
        public string VAS_LOT_ATTR29 { get; set; }
        public string VAS_LOT_ATTR30 { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public decimal? VOLUME { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public decimal Value { get; set; }
        public int WARNING_STATUS { get; set; }
        public string WAVE_NO { get; set; }
        public string WH_ID { get; set; }
        public decimal WIDTH { get; set; }
        public string ZONE_ID { get; set; }
        public virtual shipping_detail_lot shipping_detail_lot { get; set; }
        public virtual shipping_detail_udf shipping_detail_udf { get; set; }
    }
}
