/*
 * Carries the lot identity a line starts from (KEY_LOT, LOT, OWNER_ID, SKU_ID, SKU_OWNER_ID) and
 * the TO_ values that describe the lot it becomes, with no location, LPN, case or quantity. Its
 * TO_ names and types match the same properties on InvOtransferDetailEditDTO, so values line up by
 * name.
 */
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class InvOtransferDetailSaveLotData
    {
        public string KEY_LOT { get; set; }
        public string LOT { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public DateTime? TO_EXPIRE_DATE { get; set; }
        public string TO_EXTERNAL_LOT { get; set; }
        public string TO_FACTORY_CODE { get; set; }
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
        /// <summary>
        /// TO_LOT_ATTR26 and 27 are dates and 28 to 30 decimals, both nullable; the rest are
        /// strings.
        /// </summary>
        public DateTime? TO_LOT_ATTR26 { get; set; }
        public DateTime? TO_LOT_ATTR27 { get; set; }
        public decimal? TO_LOT_ATTR28 { get; set; }
        public decimal? TO_LOT_ATTR29 { get; set; }
        public decimal? TO_LOT_ATTR30 { get; set; }
        public string TO_OWNER_ID { get; set; }
        public string TO_PACK_ID { get; set; }
        public DateTime? TO_PRODUCE_DATE { get; set; }
        /// <summary>
        /// TO_RECEIPT_DATE, TO_RECEIPT_ID and TO_RECEIPT_LINE_ID exist here but not on
        /// InvOtransferDetailEditDTO, so a copy by name from that type leaves them null.
        /// </summary>
        public DateTime? TO_RECEIPT_DATE { get; set; }
        public string TO_RECEIPT_ID { get; set; }
        public decimal? TO_RECEIPT_LINE_ID { get; set; }
        public string TO_SKU_ID { get; set; }
        public string TO_SKU_OWNER_ID { get; set; }
        public string TO_SKU_PROPERTY { get; set; }
        public string TO_STORAGE_LOCATION { get; set; }
    }
}
