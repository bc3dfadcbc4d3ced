/*
 * Summarises one SSCC on a receipt: expected total and SKU count, with its per-SKU rows in
 * SKU_INFO_LIST.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class SSCCReceiptDetailInfo
    {
        public int? SKU_COUNT { get; set; }
        public List<SSCCReceiptDetailSkuInfo> SKU_INFO_LIST { get; set; }
        public string SSCC { get; set; }
        public decimal? TOTAL_EXPECTED_QTY { get; set; }
    }
}
