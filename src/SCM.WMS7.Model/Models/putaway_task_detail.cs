/*
 * Maps one putaway_task_detail row for EF Core, keyed on GUID alone. Besides its own status,
 * assignment and confirmation fields, a row repeats receipt, order and ASN ids and the stock
 * identity (SKU, LOT, LPN_ID, LOC). It also has a set of TO_ location, lot, case and LPN columns,
 * and the thirty lot attribute slots that also appear in qc_detail and qc_detail_history.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table putaway_task_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("putaway_task_detail")]
    public partial class putaway_task_detail
    {
        public string ASN_ID { get; set; }
        public string ASSIGN_BY { get; set; }
        public DateTime? ASSIGN_DATE { get; set; }
        public string BUOM { get; set; }
        public decimal BUOM_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string CONFIRM_BY { get; set; }
        public DateTime? CONFIRM_DATE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string FROM_GUID { get; set; }
        public string FROM_TABLE { get; set; }
        public string GET_BY { get; set; }
        public DateTime? GET_DATE { get; set; }
        public decimal? GROSS_WGT { get; set; }
        /// <summary>
        /// EF Core does not generate the string key by convention, so GUID must be filled before
        /// Add. If two tracked rows in one context have the same GUID, EF throws.
        /// </summary>
        public string GUID { get; set; }
        public string IS_ASSIGN { get; set; }
        public string IS_CREATE_DEVICE_TASK { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_GENERATE_QC { get; set; }
        public string IS_GET_TASK { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>
        /// LINE_ID, PT_LINE_ID and PUTAWAY_RULE_LINE_ID are non-nullable decimals, so an unset
        /// value is written as 0. RECEIPT_LINE_ID and ORDER_LINE_ID are nullable and stay NULL when
        /// unset.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, LOT_ATTR26 and LOT_ATTR27 are nullable dates, and
        /// LOT_ATTR28 to LOT_ATTR30 are nullable decimals. The same slot types appear in qc_detail
        /// and qc_detail_history, so values copy between them slot by slot with no conversion.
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
        public string OPERATION_DEVICE_TYPE { get; set; }
        public string ORDER_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PRIORITY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string PTD_LINE_NO { get; set; }
        public string PTD_UDF1 { get; set; }
        public string PTD_UDF2 { get; set; }
        public decimal PT_LINE_ID { get; set; }
        /// <summary>
        /// PT_STATUS_SC and STATUS_SC are plain ints, unlike most columns here. A new object holds
        /// 0 until they are set, and a NULL in either column fails when EF reads the row.
        /// </summary>
        public int PT_STATUS_SC { get; set; }
        public string PUTAWAY_ID { get; set; }
        /// <summary>
        /// PUTAWAY_QTY is nullable while BUOM_QTY is not, so a sum over PUTAWAY_QTY is null if any
        /// term is null: 5m + null is null under C# lifted arithmetic.
        /// </summary>
        public decimal? PUTAWAY_QTY { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public decimal PUTAWAY_RULE_LINE_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public DateTime? REQUIRED_PUTAWAY_DATE { get; set; }
        public string SKU { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public int STATUS_SC { get; set; }
        public string STORAGE_LOCATION { get; set; }
        /// <summary>
        /// SUGGEST_LOC and SUGGEST_LPN are separate columns from TO_LOC and TO_LPN_ID, so one row
        /// can hold a suggested target and a recorded target that differ.
        /// </summary>
        public string SUGGEST_LOC { get; set; }
        public string SUGGEST_LPN { get; set; }
        public string TASK_GENERATION_RULE { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_KEY_LOT { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LOT { get; set; }
        public string TO_LPN_ID { get; set; }
        public string TO_LPN_LOC { get; set; }
        public decimal? UNIT_PRICE { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public decimal? VOLUME { get; set; }
        public string WH_ID { get; set; }
    }
}
