/*
 * Describes one transfer order line by owner, SKU and line id with inventory, available,
 * unavailable and transfer quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class TransferOrderDetailArgs
    {
        public decimal? AvailableQty { get; set; }
        /// <summary>
        /// InvQty and UnAvailableQty read 0 when unset, unlike the nullable available and transfer
        /// quantities.
        /// </summary>
        public decimal InvQty { get; set; }
        public decimal? LineId { get; set; }
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
        public decimal? TransferQty { get; set; }
        public decimal UnAvailableQty { get; set; }
    }
}
