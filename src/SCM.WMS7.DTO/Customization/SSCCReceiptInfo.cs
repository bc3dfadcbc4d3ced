/*
 * Tops a three-level receipt summary: receipt and vendor header, SSCC rows in DETAIL_INFO_LIST,
 * and SKU rows under each of those. RECEIPT_STATUS_SC is required, while QC_STATUS_SC is nullable.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class SSCCReceiptInfo
    {
        public List<SSCCReceiptDetailInfo> DETAIL_INFO_LIST { get; set; }
        public decimal? EXAMINE_RATE { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public int? QC_STATUS_SC { get; set; }
        public string RECEIPT_ID { get; set; }
        public int RECEIPT_STATUS_SC { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
