/*
 * Holds one editable tracking detail line: tracking id, line number, SKU and pack, units,
 * quantities, serial number, dates, vendor, storage location and thirty lot attributes. It is
 * declared in the Edit namespace though it sits under Other, so callers must import
 * SCM.WMS7.DTO.Edit to use it.
 */
using System;

using SCM.WMS7.DTO.Other;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A row of maintenance_tracking_detail: MaintenanceTrackingService.GetEditDetailDto1ById maps a v_maintenance_tracking_detail row onto it.</summary>
    public class MaintenanceTrackingDetailEditDTO1
    {
        /// <summary>
        /// BREAKAGE_ID is a free string; nothing here ties it to TRACKING_ID.
        /// </summary>
        public string BREAKAGE_ID { get; set; }
        /// <summary>
        /// EA_UOM_ID and UOM_ID are separate unit ids; nothing here converts between them or checks
        /// that PACK_QTY agrees with either.
        /// </summary>
        public string EA_UOM_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        /// <summary>
        /// LINE_ID is an int, unlike the nullable decimal line ids of other rows, so it cannot hold
        /// a fractional or missing number and reads as zero when unset.
        /// </summary>
        public int LINE_ID { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, LOT_ATTR26 and LOT_ATTR27 nullable dates, and
        /// LOT_ATTR28 to LOT_ATTR30 nullable decimals, so a value must fit the type of its slot.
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
        public string PACK_ID { get; set; }
        /// <summary>
        /// PACK_QTY is non-nullable and reads as zero when unset, whereas TRACKING_QTY is nullable,
        /// so a null tracking quantity means none was given.
        /// </summary>
        public decimal PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string TRACKING_ID { get; set; }
        public decimal? TRACKING_QTY { get; set; }
        /// <summary>
        /// TRACKING_SERIAL_NO holds a single serial as one string.
        /// </summary>
        public string TRACKING_SERIAL_NO { get; set; }
        public string UOM_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
