/*
 * Describes one SKU row under a receipt SSCC: expected quantity, pack and unit of measure, with
 * every quantity nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class SSCCReceiptDetailSkuInfo
    {
        public decimal? EXPECTED_QTY { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
    }
}
