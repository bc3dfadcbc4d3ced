/*
 * Pairs a receipt line's planned and actual palletized quantities, both nullable. RECEIPT_LINE_ID
 * is a decimal and LINE_ID is a string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptDetailLpnQtyEditDTO
    {
        public decimal? ACTUAL_PALLETIZED_QTY { get; set; }
        public string LINE_ID { get; set; }
        public decimal? PALLETIZED_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
    }
}
