/*
 * Maps putaway_detail rows keyed by RECEIPT_ID plus LINE_ID. Each row carries the received goods'
 * SKU, owner, vendor, lot attributes, pack, quantities, weights, volume and location. The
 * putaway_task_detail list holds that line's task rows when EF Core loads them. CASE_ID lives only
 * on objects in memory and is empty again when a row is re-read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table putaway_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RECEIPT_ID), nameof(LINE_ID))]
    [Table("putaway_detail")]
    public partial class putaway_detail
    {
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string CASE_ID { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EA_UOM_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string FROM_GUID { get; set; }
        public string FROM_TABLE { get; set; }
        public decimal? GROSS_WGT { get; set; }
        public string IS_GENERATE_DEVICE_TASK { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>
        /// Must be unique within a receipt. Two tracked rows with the same RECEIPT_ID and LINE_ID
        /// make EF Core throw.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATT01 { get; set; }
        public string LOT_ATT02 { get; set; }
        public string LOT_ATT03 { get; set; }
        public string LOT_ATT04 { get; set; }
        public string LOT_ATT05 { get; set; }
        public string LOT_ATT06 { get; set; }
        public string LOT_ATT07 { get; set; }
        public string LOT_ATT08 { get; set; }
        public string LOT_ATT09 { get; set; }
        public string LOT_ATT10 { get; set; }
        public string LOT_ATT12 { get; set; }
        public string LOT_ATT13 { get; set; }
        public string LOT_ATT14 { get; set; }
        public string LOT_ATT15 { get; set; }
        public string LOT_ATT16 { get; set; }
        public string LOT_ATT17 { get; set; }
        public string LOT_ATT18 { get; set; }
        public string LOT_ATT19 { get; set; }
        public string LOT_ATT20 { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, 26 and 27 are nullable dates, and 28 to 30 are
        /// nullable decimals. Code that copies these columns by name must handle each type
        /// separately.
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
        public string LPN_ID { get; set; }
        public decimal? NET_WGT { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// The quantities are nullable, and lifted arithmetic gives null when any operand is null.
        /// With RECEIVED_QTY 10 and PUTAWAY_QTY null, RECEIVED_QTY - PUTAWAY_QTY is null, not 10.
        /// </summary>
        public decimal? PACK_QTY { get; set; }
        public string PAD_UDF10 { get; set; }
        public string PAD_UDF2 { get; set; }
        public string PAD_UDF9 { get; set; }
        /// <summary>
        /// PP, PROCESS_STATUS, PT_STATUS_SC and SORTING_RECEIVED_SEQ are non-nullable. A NULL in
        /// any of those columns throws when the row is read, and unset new objects hold 0.
        /// </summary>
        public decimal PP { get; set; }
        public int PROCESS_STATUS { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public int PT_STATUS_SC { get; set; }
        public string PUTAWAY_ID { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string RDL_LINE_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        /// <summary>
        /// Nullable, unlike LINE_ID, so this can be absent while the key is always set.
        /// </summary>
        public decimal? RECEIPT_LINE_ID { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public decimal SORTING_RECEIVED_SEQ { get; set; }
        public string STORAGE_LOCATION { get; set; }
        /// <summary>
        /// The totals are stored next to the per-unit GROSS_WGT, NET_WGT and VOLUME. Nothing in
        /// this class recomputes them when a quantity changes.
        /// </summary>
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string TRANSACTION_ID { get; set; }
        public decimal? UNIT_PRICE { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public decimal? VOLUME { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is never null on a new object. An empty list can mean the
        /// tasks were not loaded, not only that none exist.
        /// </summary>
        public virtual List<putaway_task_detail> putaway_task_detail { get; set; } = new List<putaway_task_detail>();
    }
}
