/*
 * Summarises one SKU of a receipt: owner, receipt and external ids, name, and the expected,
 * original, received, palletized, scanned and pre-QC quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.Receive
{
    public class SerialSkuGroupReceipt
    {
        public decimal? EXPECTED_QTY { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public decimal? ORIGINAL_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PALLETIZED_QTY { get; set; }
        /// <summary>
        /// PREQC_QTY is the one non-nullable quantity, so it reads 0 unset while the others read
        /// null.
        /// </summary>
        public decimal PREQC_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public decimal? SCAN_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
