/*
 * Holds count and total figures, all nullable, so each stays null until set. SKU_COUNT is int?
 * here but a non-nullable decimal in ReceiptWithReceivedDetailQueryDTO.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceiptTotalInfo
    {
        public int? SKU_COUNT { get; set; }
        public decimal? TOTAL_AMOUNT { get; set; }
        public decimal? TOTAL_EXPECTED_QTY { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_RECEIVED_QTY { get; set; }
        public decimal? TOTAL_REJECTED_QTY { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
    }
}
