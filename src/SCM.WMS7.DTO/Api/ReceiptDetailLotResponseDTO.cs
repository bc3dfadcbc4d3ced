/*
 * Extends ReceiptDetailLotQueryDTO with a nullable LINE_ID, a RECEIPT_ID and a text receipt
 * status.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceiptDetailLotResponseDTO : global::SCM.WMS7.DTO.Query.ReceiptDetailLotQueryDTO
    {
        public decimal? LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RECEIPT_STATUS_SC { get; set; }
    }
}
