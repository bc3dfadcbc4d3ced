/*
 * Search fields for QC detail summaries: case, inspection, LPN and vendor ids and a nullable
 * receipt date.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.WaveRelease
{
    public class QcDetailSummarySearchDTO
    {
        public string CASE_ID { get; set; }
        public string INSPECT_ID { get; set; }
        public string LPN_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string VENDOR_ID { get; set; }
    }
}
