/*
 * Receiving input for one receipt line and SKU, with an LPN, a target location and a list of
 * serial numbers that starts null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class ReceiptReceivingDTO
    {
        public decimal? LineId { get; set; }
        public string LpnId { get; set; }
        public string ReceiptId { get; set; }
        public List<string> SerialList { get; set; }
        public string SkuId { get; set; }
        public string ToLocId { get; set; }
    }
}
