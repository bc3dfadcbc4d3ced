/*
 * One stock row per record, with its owner, SKU, location, quantities, receipt reference, lot
 * attributes and LPN fields, held as auto-properties with no logic. It repeats the key and
 * quantity columns of VInvGrpCardOrLocQueryDTO (GUID, OWNER_ID, SKU_OWNER_ID, SKU_ID, LOC and the
 * five quantities) and adds the lot and LPN detail, so a mapper that fills both must keep those
 * shared names matched.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class VInvGrpCardOrLocDetailQueryDTO
    {
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string LPN_ID { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// All five quantities are nullable, so an absent value stays null rather than 0; nothing
        /// here computes AVAILABLE_QTY from the others or checks that they add up.
        /// </summary>
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? HOLD_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        /// <summary>
        /// RECEIPT_LINE_ID is a nullable decimal, while RECEIPT_ID beside it is a string.
        /// </summary>
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        /// <summary>
        /// The lot attributes are not all one type: 01 to 25 are strings, 26 and 27 are DateTime?,
        /// and 28 to 30 are decimal?, so code that sets or filters an attribute by its number must
        /// use the matching type.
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
        public string FACTORY_CODE { get; set; }
        public string STORAGE_LOCATION { get; set; }
        /// <summary>
        /// LPN_UDF1 to LPN_UDF10 and LPN_REMARK are free strings with no format enforced here.
        /// </summary>
        public string LPN_UDF1 { get; set; }
        public string LPN_UDF2 { get; set; }
        public string LPN_UDF3 { get; set; }
        public string LPN_UDF4 { get; set; }
        public string LPN_UDF5 { get; set; }
        public string LPN_UDF6 { get; set; }
        public string LPN_UDF7 { get; set; }
        public string LPN_UDF8 { get; set; }
        public string LPN_UDF9 { get; set; }
        public string LPN_UDF10 { get; set; }
        public string LPN_REMARK { get; set; }
    }
}
