/*
 * Reports one receipt line for a SKU: its internal and external receipt IDs, the expected,
 * received, self-scanned and ASYNC_QTY quantities, and R_UDF4. LINE_ID and every quantity are
 * nullable, so unset values read as null, not 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.SonyApiDTO
{
    public class ReceiptDetailReceiveDto
    {
        public decimal? ASYNC_QTY { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public string R_UDF4 { get; set; }
        public decimal? SELF_SCAN_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
