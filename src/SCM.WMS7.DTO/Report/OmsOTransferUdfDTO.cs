/*
 * Holds an OtransferId with a remark and twenty user-defined string values, OtrUdf1 to OtrUdf20,
 * each null when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Report
{
    public class OmsOTransferUdfDTO
    {
        public string OtrRemark { get; set; }
        public string OtrUdf1 { get; set; }
        /// <summary>
        /// The numbered fields are declared in text order, so OtrUdf10 to OtrUdf19 sit between
        /// OtrUdf1 and OtrUdf2. Every number from 1 to 20 is present.
        /// </summary>
        public string OtrUdf10 { get; set; }
        public string OtrUdf11 { get; set; }
        public string OtrUdf12 { get; set; }
        public string OtrUdf13 { get; set; }
        public string OtrUdf14 { get; set; }
        public string OtrUdf15 { get; set; }
        public string OtrUdf16 { get; set; }
        public string OtrUdf17 { get; set; }
        public string OtrUdf18 { get; set; }
        public string OtrUdf19 { get; set; }
        public string OtrUdf2 { get; set; }
        public string OtrUdf3 { get; set; }
        public string OtrUdf4 { get; set; }
        public string OtrUdf5 { get; set; }
        public string OtrUdf6 { get; set; }
        public string OtrUdf7 { get; set; }
        public string OtrUdf8 { get; set; }
        public string OtrUdf9 { get; set; }
        public string OtransferId { get; set; }
    }
}
