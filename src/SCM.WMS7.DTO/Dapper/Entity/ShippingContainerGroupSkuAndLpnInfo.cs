/*
 * Describes one SKU on one LPN inside a shipping container: owner, pack, SKU and container ids,
 * the SKU name, and nullable pack, review and container quantities that stay null when absent.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Dapper.Entity
{
    public class ShippingContainerGroupSkuAndLpnInfo
    {
        public string LpnId { get; set; }
        public string OwnerId { get; set; }
        public string PackId { get; set; }
        public decimal? PackQty { get; set; }
        public decimal? ReviewQty { get; set; }
        public decimal? ScontainerQty { get; set; }
        public string ShippingContainerId { get; set; }
        public string SkuId { get; set; }
        public string SkuName { get; set; }
    }
}
