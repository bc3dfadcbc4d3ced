/*
 * Holds one receipt detail line for receiving. It carries the receipt and external ids, SKU,
 * owner, pack, quantities, source and target LPN, case and location, reason, and the receiving and
 * completion times.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class ReceiptUdfDetailDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string IS_RECEIVED { get; set; }
        /// <summary>
        /// LINE_ID is text while RECEIPT_LINE_ID is a non-nullable decimal, so the two cannot be
        /// swapped without conversion.
        /// </summary>
        public string LINE_ID { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        /// <summary>
        /// QTY defaults to 0, while PACK_QTY is nullable.
        /// </summary>
        public decimal QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public DateTime? COMPLETE_ON { get; set; }
        public string DN_NO { get; set; }
        public string ORGINBOUND_ORDER_ID { get; set; }
        public string REASON_DESCR { get; set; }
        public string REASON_ID { get; set; }
        public DateTime? RECEIVING_ON { get; set; }
        public string SKU_TYPE { get; set; }
    }
}
