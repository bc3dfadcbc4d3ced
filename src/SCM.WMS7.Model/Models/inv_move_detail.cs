/*
 * Maps rows of the inv_move_detail table through EF Core, one row per line of a move, keyed by
 * MOVE_ID and LINE_ID together. Each line carries FROM_ and TO_ columns beside the plain LOC, LOT
 * and LPN_ID ones, up to thirty lot attributes, quantities, weights and UDF columns. The two
 * quantities with initializers start at 0 on new objects. The other nullable columns start at
 * null, and the non-nullable ones at 0. The partial class holds no logic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_move_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MOVE_ID), nameof(LINE_ID))]
    [Table("inv_move_detail")]
    public partial class inv_move_detail
    {
        public string BATCH_NO { get; set; }
        public string CASE_ID { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DESCRIP { get; set; }
        public string EA_UOM_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LINE_NO { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string FROM_LOC { get; set; }
        public string FROM_LOT { get; set; }
        public string FROM_TYPE { get; set; }
        public string GRADE { get; set; }
        public string INV_MOVE_DETAIL_ID { get; set; }
        /// <summary>
        /// Non-nullable int, so a new line writes 0 unless set.
        /// </summary>
        public int INV_PENDING { get; set; }
        public string IS_ZERO_INV_ALLOCATE { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>
        /// The second key part after MOVE_ID, held as a decimal; the pair must be unique and set
        /// before adding, and MOVE_ID may not be null.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, 26 and 27 are nullable dates, and 28 to 30 are
        /// nullable decimals; this is the same shape as the first thirty attributes of
        /// inv_lot_loc_lpn_case, so values copy across without conversion.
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
        public string LPNNO { get; set; }
        public string LPN_ID { get; set; }
        public string MOVED_UDF1 { get; set; }
        public string MOVED_UDF10 { get; set; }
        public string MOVED_UDF3 { get; set; }
        public string MOVED_UDF4 { get; set; }
        public string MOVED_UDF9 { get; set; }
        /// <summary>
        /// The initializer applies only to objects built in code: a new line inserts 0 instead of
        /// null, while a row loaded from the table overwrites it with the stored value, which may
        /// be null.
        /// </summary>
        public decimal? MOVE_ALLOCATED_QTY { get; set; } = 0;
        public decimal? MOVE_CONFIRM_QTY { get; set; } = 0;
        public string MOVE_DETAIL_ID { get; set; }
        public string MOVE_ID { get; set; }
        public string MOVE_LINE_NR { get; set; }
        /// <summary>
        /// Unlike the two quantities above, this has no initializer, so a new line writes null
        /// unless set.
        /// </summary>
        public decimal? MOVE_QTY { get; set; }
        public int MOVE_STATUS_SC { get; set; }
        /// <summary>
        /// NET_WGT and the TOTAL_ weights and volume are non-nullable here, so a new line writes 0
        /// for each unless set, whereas the header totals in inv_move are nullable.
        /// </summary>
        public decimal NET_WGT { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PALLET_ID { get; set; }
        public string PHYSICS_ACTUAL_LOC { get; set; }
        public string PHYSICS_ACTUAL_TO_LOC { get; set; }
        public string PLTNO { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string REASON_TYPE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string REF_DETAIL_ID { get; set; }
        public string REF_ID { get; set; }
        public decimal SERIAL_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public decimal TOTAL_GROSS_WGT { get; set; }
        public decimal TOTAL_NET_WGT { get; set; }
        public decimal TOTAL_VOLUME { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LOT { get; set; }
        public string TO_LPN { get; set; }
        public string TO_LPN_ID { get; set; }
        public string TRANSACTION_ID { get; set; }
        public string UOM_ID { get; set; }
        public string WH_ID { get; set; }
        public string XLINE_NO { get; set; }
    }
}
