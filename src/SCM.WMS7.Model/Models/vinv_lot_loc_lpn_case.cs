/*
 * Maps the vinv_lot_loc_lpn_case view as a keyless Entity Framework Core type, so the context does
 * not track its rows, and two rows with equal values stay separate objects. Each row describes
 * stock of one SKU and owner at a lot, location, LPN and case, together with lot attributes,
 * dates, pack and unit names, and a set of quantity columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinv_lot_loc_lpn_case: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinv_lot_loc_lpn_case")]
    public partial class vinv_lot_loc_lpn_case
    {
        /// <summary>
        /// ALLOCATED_QTY, HOLD_QTY, INV_QTY, PICKED_QTY, PUTAWAY_QTY and TAKEUP_QTY are
        /// non-nullable decimals, so the view must return a value for each of them on every row.
        /// AVAILABLE_QTY alone may be NULL.
        /// </summary>
        public decimal ALLOCATED_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string FACTORY_CODE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal HOLD_QTY { get; set; }
        public decimal INV_QTY { get; set; }
        /// <summary>The stock age band of the lot (10: up to 90 days since receipt, 100: 180, 110: 365, 120: older), as the first commit's view SQL (Common/DBSql.PrilalixVinvLotLocLpnCaseSql.cs) gives it.</summary>
        public string INV_WARNING_CODE { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LPN_ID { get; set; }
        /// <summary>
        /// NET_WGT is nullable, so a missing weight reads back as null rather than zero.
        /// </summary>
        public decimal? NET_WGT { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public string PACK_ID { get; set; }
        public decimal PICKED_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public decimal PUTAWAY_QTY { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public decimal TAKEUP_QTY { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
        public string VENDOR_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
