/*
 * Carries one stock row as plain properties with no logic: item, owner, lot, thirty lot
 * attributes, location, vendor, dates and quantities.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A stock row filled from vinventory_std and merged across pallets (InvInfoService.GetInvTransferIgnoreLpnQuery: Map{List{vinventory_std}, List{InvTransferDataIgnoreLpnQueryDTO}}): it carries the view's columns.</summary>
    public class InvTransferDataIgnoreLpnQueryDTO
    {
        /// <summary>
        /// CASE_ID and LPN_ID are ordinary members; this type doesn't clear or combine them, so in
        /// a combined row they hold whatever the code that builds it assigns.
        /// </summary>
        public string CASE_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string KEY_LOT { get; set; }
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
        /// LOT_ATTR26 and LOT_ATTR27 are nullable dates and LOT_ATTR28 to LOT_ATTR30 nullable
        /// decimals, unlike the string attributes above.
        /// </summary>
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public string LPN_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        /// <summary>
        /// The quantities from AVAILABLE_QTY to USABLE_QTY are nullable and none is derived from
        /// another; for example, CASE_PACK_QTY 12 and USABLE_QTY 36 set nothing in USABLE_CASE_QTY,
        /// which stays null until assigned.
        /// </summary>
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? CASE_PACK_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public decimal? USABLE_CASE_QTY { get; set; }
        public decimal? USABLE_QTY { get; set; }
        /// <summary>
        /// IMPENDING_DAYS is nullable, so a row can leave it null.
        /// </summary>
        public decimal? IMPENDING_DAYS { get; set; }
        public string IS_MAINTENANCE { get; set; }
        public string LOC_FLOOR { get; set; }
        public string LOC_GROUP { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// PICKED_QTY alone among the quantities is non-nullable, so it reads 0 when unset while
        /// the others read null, and adding them together needs null handled first.
        /// </summary>
        public decimal PICKED_QTY { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
