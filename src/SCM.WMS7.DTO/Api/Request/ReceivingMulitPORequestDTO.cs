/*
 * Pairs a receipt id with a received quantity that may be null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class ReceivingMulitPORequestDTO
    {
        public string ReceiptId { get; set; }
        public decimal? ReceivedQty { get; set; }
    }
}
