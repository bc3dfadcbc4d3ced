/*
 * Holds an LPN, receipt and SKU with a received quantity that defaults to zero when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.MIBENEX
{
    public class ReceivingDTO
    {
        public string LpnId { get; set; }
        public string ReceiptId { get; set; }
        public decimal ReceivedQty { get; set; }
        public string SkuId { get; set; }
    }
}
