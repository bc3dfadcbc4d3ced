/*
 * Holds one stock row: area, zone, group and floor of the location, LPN and case, owner and SKU,
 * lot keys and two lot attributes, receipt and vendor, dates and quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    /// <summary>A stock row of vinventory_std (MaintenanceOrderService maps the rows onto it and answers them; MaintenanceOrderAppService maps it onto holds and order lines).</summary>
    public class MaintenanceOrderInvDataDTO
    {
        public string AREA_ID { get; set; }
        public string LOC_GROUP { get; set; }
        public string ZONE_ID { get; set; }
        /// <summary>
        /// AVAILABLE_QTY is nullable, while INV_QTY and PICKED_QTY are plain decimals that read as
        /// zero when unset.
        /// </summary>
        public decimal? AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        /// <summary>
        /// IMPENDING_DAYS is a nullable decimal, so a day count can be fractional or absent;
        /// nothing here derives it from EXPIRE_DATE.
        /// </summary>
        public decimal? IMPENDING_DAYS { get; set; }
        public decimal INV_QTY { get; set; }
        /// <summary>
        /// IS_MAINTENANCE is a string flag, not a bool, so any text is accepted.
        /// </summary>
        public string IS_MAINTENANCE { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOC_FLOOR { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PICKED_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        /// <summary>
        /// SKU_OWNER_ID is separate from OWNER_ID; nothing here requires them to match.
        /// </summary>
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
