/*
 * Fills order-pending, production-pending, held and total pending quantities in place on each
 * owner, SKU and location row of the list. Open shipping stock-up lines for those keys are loaded
 * and lowered by the quantities allocated in their pick lines. Open production stock-up lines are
 * loaded by owner and SKU, and both sets are summed per row.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Query;
using System.Transactions;
using SCM.WMS7.Service.Common.VM;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        public void VInvSkuLocStock(List<VInvSkuLocQueryDTO> list)
        {
            var ownerIds = list.Select(s => s.OWNER_ID).Distinct().ToList();
            var skuids = list.Select(s => s.SKU_ID).Distinct().ToList();
            var locs = list.Select(s => s.LOC).Distinct().ToList();
            // Only stock-up lines in status 10 or 20 that still have unpicked quantity are
            // counted, for both shipping and production.
            var status = new int[] { 10, 20 };
            //找出在途的出库单
            var stockdetail = WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<ShippingStockupDetailQueryDTO>>(_repo.GetByQuery<shipping_stockup_detail>(p =>
                                              ownerIds.Contains(p.OWNER_ID) && skuids.Contains(p.SKU_ID)
                                             && locs.Contains(p.LOC) && status.Contains(p.STOCKUP_STATUS_SC) && (p.STOCKUP_QTY - p.PICKED_QTY) > 0, true, false));

            //在途出库单的拣货明细
            var osiids = stockdetail.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            var osilineids = stockdetail.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
            var locids = stockdetail.Select(s => s.LOC).Distinct().ToList();
            // Each field is matched on its own list, so a pick line may belong to another order's
            // line or location; the loop rechecks the exact triple.
            var pickdetail = _repo.GetByQuery<shipping_pick_detail>(p => osiids.Contains(p.SHIPPING_ORDER_ID) && osilineids.Contains(p.ORDER_LINE_ID) && locids.Contains(p.LOC), true, false);
            var pickdetaildto = WmsAutoMapper.Mapper.Map<List<shipping_pick_detail>, List<ShippingPickDetailQueryDTO>>(pickdetail);
            if (pickdetaildto.Count > 0)
            {

                // Shared by every loop pass and keyed by order, line and location when passed to
                // CommonMethod.GetDecReduceOnce.
                var deducted = new Dictionary<string, decimal>();
                foreach (var osiitem in stockdetail)
                {
                    var detaiitems = pickdetaildto.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID && w.LOC == osiitem.LOC);
                    if (detaiitems != null && detaiitems.ToList().Count > 0)
                    {
                        // The allocated total of the matching pick lines goes in with the current
                        // STOCKUP_QTY, and the returned value overwrites STOCKUP_QTY for the
                        // per-row sums below.
                        osiitem.STOCKUP_QTY = CommonMethod.GetDecReduceOnce(deducted, osiitem.SHIPPING_ORDER_ID + "|" + osiitem.ORDER_LINE_ID + "|" + osiitem.LOC, osiitem.STOCKUP_QTY, detaiitems.Sum(s => s.ALLOCATED_QTY));
                    }
                }

            }
            //找出在途的生产单
            var productionStockups = _repo.GetByQuery<production_stockup_detail>(p => ownerIds.Contains(p.OWNER_ID) && skuids.Contains(p.SKU_ID)
                                              && status.Contains(p.STOCKUP_STATUS_SC) && (p.STOCKUP_QTY - p.PICKED_QTY) > 0, true, false);
            list.ForEach(s =>
            {
                s.WAIT_IN_ORDER_QTY = stockdetail.Where(p => p.OWNER_ID == s.OWNER_ID && p.SKU_ID == s.SKU_ID && p.LOC == s.LOC).Sum(s => s.STOCKUP_QTY);
                // Location is filtered only here, since the production query has no location
                // condition.
                s.WAIT_IN_PRODUCTION_QTY = productionStockups.Where(p => p.OWNER_ID == s.OWNER_ID && p.SKU_ID == s.SKU_ID && p.LOC == s.LOC).Sum(s => s.STOCKUP_QTY);
                // For example, QTY 100, RESERVE_QTY 10 and WAIT_IN_ORDER_QTY 30 give HODEL_QTY 60.
                // Production 5 then makes WAIT_IN_QTY 35.
                s.HODEL_QTY = s.QTY - s.RESERVE_QTY - s.WAIT_IN_ORDER_QTY;
                s.WAIT_IN_QTY = s.WAIT_IN_ORDER_QTY + s.WAIT_IN_PRODUCTION_QTY;

            });

        }
    }
}
