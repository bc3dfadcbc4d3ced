/*
 * Carries receipt label print input; every field except RECEIPT_ID is nullable, so unset counts
 * and dates stay null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class ReceiptLabelPrintDTO
    {
        public int? LPN_PRINT_TIME { get; set; }
        public decimal? LPN_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public decimal? LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
