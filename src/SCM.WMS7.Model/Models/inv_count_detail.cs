/*
 * Maps count lines to inv_count_detail with a composite key of INVCOUNT_ID then LINE_ID, so line
 * numbers can repeat across counts but not within one. Each line carries stock identity (LOC, LOT,
 * LPN_ID, CASE_ID, SKU_ID and the lot attributes), system and counted quantities, and FROM_ and
 * TO_ pairs for expiry date, produce date, external lot and SKU property. The LOT_ATTR01 to
 * LOT_ATTR30 columns have the same C# types as on inv_count, so values can be assigned between the
 * two types without conversion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_count_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INVCOUNT_ID), nameof(LINE_ID))]
    [Table("inv_count_detail")]
    public partial class inv_count_detail
    {
        public decimal? ADJ_CASE_QTY { get; set; }
        public string ASSIGN_BY { get; set; }
        public DateTime? ASSIGN_DATE { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string B_UDF1 { get; set; }
        public string CASE_ID { get; set; }
        public decimal? CASE_LEVEL_QTY { get; set; }
        public string COUNTED_BY { get; set; }
        public DateTime? COUNTED_DATE { get; set; }
        public decimal? COUNT_CASE_QTY { get; set; }
        /// <summary>
        /// Non-nullable, unlike COUNT_QTY, so a new line holds 0 here while COUNT_QTY stays null
        /// until set; a LINQ Sum over COUNT_QTY skips nulls, so lines with 3, null and 2 total 5,
        /// and all-null lines total 0.
        /// </summary>
        public decimal COUNT_ED_QTY { get; set; }
        public decimal? COUNT_QTY { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        /// <summary>
        /// Nullable, so lifted decimal arithmetic can be stored here directly: an expression with a
        /// null operand, such as null - 10, gives null, while 8 - 10 gives -2.
        /// </summary>
        public decimal? DIFF_QTY { get; set; }
        public string EA_UOM_ID { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public DateTime? FROM_EXPIRE_DATE { get; set; }
        public string FROM_EXTERNAL_LOT { get; set; }
        public DateTime? FROM_PRODUCE_DATE { get; set; }
        public string FROM_SKU_PROPERTY { get; set; }
        public string IC_DUDF1 { get; set; }
        public string IC_DUDF10 { get; set; }
        public string IC_DUDF2 { get; set; }
        public string IC_DUDF3 { get; set; }
        public string IC_DUDF4 { get; set; }
        public string IC_DUDF5 { get; set; }
        public string IC_DUDF6 { get; set; }
        public string IC_DUDF7 { get; set; }
        public string IC_DUDF8 { get; set; }
        public string IC_DUDF9 { get; set; }
        public string IC_REMARK { get; set; }
        public string INVCOUNT_DETAIL_ID { get; set; }
        public string INVCOUNT_DETAIL_TYPE { get; set; }
        /// <summary>
        /// First key part; EF Core tracks one instance per (INVCOUNT_ID, LINE_ID) pair in a
        /// context, so attaching a second object with the same pair throws.
        /// </summary>
        public string INVCOUNT_ID { get; set; }
        /// <summary>
        /// Non-nullable int, so every line has a status, and a new line starts at 0.
        /// </summary>
        public int INVCOUNT_STATUS_SC { get; set; }
        public string INVCOUNT_TASK_ID { get; set; }
        public decimal? INV_CASE_QTY { get; set; }
        public string INV_COUNT_DIFF_REASON { get; set; }
        /// <summary>
        /// Non-nullable like COUNT_ED_QTY, whereas ORIGINAL_INV_QTY may be left null.
        /// </summary>
        public decimal INV_QTY { get; set; }
        public string IS_ADD { get; set; }
        public string IS_CREATE_DEVICE_TASK { get; set; }
        public string IS_DIFF { get; set; }
        public string IS_GENERATED_REC { get; set; }
        public string IS_WITHOUT_OVERAGE { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>
        /// Decimal key part, compared by value, so 2 and 2.00 address the same line.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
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
        /// <summary>
        /// As on inv_count, LOT_ATTR26 and 27 are dates and LOT_ATTR28 to 30 are numbers, while the
        /// rest are text.
        /// </summary>
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ORIGINAL_INV_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// PACK_QTY cannot be null, while CASE_LEVEL_QTY, INV_CASE_QTY, COUNT_CASE_QTY and
        /// ADJ_CASE_QTY can.
        /// </summary>
        public decimal PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        /// <summary>
        /// Nullable here but a non-nullable decimal in inv_adj_detail, so copying it from a count
        /// line into an adjustment line needs a null fallback such as ?? 0.
        /// </summary>
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public decimal? TASK_ASSIGN_RULE_LINE_ID { get; set; }
        public string TASK_GENERATION_RULE { get; set; }
        public DateTime? TO_EXPIRE_DATE { get; set; }
        public string TO_EXTERNAL_LOT { get; set; }
        public DateTime? TO_PRODUCE_DATE { get; set; }
        public string TO_SKU_PROPERTY { get; set; }
        public string TRANSFER_ID { get; set; }
        public decimal? TRANSFER_QTY { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
