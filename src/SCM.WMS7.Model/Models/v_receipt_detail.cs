/*
 * Maps the keyless view v_receipt_detail for EF Core, one property per column of the same name.
 * Rows are untracked and unkeyed. Three quantity columns are non-nullable and must never be NULL
 * in the view, while EXPECTED_QTY and LINE_ID may be.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_receipt_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_receipt_detail")]
    public partial class v_receipt_detail
    {
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public string EA_UOM_ID { get; set; }
        /// <summary>
        /// The only nullable quantity here. EXPECTED_QTY 10 minus RECEIVED_QTY 4 gives 6, but a
        /// null EXPECTED_QTY gives null unless coalesced.
        /// </summary>
        public decimal? EXPECTED_QTY { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        /// <summary>
        /// decimal?, whereas v_receipt_detail_lpn exposes LINE_ID as a string, so matching the two
        /// needs a conversion.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR05 { get; set; }
        /// <summary>
        /// ORIGINAL_QTY, RECEIVED_QTY and REJECTED_QTY are non-nullable decimals; a NULL in any of
        /// them throws on materialization.
        /// </summary>
        public decimal ORIGINAL_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RD_UDF1 { get; set; }
        public string RD_UDF2 { get; set; }
        public string RD_UDF3 { get; set; }
        public string RD_UDF4 { get; set; }
        public string RECEIPT_ID { get; set; }
        /// <summary>
        /// Non-nullable int status; a NULL in the view throws on read.
        /// </summary>
        public int RECEIPT_STATUS_SC { get; set; }
        public decimal RECEIVED_QTY { get; set; }
        public decimal REJECTED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
    }
}
