/*
 * Maps one pick row for a shipping order line. It records where stock is taken from and put to;
 * the lot, LPN and inventory it draws on; the quantities planned, picked, reviewed, sown and
 * shipped; and who did each step and when. Only PICK_ID is the key, so PICK_DETAIL_ID,
 * PICK_LINE_ID and LINE_ID carry no uniqueness of their own. The row points back to its order
 * through SHIPPING_ORDER_ID and SHIPPING_ORDER_LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_pick_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PICK_ID))]
    [Table("shipping_pick_detail")]
    public partial class shipping_pick_detail
    {
        /// <summary>
        /// ACTUAL_PICK_QTY is non-nullable and reads 0 until set, while ALLOCATED_QTY and
        /// PICKED_QTY are nullable. A row with ACTUAL_PICK_QTY 0 and PICKED_QTY null therefore
        /// holds two different kinds of empty.
        /// </summary>
        public decimal ACTUAL_PICK_QTY { get; set; }
        public decimal? ALLOCATED_QTY { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
        public decimal ALLOCATE_RULE_LINE_ID { get; set; }
        public string ALLOCATION_ID { get; set; }
        public string ALLOCATION_STRATEGY_ID { get; set; }
        public string ASRS_OUTBOUND { get; set; }
        public string ASSIGN_BY { get; set; }
        public DateTime? ASSIGN_DATE { get; set; }
        public decimal? ASYNC_QTY { get; set; }
        public string ATTR_ID { get; set; }
        public DateTime? CALLBACK_DATE { get; set; }
        public string CARTON_BOX { get; set; }
        public string CARTON_GROUP { get; set; }
        public string CARTON_NO { get; set; }
        public string CARTON_STATUS { get; set; }
        public string CARTON_TYPE { get; set; }
        public string CASESEAL { get; set; }
        public string CASE_ID { get; set; }
        public string CASE_MARKING { get; set; }
        public string COMPONENT_SKU_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string DOOR { get; set; }
        public string DROP_ID { get; set; }
        public string D_PICKED_BY { get; set; }
        public DateTime? D_PICKED_DATE { get; set; }
        public string D_REVIEWED_BY { get; set; }
        public DateTime? D_REVIEWED_DATE { get; set; }
        public string EA_UOM_ID { get; set; }
        public DateTime? EDITDATE { get; set; }
        public string EDI_SYNC_FLG { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        public string EQUIPMENT_LOAD_CODE_ID { get; set; }
        public string FCL_LOGO { get; set; }
        /// <summary>
        /// FROM_LOC and TO_LOC are kept apart from LOC, and TO_LPN_ID and TO_CASE_ID apart from
        /// LPN_ID and CASE_ID. A single row can therefore record both source and destination.
        /// </summary>
        public string FROM_LOC { get; set; }
        public string INVENTORY_ID { get; set; }
        /// <summary>
        /// IS_ASSIGN through IS_SYNC_UPD are string flags whose allowed values the class does not
        /// restrict; an unset flag is null.
        /// </summary>
        public string IS_ASSIGN { get; set; }
        public string IS_BIND_CONTAINER { get; set; }
        public string IS_CREATE_DEVICE_TASK { get; set; }
        public string IS_GENERATED_TASK { get; set; }
        public string IS_LOAD { get; set; }
        public string IS_SYNC_UPD { get; set; }
        public string ITEM_ID { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string Key { get; set; }
        /// <summary>
        /// LINE_ID, LINE_NO, LOT_NUM, PICK_LINE_ID and SHIPPING_ORDER_LINE_ID are non-nullable
        /// decimals, so an unset one saves as 0. ORDER_LINE_ID and STOCKUP_LINE_ID are nullable and
        /// save as null.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public decimal LINE_NO { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public decimal LOT_NUM { get; set; }
        public string LPN_DETAIL_ID { get; set; }
        public string LPN_ID { get; set; }
        public string MATERIAL_SKU_ID { get; set; }
        public string OPERATION_DEVICE_TYPE { get; set; }
        public string ORDER_LINE { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        /// <summary>
        /// ORDER_STATUS_SC and STATUS are separate non-nullable ints, both 0 when unset, and the
        /// class does not keep them in step.
        /// </summary>
        public int ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACKAGE_NEXT_OPERATION { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_LEVEL { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PACK_UOM { get; set; }
        public string PALLET_ID { get; set; }
        public string PICKED_BY { get; set; }
        public DateTime? PICKED_DATE { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public DateTime? PICK_DATE { get; set; }
        public string PICK_DETAIL_GID { get; set; }
        public string PICK_DETAIL_ID { get; set; }
        /// <summary>
        /// Sole key and a string with no generated value, so it must be unique per row and set
        /// before the row is added. Attaching a second instance with the same PICK_ID to one
        /// context fails.
        /// </summary>
        public string PICK_ID { get; set; }
        public decimal PICK_LINE_ID { get; set; }
        /// <summary>
        /// PICK_QTY, QTY, UOM_QTY and SOWING_QTY are non-nullable and default to 0, while
        /// REVIEWED_QTY, SHIPPED_QTY, PACK_QTY and REPLACE_RATIO_QTY are nullable. For example,
        /// with PICK_QTY 10 and SHIPPED_QTY null, PICK_QTY - SHIPPED_QTY evaluates to null in C#.
        /// Use GetValueOrDefault when a remainder is needed.
        /// </summary>
        public decimal PICK_QTY { get; set; }
        public string PICK_TASK_ID { get; set; }
        public string PICK_TYPE { get; set; }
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
        public string PLTID { get; set; }
        public decimal QTY { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RECEIPT_STATUS { get; set; }
        public decimal? REPLACE_RATIO_QTY { get; set; }
        public string REPLENISHMENT_ID { get; set; }
        public string REPLENISHMENT_STATUS { get; set; }
        public decimal? REVIEWED_QTY { get; set; }
        public string REVIEWER { get; set; }
        public DateTime? REVIEW_TIME { get; set; }
        public string ROUTE { get; set; }
        public decimal? SCONTAINER_QTY { get; set; }
        public decimal? SEQ { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string SERIAL_NO { get; set; }
        public string SHIPPED_BY { get; set; }
        public DateTime? SHIPPED_DATE { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal SHIPPING_ORDER_LINE_ID { get; set; }
        public string SHIPPING_ORDER_VER { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string SHIPPING_VALIDATION_SET { get; set; }
        /// <summary>
        /// SKU and SKU_ID, and UOM and UOM_ID, are separate columns that the class does not tie
        /// together. Code reading one will not see a value written only to the other.
        /// </summary>
        public string SKU { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SKU_VER { get; set; }
        public string SOWING_BY { get; set; }
        public DateTime? SOWING_DATE { get; set; }
        public decimal SOWING_QTY { get; set; }
        public string STAMP { get; set; }
        public int STATUS { get; set; }
        public decimal? STOCKUP_LINE_ID { get; set; }
        public string STOP { get; set; }
        public string TASK_GENERATION_RULE { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM { get; set; }
        public string UOM_ID { get; set; }
        public decimal UOM_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WAVE_ID { get; set; }
        public string WHOLE_SCATTERED_BAG { get; set; }
        public string WH_ID { get; set; }
    }
}
