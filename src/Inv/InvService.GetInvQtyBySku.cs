/*
 * Totals stock quantities per owner and SKU from location-level inventory rows, limited to the
 * given owner and SKU lists.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 库存服务
    /// </summary>
    public partial class InvService : IInvService
    {
        /// <summary>
        /// Returns one entry for each owner and SKU pair that has at least one matching row. Pairs
        /// without rows are left out rather than reported as zero.
        /// </summary>
        public List<InvSkuDTO> GetInvQtyBySku(List<string> ownerIds, List<string> skuIds)
        {
            // An empty ownerIds or skuIds list matches no rows, so the result is empty.
            var queryInv = _unity.Resolve<CrudRepository<inv_sku_loc>>().GetQueryableByQuery(x => true, false)
                .Where(inv => ownerIds.Contains(inv.OWNER_ID) && skuIds.Contains(inv.SKU_ID));
            // Sums each quantity across all locations of a pair, so locations holding INV_QTY 5
            // and 3 give 8.
            var rstInvQtySku = queryInv.GroupBy(inv => new { inv.OWNER_ID, inv.SKU_ID })
                .Select(gpInv => new InvSkuDTO
                {
                    OWNER_ID = gpInv.Key.OWNER_ID,
                    SKU_ID = gpInv.Key.SKU_ID,
                    INV_QTY = gpInv.Sum(x => x.INV_QTY),
                    ALLOCATED_QTY = gpInv.Sum(x => x.ALLOCATED_QTY),
                    PICKED_QTY = gpInv.Sum(x => x.PICKED_QTY),
                    PUTAWAY_QTY = gpInv.Sum(x => x.PUTAWAY_QTY),
                    TAKEUP_QTY = gpInv.Sum(x => x.TAKEUP_QTY)
                }).ToList();
            return rstInvQtySku;
        }
    }
}
