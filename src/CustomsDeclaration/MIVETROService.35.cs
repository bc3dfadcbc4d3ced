/*
 * Works out how much of a SKU's candidate inventory is still free for one shipping order line,
 * once other orders' open stock-up lines for the same owner and SKU are taken into account. Those
 * stock-up lines are loaded first and their quantities are adjusted using pick detail rows. Each
 * one is then matched against inventory rows fetched with SQL built by DBSql, largest available
 * first. Quantity matched to a row that also appears in the caller's list comes off that row,
 * whatever stays unmatched comes off the caller's rows in list order, and only rows left with
 * positive availability are returned.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService,IMLILYService
    {
        /// <summary>
        /// 库存分配
        /// </summary>
        public List<vinventory> IxdezaStockVinventory(shipping_order_detail item, List<vinventory> vinvenroryList, OutboundCommonMethod _commonMethod, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, List<string> LogBusinessList)
        {
            // Sums, across all other orders, the quantity that could not be matched to a specific
            // inventory row; it is deducted from the caller's rows at the end.
            decimal temppicksumqty = 0;
            // Loads stock-up lines of other shipping orders for the same owner and SKU with status
            // code 10 or 20 and a positive unpicked quantity. The current order is excluded so its
            // own reservation is not subtracted from itself. Rows are read without tracking, so
            // later edits to STOCKUP_QTY stay in memory.
            var outboundStockupList = _unitofWork.DataContext.shipping_stockup_detail.AsNoTracking().Where(q => q.SHIPPING_ORDER_ID != item.SHIPPING_ORDER_ID && q.OWNER_ID == item.OWNER_ID && q.SKU_ID == item.SKU_ID && new[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC) && (q.STOCKUP_QTY - q.PICKED_QTY) > 0).ToList();
            #region 获取已拣货出的相同的商品数量（库存已经扣除掉，数据没有更新）
            if (outboundStockupList.Count > 0)
            {
                List<string> osiids = outboundStockupList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                List<decimal?> osilineids = outboundStockupList.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                // Order ids and line ids are matched separately, so this can fetch pick rows that
                // pair one order with another order's line id; the per-line filter below keeps
                // only exact order-and-line pairs.
                var pickList = _unitofWork.DataContext.shipping_pick_detail.AsNoTracking().Where(q => osiids.Contains(q.SHIPPING_ORDER_ID) && osilineids.Contains(q.ORDER_LINE_ID)).ToList();
                if (pickList.Count > 0)
                {
                    var deducted = new Dictionary<string, decimal>();
                    foreach (var osiitem in outboundStockupList)
                    {
                        var sumpicklist = pickList.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID);
                        if (sumpicklist != null && sumpicklist.ToList().Count > 0)
                        {
                            // Replaces the stock-up quantity with the result of GetDecReduceOnce,
                            // given the summed ALLOCATED_QTY of that line's pick rows and a
                            // dictionary keyed by "orderId|lineId" that is shared across the loop.
                            osiitem.STOCKUP_QTY = CommonMethod.GetDecReduceOnce(deducted, osiitem.SHIPPING_ORDER_ID + "|" + osiitem.ORDER_LINE_ID, osiitem.STOCKUP_QTY, sumpicklist.Sum(s => s.ALLOCATED_QTY));
                        }
                    }
                }
            }
            #endregion

            #region 扣减其他出库单已占用的库存
            if (outboundStockupList != null && outboundStockupList.Count > 0)
            {
                // Builds the inventory query for this owner and SKU under the "GETMANUALALLOCATE"
                // key and writes it to the business log before running it.
                string SqlWhere = DBSql.GetOutBoundSql("GETMANUALALLOCATE", _unitofWork.DataContext.Database, item.OWNER_ID, item.SKU_ID, "");
                LogBusinessList.Add($"{C.R("Outbound_000187")}{SqlWhere}");

                List<vinventory> skuList = _unitofWork.DataContext.GetDataObjectList<vinventory>(SqlWhere);
                // Each other order's stock-up line is narrowed to inventory rows matching every
                // attribute it sets; an empty attribute, an "N/A" LPN or case, or a null or
                // DateTime.MinValue date places no constraint.
                foreach (var storder in outboundStockupList)
                {
                    var invlist = skuList.Where(s => s.SKU_ID == storder.SKU_ID);
                    if (!string.IsNullOrEmpty(storder.SSD_UDF3))
                        invlist = invlist.Where(q => q.LOT == storder.SSD_UDF3);
                    if (!string.IsNullOrEmpty(storder.LOC))
                        invlist = invlist.Where(q => q.LOC == storder.LOC);
                    if (!string.IsNullOrEmpty(storder.LPN_ID) && storder.LPN_ID != "N/A")
                        invlist = invlist.Where(q => q.LPN_ID == storder.LPN_ID);
                    if (!string.IsNullOrEmpty(storder.CASE_ID) && storder.CASE_ID != "N/A")
                        invlist = invlist.Where(q => q.CASE_ID == storder.CASE_ID);
                    if (storder.EXPIRE_DATE != null && storder.EXPIRE_DATE != DateTime.MinValue)
                        invlist = invlist.Where(q => q.EXPIRE_DATE == storder.EXPIRE_DATE);
                    if (storder.PRODUCE_DATE != null && storder.PRODUCE_DATE != DateTime.MinValue)
                        invlist = invlist.Where(q => q.PRODUCE_DATE == storder.PRODUCE_DATE);
                    if (!string.IsNullOrEmpty(storder.EXTERNAL_LOT))
                        invlist = invlist.Where(q => q.EXTERNAL_LOT == storder.EXTERNAL_LOT);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR01))
                        invlist = invlist.Where(q => q.LOT_ATTR01 == storder.LOT_ATTR01);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR02))
                        invlist = invlist.Where(q => q.LOT_ATTR02 == storder.LOT_ATTR02);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR03))
                        invlist = invlist.Where(q => q.LOT_ATTR03 == storder.LOT_ATTR03);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR04))
                        invlist = invlist.Where(q => q.LOT_ATTR04 == storder.LOT_ATTR04);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR05))
                        invlist = invlist.Where(q => q.LOT_ATTR05 == storder.LOT_ATTR05);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR06))
                        invlist = invlist.Where(q => q.LOT_ATTR06 == storder.LOT_ATTR06);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR07))
                        invlist = invlist.Where(q => q.LOT_ATTR07 == storder.LOT_ATTR07);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR08))
                        invlist = invlist.Where(q => q.LOT_ATTR08 == storder.LOT_ATTR08);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR09))
                        invlist = invlist.Where(q => q.LOT_ATTR09 == storder.LOT_ATTR09);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR10))
                        invlist = invlist.Where(q => q.LOT_ATTR10 == storder.LOT_ATTR10);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR11))
                        invlist = invlist.Where(q => q.LOT_ATTR11 == storder.LOT_ATTR11);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR12))
                        invlist = invlist.Where(q => q.LOT_ATTR12 == storder.LOT_ATTR12);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR13))
                        invlist = invlist.Where(q => q.LOT_ATTR13 == storder.LOT_ATTR13);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR14))
                        invlist = invlist.Where(q => q.LOT_ATTR14 == storder.LOT_ATTR14);
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR15))
                        invlist = invlist.Where(q => q.LOT_ATTR15 == storder.LOT_ATTR15);
                    // 按可用数量从大到小
                    invlist = invlist.OrderByDescending(x => x.AVAILABLE_QTY).ToList();
                    // Starts from the whole STOCKUP_QTY as adjusted above, not from STOCKUP_QTY
                    // minus PICKED_QTY.
                    decimal? osiqty = storder.STOCKUP_QTY;
                    foreach (var stoc in invlist)
                    {
                        // When this candidate row alone can cover the remaining quantity, the full
                        // remainder comes off the matching row in the caller's list, if there is
                        // one, and the search stops for this order line.
                        if (osiqty <= stoc.AVAILABLE_QTY)
                        {
                            //到发运库存表中查询
                            var shipSkulist = vinvenroryList.Where(x => x.LOT == stoc.LOT && x.LOC == stoc.LOC);
                            // Lot and location must always match; LPN and case narrow the match
                            // only when the candidate has a value other than "N/A".
                            if (!string.IsNullOrEmpty(stoc.LPN_ID) && stoc.LPN_ID.Trim() != "N/A")
                            {
                                shipSkulist = shipSkulist.Where(x => x.LPN_ID == stoc.LPN_ID);
                            }
                            if (!string.IsNullOrEmpty(stoc.CASE_ID) && stoc.CASE_ID.Trim() != "N/A")
                            {
                                shipSkulist = shipSkulist.Where(x => x.CASE_ID == stoc.CASE_ID);
                            }
                            if (shipSkulist.Any()) // 发运库存里面有
                            {
                                vinventory shipSku = shipSkulist.FirstOrDefault();
                                // This subtraction is not capped, so the row can reach zero or
                                // below; the final filter then drops it from the result.
                                shipSku.AVAILABLE_QTY = shipSku.AVAILABLE_QTY - osiqty;
                            }
                            osiqty = 0;
                            break;
                        }
                        else if (osiqty > stoc.AVAILABLE_QTY)
                        {
                            //到发运库存表中查询
                            var shipSkulist = vinvenroryList.Where(x => x.LOT == stoc.LOT && x.LOC == stoc.LOC);
                            if (!string.IsNullOrEmpty(stoc.LPN_ID) && stoc.LPN_ID.Trim() != "N/A")
                            {
                                shipSkulist = shipSkulist.Where(x => x.LPN_ID == stoc.LPN_ID);
                            }
                            if (!string.IsNullOrEmpty(stoc.CASE_ID) && stoc.CASE_ID.Trim() != "N/A")
                            {
                                shipSkulist = shipSkulist.Where(x => x.CASE_ID == stoc.CASE_ID);
                            }
                            if (shipSkulist.Any()) // 发运库存里面有
                            {
                                vinventory shipSku = shipSkulist.FirstOrDefault();
                                // The inventory row's available quantity is used here, capped by
                                // what the candidate still holds, and that quantity comes off it.
                                var takeQty = shipSku.AVAILABLE_QTY < stoc.AVAILABLE_QTY ? shipSku.AVAILABLE_QTY : stoc.AVAILABLE_QTY;
                                // Example: need 10, candidate has 8, matching caller row has 5;
                                // takeQty is 5, so the need drops to 5 and the caller row drops to
                                // 0.
                                osiqty = osiqty - takeQty;
                                shipSku.AVAILABLE_QTY = shipSku.AVAILABLE_QTY - takeQty;
                            }
                            else
                            {
                                // No row in the caller's list matches this candidate, so its whole
                                // available quantity counts as taken by the other order and only
                                // lowers what that order still needs. Example: need 10, candidates
                                // sorted 8 then 6; the 8 row has no match, so the need drops to 2,
                                // and the 6 row then covers the rest through the first branch.
                                osiqty = osiqty - stoc.AVAILABLE_QTY;
                            }
                        }
                        if (osiqty <= 0)
                        {
                            break;
                        }
                    }
                    // Quantity still uncovered after all matching candidates, including the case
                    // where no candidate matched at all, is pooled for a general deduction.
                    if (osiqty > 0)
                    {
                        temppicksumqty = temppicksumqty + CommonMethod.GetDecValue(osiqty);
                    }
                }
                // The pooled remainder is spread over the caller's rows in their given order,
                // emptying each positive row until the total is covered. Example: remainder 7 and
                // rows with 4 and 5 available; the first drops to 0, leaving 3, and the second
                // drops to 2.
                if (temppicksumqty > 0)
                {
                    foreach (var inv in vinvenroryList)
                    {
                        if (temppicksumqty < 0)
                        {
                            break;
                        }
                        if ((inv.AVAILABLE_QTY > 0))
                        {
                            if (inv.AVAILABLE_QTY >= temppicksumqty)
                            {
                                inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - temppicksumqty;
                                temppicksumqty = 0;
                                break;
                            }
                            else
                            {
                                temppicksumqty = temppicksumqty - CommonMethod.GetDecValue(inv.AVAILABLE_QTY);
                                inv.AVAILABLE_QTY = 0;
                            }
                        }
                    }
                }
            }
            #endregion
            // Rows were changed in place, so the caller's list also holds the reduced quantities;
            // only rows still above zero are returned. When there are no other open stock-up
            // lines, the list comes back unchanged apart from this filter.
            return vinvenroryList.Where(s => s.AVAILABLE_QTY > 0).ToList();
        }

    }
}
