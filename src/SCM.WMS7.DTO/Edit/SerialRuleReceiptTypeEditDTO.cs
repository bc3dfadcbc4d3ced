/*
 * One receipt-type line of a serial rule. It names the receipt type it covers, flags for the
 * receiving, scan, borrow, transfer and shipping-record checks, and the receipt and shipping
 * fields used for borrow and transfer.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SerialRuleReceiptTypeEditDTO
    {
        public string BORROW_RECEIPT_FIELD { get; set; }
        public string BORROW_SHIPPING_FIELD { get; set; }
        public string IS_BORROW_CHECK { get; set; }
        public string IS_RECEIVING_CHECK { get; set; }
        public string IS_SCAN_CHECK { get; set; }
        public string IS_SHIPPING_RECORD_CHECK { get; set; }
        public string IS_TRANSFER_CHECK { get; set; }
        public decimal LINE_ID { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public string RULE_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string TRANSFER_RECEIPT_FIELD { get; set; }
        public string TRANSFER_SHIPPING_FIELD { get; set; }
        /// <summary>
        /// A string, not a number, so the proportion is stored as text.
        /// </summary>
        public string COLLECTION_PROPORTION { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
