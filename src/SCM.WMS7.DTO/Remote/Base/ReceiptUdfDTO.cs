/*
 * Holds a receipt's remark and numbered user-defined values as strings, next to the two identifier
 * fields ExId and InId.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Remote.Base
{
    /// <summary>A receipt's UDF values as an outside system sends them, found by ExId/InId and extended onto receipt_udf with the prefix R_ (RENLAVIAService.UpdateReceiptUdf): receipt_udf's R_ columns without the prefix.</summary>
    public class ReceiptUdfDTO
    {
        /// <summary>
        /// ExId and InId identify the receipt; every other property is a value string that stays
        /// null when not set.
        /// </summary>
        public string ExId { get; set; }
        public string InId { get; set; }
        public string REMARK { get; set; }
        public string UDF1 { get; set; }
        /// <summary>
        /// The numbered properties are declared in text order, so UDF10 to UDF19 come before UDF2.
        /// The numbers run from UDF1 to UDF30 and then include only UDF32 and UDF35.
        /// </summary>
        public string UDF10 { get; set; }
        public string UDF11 { get; set; }
        public string UDF12 { get; set; }
        public string UDF13 { get; set; }
        public string UDF14 { get; set; }
        public string UDF15 { get; set; }
        public string UDF16 { get; set; }
        public string UDF17 { get; set; }
        public string UDF18 { get; set; }
        public string UDF19 { get; set; }
        public string UDF2 { get; set; }
        public string UDF20 { get; set; }
        public string UDF21 { get; set; }
        public string UDF22 { get; set; }
        public string UDF23 { get; set; }
        public string UDF24 { get; set; }
        public string UDF25 { get; set; }
        public string UDF26 { get; set; }
        public string UDF27 { get; set; }
        public string UDF28 { get; set; }
        public string UDF29 { get; set; }
        public string UDF3 { get; set; }
        public string UDF30 { get; set; }
        public string UDF32 { get; set; }
        public string UDF35 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UDF6 { get; set; }
        public string UDF7 { get; set; }
        public string UDF8 { get; set; }
        public string UDF9 { get; set; }
    }
}
