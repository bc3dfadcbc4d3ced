/*
 * Maps one qc_detail_history row for EF Core, keyed on GUID alone, so one QC_ID and QC_LINE_ID can
 * have any number of history rows. A row repeats the detail line's stock identity and lot
 * attribute slots. It adds result, concession, return and confirmation fields, a set of TO_
 * location, lot, case and LPN columns, and several flag strings. The qc_detail property is kept
 * out of the model, so it is filled only by code that assigns it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table qc_detail_history: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("qc_detail_history")]
    public partial class qc_detail_history
    {
        public string CASE_ID { get; set; }
        public string CONCESSION_REASON { get; set; }
        public string CONFIRM_BY { get; set; }
        public DateTime? CONFIRM_DATE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DAMAGE_REASON_SC { get; set; }
        public string DATA1 { get; set; }
        public string EA_UOM_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string FACTORY_CODE { get; set; }
        /// <summary>
        /// GUID is a string key and EF Core does not generate it by convention, so callers must set
        /// it before Add.
        /// </summary>
        public string GUID { get; set; }
        public string ISCONCESSION { get; set; }
        public string IS_GENERATE_PT { get; set; }
        public string IS_RETURN { get; set; }
        public string IS_SKIP_QC { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        /// <summary>
        /// The lot attribute slots use the same types as qc_detail, so values copy across slot by
        /// slot with no conversion.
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
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string QC_BY { get; set; }
        public DateTime? QC_DATE { get; set; }
        public string QC_HISTORY_FROM { get; set; }
        public string QC_ID { get; set; }
        /// <summary>
        /// Unlike PUTAWAY_QTY and QC_QTY, QC_LINE_ID is a non-nullable decimal. An unset value is
        /// written as 0, and a NULL in the column fails on read.
        /// </summary>
        public decimal QC_LINE_ID { get; set; }
        public string QC_LOT { get; set; }
        public decimal? QC_QTY { get; set; }
        public string QC_REMARK { get; set; }
        public string QC_RESULT { get; set; }
        /// <summary>
        /// QC_RESULT and QC_RESULT_SC are two separate string columns. EF writes each one as given
        /// and keeps no link between them.
        /// </summary>
        public string QC_RESULT_SC { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RECEIVED_ID { get; set; }
        public string REMARK { get; set; }
        public string RETURN_SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        /// <summary>
        /// STATUS_SC is a plain int that defaults to 0 on a new object.
        /// </summary>
        public int STATUS_SC { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_KEY_LOT { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LOT { get; set; }
        public string TO_LPN_ID { get; set; }
        /// <summary>
        /// UDF10 is declared between UDF1 and UDF2 in string order. Each property maps to its
        /// column by name.
        /// </summary>
        public string UDF1 { get; set; }
        public string UDF10 { get; set; }
        public string UDF2 { get; set; }
        public string UDF5 { get; set; }
        public string UDF6 { get; set; }
        public string UDF7 { get; set; }
        public string UDF8 { get; set; }
        public string UDF9 { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VIRD_GUID { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// NotMapped keeps qc_detail out of the EF model. No relationship is built from it, Include
        /// cannot load it, and it is null on every row EF returns until code sets it.
        /// </summary>
        [NotMapped]
        public virtual qc_detail qc_detail { get; set; }
    }
}
