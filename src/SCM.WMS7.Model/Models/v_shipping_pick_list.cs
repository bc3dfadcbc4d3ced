/*
 * Maps the v_shipping_pick_list view as an EF Core entity keyed on PICK_ID. Each row carries one
 * pick line's quantities, lot attributes, locations, order data and reviewer data. Quantity
 * columns are mostly non-nullable decimals and most dates are nullable, so the view must return
 * numbers for the quantities while dates may be missing. Because the entity has a key, EF Core can
 * track these rows, and rows that share a PICK_ID resolve to one instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_pick_list: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PICK_ID))]
    [Table("v_shipping_pick_list")]
    public partial class v_shipping_pick_list
    {
        /// <summary>
        /// ALLOCATED_QTY, PICKED_QTY, REVIEWED_QTY, SHIPPED_QTY, PACK_QTY and SKU_QTY are
        /// non-nullable decimals, so a NULL in any of them makes EF Core throw while reading the
        /// row.
        /// </summary>
        public decimal ALLOCATED_QTY { get; set; }
        /// <summary>
        /// Nullable like all the dates in this view, so a step not yet done shows as null.
        /// </summary>
        public DateTime? ALLOC_TIME { get; set; }
        public string AREA_ID { get; set; }
        public DateTime? B_FORWORD_TIME { get; set; }
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string D_PICKED_BY { get; set; }
        public DateTime? D_PICKED_DATE { get; set; }
        public string D_REVIEWED_BY { get; set; }
        public DateTime? D_REVIEWED_DATE { get; set; }
        public string EA_UOM_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        /// <summary>
        /// EXTERNAL_LINE_ID and ORDER_LINE_ID are nullable, while LINE_ID and
        /// SHIPPING_ORDER_LINE_NUM are not. Only the non-nullable pair is guaranteed to hold a
        /// value on every row.
        /// </summary>
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string EXTERNAL_ORDER_ID2 { get; set; }
        public string IS_BIND_CONTAINER { get; set; }
        public string KEY_LOT { get; set; }
        public decimal LINE_ID { get; set; }
        public decimal LOADING_SEQ { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        /// <summary>
        /// The lot attributes jump from LOT_ATTR06 to LOT_ATTR12; no other LOT_ATTR columns are
        /// mapped.
        /// </summary>
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LPN_ID { get; set; }
        public string OBSTRUCTOR { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public decimal ORIGINAL_PACK_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal PACK_QTY { get; set; }
        public string PACK_UNIT { get; set; }
        public DateTime? PICKED_DATE { get; set; }
        public decimal PICKED_QTY { get; set; }
        /// <summary>
        /// EF Core's key for this entity. Only this column is declared unique, so several rows may
        /// share a SHIPPING_ORDER_ID or a WAVE_ID.
        /// </summary>
        public string PICK_ID { get; set; }
        public string PICK_REF5 { get; set; }
        /// <summary>
        /// The PICK_UDF columns sort as text, so PICK_UDF10 comes right after PICK_UDF1.
        /// </summary>
        public string PICK_UDF1 { get; set; }
        public string PICK_UDF10 { get; set; }
        public string PICK_UDF2 { get; set; }
        public string PICK_UDF3 { get; set; }
        public string PICK_UDF4 { get; set; }
        public string PICK_UDF5 { get; set; }
        public string PICK_UDF6 { get; set; }
        public string PICK_UDF7 { get; set; }
        public string PICK_UDF8 { get; set; }
        public string PICK_UDF9 { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string PRIORITY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal REVIEWED_QTY { get; set; }
        public string REVIEWER { get; set; }
        public string REVIEW_USER_CODE { get; set; }
        public string REVIEW_USER_NAME { get; set; }
        public string ROUTE { get; set; }
        /// <summary>
        /// Nullable here but non-nullable in v_shipping_equipment_detail, so matching the two needs
        /// a null check on this side.
        /// </summary>
        public decimal? SED_LINE_ID { get; set; }
        public DateTime? SHIPPED_DATE { get; set; }
        public decimal SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal SHIPPING_ORDER_LINE_NUM { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public decimal SKU_QTY { get; set; }
        public string SN_SET { get; set; }
        public string SO_REMARK { get; set; }
        public string SO_UDF4 { get; set; }
        public string SO_UDF5 { get; set; }
        public string SO_UDF6 { get; set; }
        public string SO_UDF7 { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string WAREHOUSE_ID { get; set; }
        public string WAVE_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
