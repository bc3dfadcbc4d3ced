/*
 * Extends ReceiptDetailHistoryEditDTO with the receipt's external id, inbound id and PO id
 * strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceivingDataDTO : ReceiptDetailHistoryEditDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string INBOUND_ID { get; set; }
        public string PO_ID { get; set; }
    }
}
