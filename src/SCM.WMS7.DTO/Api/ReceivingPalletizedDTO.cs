/*
 * Describes one palletized receipt line: the receipt and line, SKU, location, LPN, quantity and
 * lot attributes.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceivingPalletizedDTO
    {
        public decimal lineId { get; set; }
        public string loc { get; set; }
        public global::SCM.WMS7.DTO.Query.LotAttributeDTO lotDto { get; set; }
        public string lpn { get; set; }
        /// <summary>
        /// qty is non-nullable, so an omitted quantity reads as 0, not null.
        /// </summary>
        public decimal qty { get; set; }
        public string receiptId { get; set; }
        public string skuId { get; set; }
    }
}
