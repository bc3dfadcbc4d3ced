/*
 * Maps the table vas_finish_detail, one row per VAS_FINISH_GUID, its key, holding a finished VAS
 * line with its source and target stock, lot attributes and quantities. It points to vas_order
 * through VAS_ORDER_ID and to vas_pick_detail through VAS_PICK_GUID. Both are plain columns with
 * no navigation, so related rows must be loaded by explicit queries on those ids. Many columns
 * come in parallel series that must be handled by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table vas_finish_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(VAS_FINISH_GUID))]
    [Table("vas_finish_detail")]
    public partial class vas_finish_detail
    {
        /// <summary>
        /// ALLOCATED_QTY, INV_QTY, PICKED_QTY and QTY are non-nullable decimals, so a NULL in any
        /// of them makes EF Core throw while loading. PACK_QTY, PUTAWAY_QTY and VASED_QTY are
        /// nullable and read as null, not 0.
        /// </summary>
        public decimal ALLOCATED_QTY { get; set; }
        /// <summary>
        /// ALLOC_ATT01 to ALLOC_ATT12 run parallel to LOT_ATT01 to LOT_ATT12, all strings. This
        /// type keeps them as independent columns, so any copying between the series is done by
        /// calling code.
        /// </summary>
        public string ALLOC_ATT01 { get; set; }
        public string ALLOC_ATT02 { get; set; }
        public string ALLOC_ATT03 { get; set; }
        public string ALLOC_ATT04 { get; set; }
        public string ALLOC_ATT05 { get; set; }
        public string ALLOC_ATT06 { get; set; }
        public string ALLOC_ATT07 { get; set; }
        public string ALLOC_ATT08 { get; set; }
        public string ALLOC_ATT09 { get; set; }
        public string ALLOC_ATT10 { get; set; }
        public string ALLOC_ATT11 { get; set; }
        public string ALLOC_ATT12 { get; set; }
        public string BATCH_ID { get; set; }
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUST_CODE_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public string EDIT_PERSON { get; set; }
        public DateTime? EDIT_TIME { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string HOST_COMPANY_CODE { get; set; }
        /// <summary>
        /// The INV_CUST_SKU_ATT columns are listed in text order, so ATT10 sits between ATT1 and
        /// ATT2. Refer to them by name, not by position.
        /// </summary>
        public string INV_CUST_SKU_ATT1 { get; set; }
        public string INV_CUST_SKU_ATT10 { get; set; }
        public string INV_CUST_SKU_ATT2 { get; set; }
        public string INV_CUST_SKU_ATT3 { get; set; }
        public string INV_CUST_SKU_ATT4 { get; set; }
        public string INV_CUST_SKU_ATT5 { get; set; }
        public string INV_CUST_SKU_ATT6 { get; set; }
        public string INV_CUST_SKU_ATT7 { get; set; }
        public string INV_CUST_SKU_ATT8 { get; set; }
        public string INV_CUST_SKU_ATT9 { get; set; }
        public decimal INV_QTY { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>
        /// LINE_ID is an int and not part of the key here, so several finish rows may share one
        /// line number.
        /// </summary>
        public int LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOC_ID { get; set; }
        /// <summary>
        /// LOT, LOT_ID and KEY_LOT, together with TO_LOT and TO_KEY_LOT, are separate string
        /// columns, and nothing in this type keeps them consistent.
        /// </summary>
        public string LOT { get; set; }
        public string LOT_ATT01 { get; set; }
        public string LOT_ATT02 { get; set; }
        public string LOT_ATT03 { get; set; }
        public string LOT_ATT04 { get; set; }
        public string LOT_ATT05 { get; set; }
        public string LOT_ATT06 { get; set; }
        public string LOT_ATT07 { get; set; }
        public string LOT_ATT08 { get; set; }
        public string LOT_ATT09 { get; set; }
        public string LOT_ATT10 { get; set; }
        public string LOT_ATT11 { get; set; }
        public string LOT_ATT12 { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, but LOT_ATTR26 and LOT_ATTR27 are DateTime? and
        /// LOT_ATTR28 to LOT_ATTR30 are decimal?. Code that walks the series must switch on type
        /// for the last five.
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
        public string LOT_ID { get; set; }
        public string LPN_ID { get; set; }
        public string ORDER_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal PICKED_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        /// <summary>
        /// PT_STATUS_SC is a non-nullable int, so a NULL in it fails the load. Its values are not
        /// defined in this type.
        /// </summary>
        public int PT_STATUS_SC { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public decimal QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        /// <summary>
        /// The TO_ columns pair with source columns of the same base name: TO_CASE_ID with CASE_ID,
        /// TO_LOC with LOC, TO_LPN_ID with LPN_ID.
        /// </summary>
        public string TO_CASE_ID { get; set; }
        public string TO_KEY_LOT { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LOT { get; set; }
        public string TO_LPN_ID { get; set; }
        public string TS { get; set; }
        public string UDF01 { get; set; }
        public string UDF02 { get; set; }
        public string UDF03 { get; set; }
        public string UDF04 { get; set; }
        public string UDF05 { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// VASED_QTY is decimal?, so QTY minus VASED_QTY is null when VASED_QTY is null. For
        /// example, 8 minus null gives null, not 8.
        /// </summary>
        public decimal? VASED_QTY { get; set; }
        public string VAS_DETAIL_ID { get; set; }
        /// <summary>
        /// VAS_FINISH_GUID is the sole key, so the context tracks one instance per value and throws
        /// if two added rows share it.
        /// </summary>
        public string VAS_FINISH_GUID { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_ORDER_TYPE { get; set; }
        /// <summary>
        /// VAS_PICK_GUID holds the key value of a vas_pick_detail row as a plain string.
        /// </summary>
        public string VAS_PICK_GUID { get; set; }
        public string WH_ID { get; set; }
    }
}
