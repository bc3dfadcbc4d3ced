/*
 * Describes one replenishment task for a workbench: the SKU, owner, lot, LPN and case, the target
 * locations and location group, a priority, five UDF strings and three quantities.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Workbench
{
    public class ReplenishmentWorkbenchTask
    {
        /// <summary>
        /// This list is independent of ReplenishmentIds, and either list may be null.
        /// </summary>
        public List<string> CalloutReplenishmentIds { get; set; }
        public string CaseId { get; set; }
        public DateTime? CreatedDate { get; set; }
        public string LocGroup { get; set; }
        public List<string> Locs { get; set; }
        public LotAttributeEditDTO Lot { get; set; }
        public string LpnId { get; set; }
        public string OwnerId { get; set; }
        public string Priority { get; set; }
        /// <summary>
        /// The callout and confirm quantities may be null, while RepTaskQty reads 0 when unset.
        /// </summary>
        public decimal? RepCalloutQty { get; set; }
        public decimal? RepConfirmQty { get; set; }
        public decimal RepTaskQty { get; set; }
        public string RepUdf1 { get; set; }
        public string RepUdf2 { get; set; }
        public string RepUdf3 { get; set; }
        public string RepUdf4 { get; set; }
        public string RepUdf5 { get; set; }
        public List<string> ReplenishmentIds { get; set; }
        public string SkuId { get; set; }
        public string SkuName { get; set; }
    }
}
