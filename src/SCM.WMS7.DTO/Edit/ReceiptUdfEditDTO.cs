/*
 * Carries a receipt's remark, numbered R_UDF text fields and an LPN id, keyed by RECEIPT_ID and
 * WH_ID. All are settable strings with no logic, and every member is null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptUdfEditDTO
    {
        public string RECEIPT_ID { get; set; }
        public string R_REMARK { get; set; }
        /// <summary>
        /// Every R_UDF field is a string, numbered slots included, so numeric or date content must
        /// be parsed by the caller, and a null or empty slot stays text.
        /// </summary>
        public string R_UDF14 { get; set; }
        public string R_UDF19 { get; set; }
        public string R_UDF20 { get; set; }
        /// <summary>
        /// LPN_ID sits among the receipt-level UDF fields as a single string, so each instance
        /// holds at most one LPN id. Several LPNs need several instances.
        /// </summary>
        public string LPN_ID { get; set; }
        public string R_UDF1 { get; set; }
        public string R_UDF10 { get; set; }
        public string R_UDF11 { get; set; }
        public string R_UDF12 { get; set; }
        public string R_UDF13 { get; set; }
        public string R_UDF15 { get; set; }
        public string R_UDF16 { get; set; }
        public string R_UDF17 { get; set; }
        public string R_UDF18 { get; set; }
        public string R_UDF2 { get; set; }
        public string R_UDF21 { get; set; }
        public string R_UDF22 { get; set; }
        public string R_UDF23 { get; set; }
        public string R_UDF24 { get; set; }
        public string R_UDF25 { get; set; }
        public string R_UDF26 { get; set; }
        public string R_UDF27 { get; set; }
        public string R_UDF28 { get; set; }
        public string R_UDF29 { get; set; }
        public string R_UDF3 { get; set; }
        public string R_UDF30 { get; set; }
        public string R_UDF32 { get; set; }
        public string R_UDF35 { get; set; }
        public string R_UDF4 { get; set; }
        public string R_UDF5 { get; set; }
        public string R_UDF6 { get; set; }
        public string R_UDF7 { get; set; }
        public string R_UDF8 { get; set; }
        public string R_UDF9 { get; set; }
        public string WH_ID { get; set; }
    }
}
