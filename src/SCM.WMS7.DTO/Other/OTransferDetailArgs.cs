/*
 * Quantities of one transfer line on both sides: source owner, SKU and SKU owner with their
 * inventory, available, unavailable and transfer quantities, and the same set prefixed To for the
 * target.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class OTransferDetailArgs
    {
        /// <summary>
        /// Only the available and transfer quantities are nullable; InvQty, UnAvailableQty and
        /// their To counterparts read as zero when unset, and nothing here checks that available
        /// plus unavailable equals inventory.
        /// </summary>
        public decimal? AvailableQty { get; set; }
        public decimal InvQty { get; set; }
        public decimal? LineId { get; set; }
        public decimal? OtransferQty { get; set; }
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
        public string SkuOwnerId { get; set; }
        public decimal? ToAvailableQty { get; set; }
        public decimal ToInvQty { get; set; }
        public decimal? ToOtransferQty { get; set; }
        public string ToOwnerId { get; set; }
        public string ToSkuId { get; set; }
        public string ToSkuOwnerId { get; set; }
        public decimal ToUnAvailableQty { get; set; }
        public decimal UnAvailableQty { get; set; }
    }
}
