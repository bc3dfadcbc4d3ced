/*
 * Holds LPN, received and remaining quantities, all nullable. REMAIN_QTY is stored, not worked out
 * here from the other two.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceiptDetailHistoryRemainQueryDTO
    {
        public string LOC { get; set; }
        public decimal? LPN_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public decimal? REMAIN_QTY { get; set; }
        public string SKU_NAME { get; set; }
    }
}
