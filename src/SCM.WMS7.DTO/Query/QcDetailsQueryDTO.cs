/*
 * One QC detail line: the receipt and QC it belongs to, the SKU, owner, vendor, lot, location, LPN
 * and case, its quantities, weights and price, thirty lot attributes, ten QCD_UDF fields and who
 * created and updated it.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The qc_detail row as the UI edits and lists it (registered against qc_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class QcDetailsQueryDTO
    {
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        /// <summary>
        /// CREATED_DATE and UPDATED_DATE are nullable, so a line can exist without either time
        /// being set.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// Quantities are nullable decimals: null means no value was given, and code summing them
        /// must treat that apart from 0.
        /// </summary>
        public decimal? DAMAGE_QTY { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        /// <summary>
        /// EXPIRE_DATE, PRODUCE_DATE and RECEIPT_DATE are nullable dates, and nothing in the type
        /// keeps PRODUCE_DATE before EXPIRE_DATE.
        /// </summary>
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public decimal? GOOD_QTY { get; set; }
        public decimal? GOOD_SKIP_QTY { get; set; }
        /// <summary>
        /// GROSS_WGT, NET_WGT and VOLUME are nullable too, and nothing in the type keeps NET_WGT at
        /// or below GROSS_WGT.
        /// </summary>
        public decimal? GROSS_WGT { get; set; }
        /// <summary>
        /// HOLD_QTY is the one non-nullable quantity, so it reads 0 until set while the other
        /// quantities stay null.
        /// </summary>
        public decimal HOLD_QTY { get; set; }
        /// <summary>
        /// IS_ATTACHMENT, IS_EDI_SYNC_FLG and IS_SYS_CREATED are strings, so an unset flag is null
        /// rather than false.
        /// </summary>
        public string IS_ATTACHMENT { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>
        /// LINE_ID, QC_LINE_ID and QC_RULE_LINE_ID are non-nullable and read 0 until set, while
        /// RECEIPT_LINE_ID is nullable.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, LOT_ATTR26 and LOT_ATTR27 are dates, and
        /// LOT_ATTR28 to LOT_ATTR30 are decimals, all nullable, so a value's type depends on its
        /// slot number.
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
        public string LPN_ID { get; set; }
        public decimal? NET_WGT { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public decimal? QCD_QTY { get; set; }
        public string QCD_REMARK { get; set; }
        public decimal? QCD_SKIP_QTY { get; set; }
        public string QCD_UDF1 { get; set; }
        public string QCD_UDF10 { get; set; }
        public string QCD_UDF2 { get; set; }
        public string QCD_UDF3 { get; set; }
        public string QCD_UDF4 { get; set; }
        public string QCD_UDF5 { get; set; }
        public string QCD_UDF6 { get; set; }
        public string QCD_UDF7 { get; set; }
        public string QCD_UDF8 { get; set; }
        public string QCD_UDF9 { get; set; }
        public string QC_ID { get; set; }
        public decimal QC_LINE_ID { get; set; }
        public decimal? QC_QTY { get; set; }
        public string QC_RESULT_SC { get; set; }
        public string QC_RULE_ID { get; set; }
        public decimal QC_RULE_LINE_ID { get; set; }
        public decimal? QC_SKIP_QTY { get; set; }
        /// <summary>
        /// QC_STATUS_SC is a non-nullable int code that reads 0 on a new instance, unlike the
        /// string QC_RESULT_SC.
        /// </summary>
        public int QC_STATUS_SC { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string RECEIVED_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public decimal? UNIT_PRICE { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public decimal? VOLUME { get; set; }
        public string WH_ID { get; set; }
    }
}
