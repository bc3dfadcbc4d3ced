/*
 * Maps rows of the inv_lot_loc_lpn_case table through EF Core, one row per combination of LOT,
 * LOC, LPN_ID and CASE_ID, which together form the key. Quantity columns sit beside up to
 * sixty-seven lot attributes, most of them strings. A few [NotMapped] properties ride along on the
 * same object. EF Core neither reads nor writes them, so they hold only what the service layer
 * sets after loading, and they cannot appear in a query that EF translates to SQL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_lot_loc_lpn_case: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LOT), nameof(LOC), nameof(LPN_ID), nameof(CASE_ID))]
    [Table("inv_lot_loc_lpn_case")]
    public partial class inv_lot_loc_lpn_case
    {
        public string INV_ATTR { get; set; }
        public string STATUS_SC { get; set; }
        /// <summary>
        /// ALLOCATED_QTY, HOLD_QTY, INV_QTY, PICKED_QTY, STOCKUP_QTY and TAKEUP_QTY are
        /// non-nullable, so a new object writes 0 for each unless set; AVAILABLE_QTY and
        /// PUTAWAY_QTY may stay null.
        /// </summary>
        public decimal ALLOCATED_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public int BATCH { get; set; }
        /// <summary>
        /// One of the four key parts; none of LOT, LOC, LPN_ID or CASE_ID may be null when the
        /// object is tracked, and EF Core does not fill them in.
        /// </summary>
        public string CASE_ID { get; set; }
        public string CONTAINER_ID { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public decimal HOLD_QTY { get; set; }
        public decimal? INV_PRICE { get; set; }
        /// <summary>
        /// This is the mapped quantity column; InvQty just below is a separate unmapped value, so
        /// setting one never changes the other or what is saved.
        /// </summary>
        public decimal INV_QTY { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public decimal? InvQty { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, 26 and 27 are nullable dates, 28 to 30 are
        /// nullable decimals, and 31 to 67 are strings again; the first thirty match the same names
        /// in inv_move_detail and inv_otransfer_detail type for type.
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
        public string LOT_ATTR31 { get; set; }
        public string LOT_ATTR32 { get; set; }
        public string LOT_ATTR33 { get; set; }
        public string LOT_ATTR34 { get; set; }
        public string LOT_ATTR35 { get; set; }
        public string LOT_ATTR36 { get; set; }
        public string LOT_ATTR37 { get; set; }
        public string LOT_ATTR38 { get; set; }
        public string LOT_ATTR39 { get; set; }
        public string LOT_ATTR40 { get; set; }
        public string LOT_ATTR41 { get; set; }
        public string LOT_ATTR42 { get; set; }
        public string LOT_ATTR43 { get; set; }
        public string LOT_ATTR44 { get; set; }
        public string LOT_ATTR45 { get; set; }
        public string LOT_ATTR46 { get; set; }
        public string LOT_ATTR47 { get; set; }
        public string LOT_ATTR48 { get; set; }
        public string LOT_ATTR49 { get; set; }
        public string LOT_ATTR50 { get; set; }
        public string LOT_ATTR51 { get; set; }
        public string LOT_ATTR52 { get; set; }
        public string LOT_ATTR53 { get; set; }
        public string LOT_ATTR54 { get; set; }
        public string LOT_ATTR55 { get; set; }
        public string LOT_ATTR56 { get; set; }
        public string LOT_ATTR57 { get; set; }
        public string LOT_ATTR58 { get; set; }
        public string LOT_ATTR59 { get; set; }
        public string LOT_ATTR60 { get; set; }
        public string LOT_ATTR61 { get; set; }
        public string LOT_ATTR62 { get; set; }
        public string LOT_ATTR63 { get; set; }
        public string LOT_ATTR64 { get; set; }
        public string LOT_ATTR65 { get; set; }
        public string LOT_ATTR66 { get; set; }
        public string LOT_ATTR67 { get; set; }
        /// <summary>
        /// LotAtt06 and LotNum, declared next, are unmapped; LotAtt06 is a non-nullable decimal, so
        /// it reads 0 until the service layer sets it, whatever LOT_ATTR06 holds.
        /// </summary>
        public string LPN_ID { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public decimal LotAtt06 { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string LotNum { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PICKED_QTY { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string QC_STATUS_SC { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string STATUS { get; set; }
        /// <summary>
        /// Sku, declared next, is unmapped and separate from SKU_ID, so it stays null after a load
        /// until the service layer copies a value into it.
        /// </summary>
        public decimal STOCKUP_QTY { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string Sku { get; set; }
        public decimal TAKEUP_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        /// <summary>
        /// UPDATED_DATE is the stored column; UpdatedDate below is unmapped, so a change to it is
        /// not saved.
        /// </summary>
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public DateTime? UpdatedDate { get; set; }
        public string WH_ID { get; set; }
    }
}
