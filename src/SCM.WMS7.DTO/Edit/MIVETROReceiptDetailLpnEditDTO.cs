/*
 * Extends ReceiptDetailLpnEditDTO with EXTERNAL_RECEIPT_ID, PO_ID and a nullable PO_LINE_ID, and
 * keeps every inherited property.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MIVETROReceiptDetailLpnEditDTO : ReceiptDetailLpnEditDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string PO_ID { get; set; }
        public decimal? PO_LINE_ID { get; set; }
    }
}
