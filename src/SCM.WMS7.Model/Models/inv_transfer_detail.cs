/*
 * Maps inv_transfer_detail through EF Core. Each row is one line of a transfer, keyed by
 * TRANSFER_ID and LINE_ID together. It holds a full FROM_ picture of the stock (position, lot,
 * dates, factory, vendor and thirty lot attributes) and a matching TO_ picture. The two
 * [NotMapped] properties exist on the object only, and EF neither reads nor writes them.
 * Quantities sit in TRANSFER_QTY, TRANSFER_ALLOCATED_QTY and TRANSFER_CONFIRM_QTY, all nullable,
 * with TRANSFER_STATUS_SC as a non-null int.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_transfer_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TRANSFER_ID), nameof(LINE_ID))]
    [Table("inv_transfer_detail")]
    public partial class inv_transfer_detail
    {
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string EA_UOM_ID { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string FROM_CASE_ID { get; set; }
        /// <summary>
        /// Every property from here on is a column. The two [NotMapped] properties above come back
        /// null on any loaded row unless code sets them afterwards, and a LINQ filter on them
        /// cannot be translated to SQL.
        /// </summary>
        public DateTime? FROM_EXPIRE_DATE { get; set; }
        public string FROM_EXTERNAL_LOT { get; set; }
        public string FROM_FACTORY_CODE { get; set; }
        public string FROM_KEY_LOT { get; set; }
        public string FROM_LOC { get; set; }
        public string FROM_LOT { get; set; }
        /// <summary>
        /// FROM_LOT_ATTR01 to 25 are strings, 26 and 27 nullable DateTime, and 28 to 30 nullable
        /// decimal. The TO_ block below has the same names and types, so copying FROM_LOT_ATTRnn to
        /// TO_LOT_ATTRnn needs no conversion.
        /// </summary>
        public string FROM_LOT_ATTR01 { get; set; }
        public string FROM_LOT_ATTR02 { get; set; }
        public string FROM_LOT_ATTR03 { get; set; }
        public string FROM_LOT_ATTR04 { get; set; }
        public string FROM_LOT_ATTR05 { get; set; }
        public string FROM_LOT_ATTR06 { get; set; }
        public string FROM_LOT_ATTR07 { get; set; }
        public string FROM_LOT_ATTR08 { get; set; }
        public string FROM_LOT_ATTR09 { get; set; }
        public string FROM_LOT_ATTR10 { get; set; }
        public string FROM_LOT_ATTR11 { get; set; }
        public string FROM_LOT_ATTR12 { get; set; }
        public string FROM_LOT_ATTR13 { get; set; }
        public string FROM_LOT_ATTR14 { get; set; }
        public string FROM_LOT_ATTR15 { get; set; }
        public string FROM_LOT_ATTR16 { get; set; }
        public string FROM_LOT_ATTR17 { get; set; }
        public string FROM_LOT_ATTR18 { get; set; }
        public string FROM_LOT_ATTR19 { get; set; }
        public string FROM_LOT_ATTR20 { get; set; }
        public string FROM_LOT_ATTR21 { get; set; }
        public string FROM_LOT_ATTR22 { get; set; }
        public string FROM_LOT_ATTR23 { get; set; }
        public string FROM_LOT_ATTR24 { get; set; }
        public string FROM_LOT_ATTR25 { get; set; }
        public DateTime? FROM_LOT_ATTR26 { get; set; }
        public DateTime? FROM_LOT_ATTR27 { get; set; }
        public decimal? FROM_LOT_ATTR28 { get; set; }
        public decimal? FROM_LOT_ATTR29 { get; set; }
        public decimal? FROM_LOT_ATTR30 { get; set; }
        public string FROM_LPN_ID { get; set; }
        public DateTime? FROM_PRODUCE_DATE { get; set; }
        public DateTime? FROM_RECEIPT_DATE { get; set; }
        public string FROM_SKU_PROPERTY { get; set; }
        public string FROM_STORAGE_LOCATION { get; set; }
        public string FROM_VENDOR_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string OMS_TRANSFER_ID { get; set; }
        public decimal? OMS_TRANSFER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// PACK_ID serves the FROM_ side; the TO_ side has its own TO_PACK_ID further down.
        /// </summary>
        public string PACK_ID { get; set; }
        /// <summary>
        /// A non-null decimal that starts at 0 on a new object, while the transfer quantities below
        /// are nullable.
        /// </summary>
        public decimal PACK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        /// <summary>
        /// TO_CASE_ID is a column even though FROM_CASE_ID above is [NotMapped], so only the target
        /// case survives a save and reload.
        /// </summary>
        public string TO_CASE_ID { get; set; }
        public DateTime? TO_EXPIRE_DATE { get; set; }
        public string TO_EXTERNAL_LOT { get; set; }
        public string TO_FACTORY_CODE { get; set; }
        public string TO_KEY_LOT { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LOT { get; set; }
        public string TO_LOT_ATTR01 { get; set; }
        public string TO_LOT_ATTR02 { get; set; }
        public string TO_LOT_ATTR03 { get; set; }
        public string TO_LOT_ATTR04 { get; set; }
        public string TO_LOT_ATTR05 { get; set; }
        public string TO_LOT_ATTR06 { get; set; }
        public string TO_LOT_ATTR07 { get; set; }
        public string TO_LOT_ATTR08 { get; set; }
        public string TO_LOT_ATTR09 { get; set; }
        public string TO_LOT_ATTR10 { get; set; }
        public string TO_LOT_ATTR11 { get; set; }
        public string TO_LOT_ATTR12 { get; set; }
        public string TO_LOT_ATTR13 { get; set; }
        public string TO_LOT_ATTR14 { get; set; }
        public string TO_LOT_ATTR15 { get; set; }
        public string TO_LOT_ATTR16 { get; set; }
        public string TO_LOT_ATTR17 { get; set; }
        public string TO_LOT_ATTR18 { get; set; }
        public string TO_LOT_ATTR19 { get; set; }
        public string TO_LOT_ATTR20 { get; set; }
        public string TO_LOT_ATTR21 { get; set; }
        public string TO_LOT_ATTR22 { get; set; }
        public string TO_LOT_ATTR23 { get; set; }
        public string TO_LOT_ATTR24 { get; set; }
        public string TO_LOT_ATTR25 { get; set; }
        public DateTime? TO_LOT_ATTR26 { get; set; }
        public DateTime? TO_LOT_ATTR27 { get; set; }
        public decimal? TO_LOT_ATTR28 { get; set; }
        public decimal? TO_LOT_ATTR29 { get; set; }
        public decimal? TO_LOT_ATTR30 { get; set; }
        public string TO_LPN_ID { get; set; }
        public string TO_PACK_ID { get; set; }
        public DateTime? TO_PRODUCE_DATE { get; set; }
        public DateTime? TO_RECEIPT_DATE { get; set; }
        public string TO_SKU_ID { get; set; }
        public string TO_SKU_NAME { get; set; }
        public string TO_SKU_PROPERTY { get; set; }
        public string TO_STORAGE_LOCATION { get; set; }
        public string TO_VENDOR_ID { get; set; }
        public string TRANSACTION_ID { get; set; }
        /// <summary>
        /// TRANSFER_ALLOCATED_QTY, TRANSFER_CONFIRM_QTY and TRANSFER_QTY are all nullable. A
        /// remaining amount computed as TRANSFER_QTY - TRANSFER_CONFIRM_QTY gives null when either
        /// is unset; for example, 10 - null is null, so callers need ?? 0 to get 10.
        /// </summary>
        public decimal? TRANSFER_ALLOCATED_QTY { get; set; }
        public decimal? TRANSFER_CONFIRM_QTY { get; set; }
        public string TRANSFER_ID { get; set; }
        public decimal? TRANSFER_QTY { get; set; }
        /// <summary>
        /// Non-null int, so a new line starts at status 0 unless it is set.
        /// </summary>
        public int TRANSFER_STATUS_SC { get; set; }
        public string TRD_REMARK { get; set; }
        public string TRD_UDF1 { get; set; }
        public string TRD_UDF10 { get; set; }
        public string TRD_UDF11 { get; set; }
        public string TRD_UDF12 { get; set; }
        public string TRD_UDF6 { get; set; }
        public string UOM_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
