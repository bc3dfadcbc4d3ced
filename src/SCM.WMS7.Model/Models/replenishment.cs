/*
 * Entity Framework Core maps this class onto the replenishment table, one property per column of
 * the same name, keyed by REPLENISHMENT_ID alone. Most columns are strings or nullable values, but
 * CASE_QTY, IS_FULL_CASE, LOT_NUM, PRIORITY_LEVEL and TRANS_COUNT are non-nullable and take 0 or
 * false on a new row unless set. IsLowStock is NotMapped, so it is 0 on every loaded row until
 * code assigns it. The class is partial, so more members can be declared in another part of it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table replenishment: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(REPLENISHMENT_ID))]
    [Table("replenishment")]
    public partial class replenishment
    {
        public string ALLOCATE_CHECK_STATUS { get; set; }
        public string ALLO_STRATEGY { get; set; }
        public string ASSIGN_BY { get; set; }
        public DateTime? ASSIGN_DATE { get; set; }
        public decimal? CASE_FINISHED_QTY { get; set; }
        /// <summary>
        /// CASE_QTY is non-nullable while CASE_FINISHED_QTY is nullable; with lifted operators
        /// CASE_QTY - CASE_FINISHED_QTY is null whenever CASE_FINISHED_QTY is null, so 12 minus
        /// null gives null, not 12.
        /// </summary>
        public decimal CASE_QTY { get; set; }
        public string COMPLETED_DIFFERENCE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string DISPATCH_HEADER_ID { get; set; }
        /// <summary>
        /// DN_FINISHED_QTY and DN_ORDER_QTY are both nullable, so sums or differences over them
        /// need a fallback such as GetValueOrDefault() to yield a number.
        /// </summary>
        public decimal? DN_FINISHED_QTY { get; set; }
        public decimal? DN_ORDER_QTY { get; set; }
        public string EA_UOM_ID { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        public string ERROR_CODE { get; set; }
        public decimal? EXCESS_STOCKUP_QTY { get; set; }
        public string EXCESS_STOCKUP_STATUS_SC { get; set; }
        public string EXECUTE_BY { get; set; }
        public DateTime? EXECUTE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        /// <summary>
        /// Each FROM_ property except FROM_INV_QTY has a TO_ property with the same suffix further
        /// down; they are separate columns and nothing in this class keeps them consistent.
        /// </summary>
        public string FROM_CASE_ID { get; set; }
        public decimal? FROM_INV_QTY { get; set; }
        public string FROM_KEY_LOT { get; set; }
        public string FROM_LOC { get; set; }
        public string FROM_LOT { get; set; }
        public string FROM_LPN_ID { get; set; }
        /// <summary>
        /// IS_CREATE_DEVICE_TASK and the other IS_ flags around it are strings, while IS_FULL_CASE
        /// just below is a bool, so the two kinds are tested differently.
        /// </summary>
        public string IS_CREATE_DEVICE_TASK { get; set; }
        /// <summary>
        /// Non-nullable bool, false on a new row; a null in the column cannot be loaded into it.
        /// </summary>
        public bool IS_FULL_CASE { get; set; }
        public string IS_PRINT { get; set; }
        public string IS_PUSH_REPTASK { get; set; }
        public string IS_SYNC_UPD { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public int IsLowStock { get; set; }
        public string LOC_REGION { get; set; }
        public string LOC_ZONE { get; set; }
        public string LOT { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, 26 and 27 nullable DateTime, and 28 to 30 nullable
        /// decimal, the same type split as on receipt_serial_detail_history, so values copied
        /// between the two line up by number and type.
        /// </summary>
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LOT_ATTR16 { get; set; }
        public string LOT_ATTR17 { get; set; }
        public string LOT_ATTR18 { get; set; }
        public string LOT_ATTR19 { get; set; }
        public string LOT_ATTR20 { get; set; }
        public string LOT_ATTR21 { get; set; }
        public string LOT_ATTR22 { get; set; }
        public string LOT_ATTR23 { get; set; }
        public string LOT_ATTR24 { get; set; }
        public string LOT_ATTR25 { get; set; }
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public decimal LOT_NUM { get; set; }
        public string LPN_PACK_ID { get; set; }
        public string MOVE_ID { get; set; }
        public DateTime? ONWAY_STARTTIME { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string ORDINATE_CHECK_STATUS { get; set; }
        /// <summary>
        /// The ORIGINAL_ properties sit beside FROM_LPN_ID, LOT, TO_LOC and REPLENISHMENT_ID as
        /// independent columns; changing one of those does not change its ORIGINAL_ counterpart.
        /// </summary>
        public string ORIGINAL_FROM_LPN_ID { get; set; }
        public string ORIGINAL_LOT { get; set; }
        public string ORIGINAL_REPLENISHMENT_ID { get; set; }
        public string ORIGINAL_TO_LOC { get; set; }
        public string OUT_BOUND_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? QTY_TO_BE_MOVED { get; set; }
        public string PACTH_NO { get; set; }
        public decimal? PIECE_FINISHED_QTY { get; set; }
        public decimal? PIECE_ORDER_QTY { get; set; }
        public string PRINT_BY { get; set; }
        public DateTime? PRINT_DATE { get; set; }
        /// <summary>
        /// PRIORITY_LEVEL is a non-nullable decimal, 0 when unset, while PRIPRITY below is a
        /// separate nullable decimal; the two are independent columns.
        /// </summary>
        public decimal PRIORITY_LEVEL { get; set; }
        public decimal? PRIPRITY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string PRODUCTTYPE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_LPN_ID { get; set; }
        public string REPLENISHMENT_BATCH { get; set; }
        public string REPLENISHMENT_EXECUTE_MODE { get; set; }
        public string REPLENISHMENT_ID { get; set; }
        public string REPLENISHMENT_IDENTITY { get; set; }
        public string REPLENISHMENT_MODE { get; set; }
        /// <summary>
        /// Status and type codes such as REPLENISHMENT_STATUS_SC and REPLENISHMENT_TYPE_SC are
        /// strings, so filters on them compare text, not numbers.
        /// </summary>
        public string REPLENISHMENT_STATUS_SC { get; set; }
        public string REPLENISHMENT_TEMPLATE { get; set; }
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public string REPLENISHMENT_TEMPLATE_NAME { get; set; }
        public string REPLENISHMENT_TYPE { get; set; }
        public string REPLENISHMENT_TYPE_SC { get; set; }
        /// <summary>
        /// REP_CONFIRM_QTY, REP_QTY and REP_TASK_QTY are all nullable; REP_QTY 10 with
        /// REP_CONFIRM_QTY null gives REP_QTY - REP_CONFIRM_QTY as null, so a remaining quantity
        /// needs GetValueOrDefault() or ?? 0 to come out as 10.
        /// </summary>
        public decimal? REP_CONFIRM_QTY { get; set; }
        public decimal? REP_QTY { get; set; }
        public decimal? REP_TASK_QTY { get; set; }
        /// <summary>
        /// REP_UDF1 to REP_UDF5 are free string columns with no rules in this class.
        /// </summary>
        public string REP_UDF1 { get; set; }
        public string REP_UDF2 { get; set; }
        public string REP_UDF3 { get; set; }
        public string REP_UDF4 { get; set; }
        public string REP_UDF5 { get; set; }
        public DateTime? REQUEST_REP_DATE { get; set; }
        public string SALES_TYPE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SO_DETAIL_NO { get; set; }
        public string SO_NO { get; set; }
        public string STOCKUP_DIFFERENT_FIELD { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string STRATA_GROUP { get; set; }
        public string STRATA_ID { get; set; }
        public string TASK_GENERATION_RULE { get; set; }
        public string TASK_TYPE_SC { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_KEY_LOT { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LOC_PLACEHOLDER { get; set; }
        public string TO_LOT { get; set; }
        public string TO_LPN_ID { get; set; }
        public string TRANSIT_LOC { get; set; }
        public decimal TRANS_COUNT { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        /// <summary>
        /// Nullable like the other DateTime columns here, so an unset date loads as null rather
        /// than DateTime.MinValue.
        /// </summary>
        public DateTime? UPDATED_DATE { get; set; }
        public string WAVE_ID { get; set; }
        public string WH_ID { get; set; }
        public string WORKBENCH { get; set; }
    }
}
