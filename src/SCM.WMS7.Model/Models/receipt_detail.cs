/*
 * Maps one row of receipt_detail to an EF Core entity keyed by the pair RECEIPT_ID and LINE_ID,
 * with a navigation to its receipt and a mapped collection of receipt_detail_history rows. EF Core
 * ignores Key, Value and the receipt_detail_lpn list, so these exist only in memory and are never
 * loaded or saved. Non-nullable value-type properties start at zero on a new instance and are
 * written as zero. A NULL in one of their columns makes the query fail when it builds the row. The
 * class is partial, so other declarations can add members to the same type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RECEIPT_ID), nameof(LINE_ID))]
    [Table("receipt_detail")]
    public partial class receipt_detail
    {
        public string ALT_SKU_ID { get; set; }
        public decimal? ARRIVED_QTY { get; set; }
        public decimal? ASYNC_QTY { get; set; }
        public string ASYNC_STATUS { get; set; }
        public string BATCH_NO { get; set; }
        public string CASE_ID { get; set; }
        public string CIQ1 { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMS_STATUS { get; set; }
        public string DAMAGE_REASON_SC { get; set; }
        public int DISTRIBUTE_STATUS_SC { get; set; }
        public string EA_UOM_ID { get; set; }
        public string ERRMSG { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public DateTime? FIRST_RECEIPT_DATE { get; set; }
        public decimal? GROSS_WGT { get; set; }
        /// <summary>
        /// HEIGHT, LENGTH, WIDTH and VOLUME are non-nullable here, so an unset dimension is stored
        /// as 0 and not as NULL. In the history tables VOLUME is decimal? instead.
        /// </summary>
        public decimal HEIGHT { get; set; }
        public string ID { get; set; }
        public string INBOUND_ID { get; set; }
        public int? INBOUND_LINE_ID { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_GENERATE_QC { get; set; }
        public string IS_RADICAL_MATERIAL { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string Key { get; set; }
        public decimal LENGTH { get; set; }
        /// <summary>
        /// LINE_ID is the second key part after RECEIPT_ID. DbSet.Find must get the key values in
        /// that order and with the declared types, e.g. Find("R1", 1m); an int 1 does not match
        /// decimal, and Find throws. EF Core does not generate composite key values by convention.
        /// Two new lines of one receipt that are both left at 0 therefore clash in the change
        /// tracker.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// The LOT_ATT names here differ from the LOT_ATTR names in the lot, lpn and history
        /// tables, and all of them are strings. Copying values across by property name does not
        /// pair them up.
        /// </summary>
        public string LOT_ATT11 { get; set; }
        public string LOT_ATT21 { get; set; }
        public string LOT_ATT22 { get; set; }
        public string LOT_ATT23 { get; set; }
        public string LOT_ATT24 { get; set; }
        public string LOT_ATT25 { get; set; }
        public string LOT_ATT26 { get; set; }
        public string LOT_ATT27 { get; set; }
        public string LOT_ATT28 { get; set; }
        public string LOT_ATT29 { get; set; }
        public string LOT_ATT30 { get; set; }
        public string LOT_ATT31 { get; set; }
        public string LOT_ATT32 { get; set; }
        public string LOT_ATT33 { get; set; }
        public string LOT_ATT34 { get; set; }
        public string LOT_ATT35 { get; set; }
        public string LOT_ATT36 { get; set; }
        public string LOT_ATT37 { get; set; }
        public string LOT_ATT38 { get; set; }
        public string LOT_ATT39 { get; set; }
        public string LOT_ATT40 { get; set; }
        public string LPN_ID { get; set; }
        public string MODEL_PACK_QTY_STR { get; set; }
        public decimal? NET_WGT { get; set; }
        public string NO_PO_IMPORTED { get; set; }
        public decimal? ORIGINAL_LINE_ID { get; set; }
        public decimal? ORIGINAL_QTY { get; set; }
        public string ORIGINAL_SKU_PROPERTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PALLETIZED_QTY { get; set; }
        public string PO_ID { get; set; }
        public decimal? PO_LINE_ID { get; set; }
        public decimal PREQC_QTY { get; set; }
        public decimal QTY_RECEIVING { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        /// <summary>
        /// RECEIPT_STATUS_SC is an int here but a string in receipt_detail_history and
        /// receipt_detail_cancel_history. Copying a status between them needs a conversion, e.g. 3
        /// becomes "3" through ToString().
        /// </summary>
        public int RECEIPT_STATUS_SC { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public string REFERENCE2 { get; set; }
        public decimal? REJECTED_QTY { get; set; }
        public string REPLENISHMENT_STATUS_SC { get; set; }
        public string ROW_VERSION { get; set; }
        public string SEED_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SUCCESS_FLAG { get; set; }
        public string TALLY_GROUP_ID { get; set; }
        public string TALLY_RULES_ID { get; set; }
        public decimal? TOTAL_AMOUNT { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string TO_LOC { get; set; }
        public decimal UNIT_PRICE { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public decimal VOLUME { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public decimal Value { get; set; }
        public string WH_ID { get; set; }
        public decimal WIDTH { get; set; }
        /// <summary>
        /// After a query this stays null unless the receipt is included or loaded. It is virtual,
        /// so a lazy-loading proxy can override it if one is configured.
        /// </summary>
        public virtual receipt receipt { get; set; }
        /// <summary>
        /// The list starts empty, so callers can add history rows without a null check. EF Core
        /// fills it only with related rows that it loads.
        /// </summary>
        public virtual List<receipt_detail_history> receipt_detail_history { get; set; } = new List<receipt_detail_history>();
        /// <summary>
        /// EF Core neither loads nor saves lpn rows through this list. Code that needs them must
        /// fill the list itself and save the rows through their own set.
        /// </summary>
        [NotMapped]
        public virtual List<receipt_detail_lpn> receipt_detail_lpn { get; set; } = new List<receipt_detail_lpn>();
    }
}
