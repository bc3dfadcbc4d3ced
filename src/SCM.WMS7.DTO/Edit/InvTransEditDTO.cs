/*
 * Holds one transaction row: TRANS_ID, TRANS_TYPE, SOURCE_TRANS_TYPE, STATUS and TRANS_DATE, the
 * quantity, pack and unit data, the FROM_ and TO_ sides of case, KEY_LOT, LOC, LOT and LPN_ID, and
 * the full lot data with LOT_ATTR01 to LOT_ATTR30. It also carries three references, DOC_ID,
 * ORDER_ID and RECEIPT_ID, each with its own line id. Every number and date is nullable, so no
 * field reads 0 by default.
 */
using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The inv_trans row as the UI edits and lists it (registered against inv_trans with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvTransEditDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DOC_ID { get; set; }
        /// <summary>
        /// DOC_LINE_ID, ORDER_LINE_ID and RECEIPT_LINE_ID are nullable decimals, unlike
        /// InvSerialTradeEditDTO's non-nullable RECEIPT_LINE_ID.
        /// </summary>
        public decimal? DOC_LINE_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string FACTORY_CODE { get; set; }
        public string FILE_TYPE { get; set; }
        /// <summary>
        /// FIRST_RECEIPT_DATE and RECEIPT_DATE are kept as two separate nullable dates.
        /// </summary>
        public DateTime? FIRST_RECEIPT_DATE { get; set; }
        /// <summary>
        /// FROM_CASE_ID, FROM_KEY_LOT, FROM_LOC, FROM_LOT and FROM_LPN_ID pair one to one with the
        /// TO_ fields further down; there is no plain LOC, LOT, KEY_LOT or CASE_ID, only LPN_ID
        /// without a prefix.
        /// </summary>
        public string FROM_CASE_ID { get; set; }
        public string FROM_KEY_LOT { get; set; }
        public string FROM_LOC { get; set; }
        public string FROM_LOT { get; set; }
        public string FROM_LPN_ID { get; set; }
        public string FROM_TABLE { get; set; }
        /// <summary>
        /// GROSS_WGT, NET_WGT, VOLUME and UNIT_PRICE are nullable decimals that read null when not
        /// set.
        /// </summary>
        public decimal? GROSS_WGT { get; set; }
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
        /// LOT_ATTR26 and 27 are nullable dates and 28 to 30 nullable decimals, as in the other
        /// lot-bearing DTOs; the rest are strings.
        /// </summary>
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        /// <summary>
        /// LOT_PACK_ID sits beside PACK_ID as a separate string, so the two can hold different
        /// values.
        /// </summary>
        public string LOT_PACK_ID { get; set; }
        public string LPN_ID { get; set; }
        public decimal? NET_WGT { get; set; }
        public string ORDER_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SOURCE_TRANS_TYPE { get; set; }
        public string STATUS { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_KEY_LOT { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LOT { get; set; }
        public string TO_LPN_ID { get; set; }
        public DateTime? TRANS_DATE { get; set; }
        public string TRANS_ID { get; set; }
        public decimal? TRANS_QTY { get; set; }
        public string TRANS_TYPE { get; set; }
        public decimal? UNIT_PRICE { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public decimal? VOLUME { get; set; }
        public string WH_ID { get; set; }
    }
}
