/*
 * Carries a receipt detail line's remark and free-text fields, with the line's key, warehouse and
 * audit stamps, as settable properties with no logic. RECEIPT_ID plus LINE_ID locate the line.
 * LINE_ID is a non-nullable decimal, so an unset instance reads 0 there rather than null. The
 * created and updated dates are nullable and stay null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptDetailUdfQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string RD_REMARK { get; set; }
        /// <summary>
        /// The RD_UDF strings are declared in text order (1, 10, 11 … 2, 20 …), not numeric order,
        /// and each is independent of the others.
        /// </summary>
        public string RD_UDF1 { get; set; }
        public string RD_UDF10 { get; set; }
        public string RD_UDF11 { get; set; }
        public string RD_UDF12 { get; set; }
        public string RD_UDF13 { get; set; }
        public string RD_UDF14 { get; set; }
        public string RD_UDF15 { get; set; }
        public string RD_UDF16 { get; set; }
        public string RD_UDF17 { get; set; }
        public string RD_UDF18 { get; set; }
        public string RD_UDF19 { get; set; }
        public string RD_UDF2 { get; set; }
        public string RD_UDF20 { get; set; }
        public string RD_UDF22 { get; set; }
        public string RD_UDF23 { get; set; }
        public string RD_UDF24 { get; set; }
        public string RD_UDF3 { get; set; }
        public string RD_UDF4 { get; set; }
        public string RD_UDF5 { get; set; }
        public string RD_UDF6 { get; set; }
        public string RD_UDF7 { get; set; }
        public string RD_UDF8 { get; set; }
        public string RD_UDF9 { get; set; }
        public string REFERENCE_DETAIL_ID { get; set; }
        /// <summary>
        /// UDF5, UDF6 and UDF7 are separate from the RD_UDF set; nothing here ties RD_UDF5 to UDF5.
        /// </summary>
        public string UDF5 { get; set; }
        public string UDF6 { get; set; }
        public string UDF7 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
