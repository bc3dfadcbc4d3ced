/*
 * Carries one inventory adjustment detail line: SKU, pack, unit, location, LPN, case, dates,
 * external lot, SKU property and fifteen lot attributes.
 */
using System;

namespace SCM.WMS7.DTO.Api
{
    public class InvAdjUnreceivedDetailDTO
    {
        /// <summary>
        /// ADJ_QTY is a non-nullable decimal that defaults to 0, and nothing here stops a zero or
        /// negative value.
        /// </summary>
        public decimal ADJ_QTY { get; set; }
        public string CASE_ID { get; set; }
        /// <summary>
        /// EXPIRE_DATE and PRODUCE_DATE are both nullable, and nothing here checks that production
        /// comes before expiry.
        /// </summary>
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR15 are numbered string properties, so any lookup by attribute
        /// number has to map the number to the matching property name.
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
        public string LPN_ID { get; set; }
        public string PACK_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string UOM_ID { get; set; }
    }
}
