/*
 * Carries the twenty user-defined text fields of one receipt, identified by ReceiptId, together
 * with a remark; every value is an optional string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.OperationJobExecution
{
    public class OmsReceiptUdfDTO
    {
        /// <summary>
        /// Properties are declared in string order (ORUdf1, ORUdf10 to ORUdf19, ORUdf2, ORUdf20,
        /// then 3 to 9), so check by name when confirming all twenty are mapped.
        /// </summary>
        public string ORUdf1 { get; set; }
        public string ORUdf10 { get; set; }
        public string ORUdf11 { get; set; }
        public string ORUdf12 { get; set; }
        public string ORUdf13 { get; set; }
        public string ORUdf14 { get; set; }
        public string ORUdf15 { get; set; }
        public string ORUdf16 { get; set; }
        public string ORUdf17 { get; set; }
        public string ORUdf18 { get; set; }
        public string ORUdf19 { get; set; }
        public string ORUdf2 { get; set; }
        public string ORUdf20 { get; set; }
        public string ORUdf3 { get; set; }
        public string ORUdf4 { get; set; }
        public string ORUdf5 { get; set; }
        public string ORUdf6 { get; set; }
        public string ORUdf7 { get; set; }
        public string ORUdf8 { get; set; }
        public string ORUdf9 { get; set; }
        public string ReceiptId { get; set; }
        public string Remark { get; set; }
    }
}
