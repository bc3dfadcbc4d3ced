/*
 * Holds a receipt, SKU and pack unit with a nullable EXCEED_QTY and a nullable PACK_QTY; neither
 * is derived here from other values.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceiptExceedInfoDTO
    {
        public decimal? EXCEED_QTY { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string UOM_ID { get; set; }
    }
}
