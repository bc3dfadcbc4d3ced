/*
 * Works out which of the caller's candidate inventory rows stay available for one shipping order
 * detail once stock already promised to other outstanding stock-up lines of the same owner and SKU
 * is set aside. It loads those stock-up lines and lowers each line's quantity by what pick details
 * have already allocated to it. It then fetches the SKU's inventory through a generated SQL
 * statement and matches each line against the rows with the same location, container and lot
 * attributes. Whatever a line takes is subtracted both from that inventory snapshot and from the
 * matching row of the caller's list, which is changed in place. Need that no matching row covers
 * is summed, taken from the caller's list in its own order, and the rows still holding a positive
 * quantity are returned.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Log.IService;
using SCM.WMS7.DataAccess;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Wms;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        //备货
        public List<vinventory> StockVinventory(shipping_order_detail item, List<vinventory> vinvenroryList
            , OutboundCommonMethod _commonMethod, Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, List<string> LogBusinessList, DTO.Enum.OrderOperationType OperationType)
        {
            // Running total of stock-up need that the attribute-matched inventory could not cover;
            // it is charged against the caller's rows at the end.
            decimal q = new decimal();
            //获取SKU的备货信息 同一个sku，包括入库和销售备货少的
            List<shipping_stockup_detail> storageorderlist = new List<shipping_stockup_detail>();
            // Status codes 10 and 20 together with an outstanding quantity above zero select the
            // stock-up lines still holding stock. For any operation type other than Add or Edit
            // the list stays empty, so the caller's rows are only filtered by the final
            // positive-quantity check.
            switch (OperationType)
            {
                case DTO.Enum.OrderOperationType.Add:
                    storageorderlist = _unitofWork.DataContext.shipping_stockup_detail.AsNoTracking().Where(q => q.OWNER_ID == item.OWNER_ID && q.SKU_ID == item.SKU_ID && new int[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC) && q.STOCKUP_QTY - q.PICKED_QTY > 0).ToList();
                    break;
                case DTO.Enum.OrderOperationType.Edit:
                    // On Edit the item's own order is excluded, so its existing stock-up lines do
                    // not reserve stock against itself.
                    storageorderlist = _unitofWork.DataContext.shipping_stockup_detail.AsNoTracking().Where(q => q.SHIPPING_ORDER_ID != item.SHIPPING_ORDER_ID && q.OWNER_ID == item.OWNER_ID && q.SKU_ID == item.SKU_ID && new int[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC) && q.STOCKUP_QTY - q.PICKED_QTY > 0).ToList();
                    break;
            }
            // Pick allocations for the same lines are deducted before any stock is reserved, so
            // only still-unallocated stock-up quantity competes for inventory.
            if (storageorderlist.Count > 0)
            {
                #region 同一个sku，包括入库和销售备货少的,在备货不足的备货数量上排除被选中的订货数量，再做备货不足的分配
                List<string> osiids = storageorderlist.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                List<decimal?> osilineids = storageorderlist.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                // Order ids and line ids are matched as two separate lists, so this can return
                // picks for order/line pairs that do not belong together; the per-line filter
                // below keeps only exact pairs.
                List<shipping_pick_detail> olist = _unitofWork.DataContext.shipping_pick_detail.AsNoTracking().Where(q => osiids.Contains(q.SHIPPING_ORDER_ID) && osilineids.Contains(q.ORDER_LINE_ID)).ToList();
                if (olist.Count > 0)
                {
                    var deducted = new Dictionary<string, decimal>();
                    foreach (var osiitem in storageorderlist)
                    {
                        var linePicks = olist.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID);
                        if (linePicks != null && linePicks.ToList().Count > 0)
                        {
                            // The line's STOCKUP_QTY is replaced by the result of
                            // GetDecReduceOnce, given the summed ALLOCATED_QTY of its picks and a
                            // shared dictionary keyed by order id and line id joined with a pipe.
                            // The rows were read without tracking, so this change stays in memory.
                            osiitem.STOCKUP_QTY = CommonMethod.GetDecReduceOnce(deducted, osiitem.SHIPPING_ORDER_ID + "|" + osiitem.ORDER_LINE_ID, osiitem.STOCKUP_QTY, linePicks.Sum(s => s.ALLOCATED_QTY));
                        }
                    }
                }
                #endregion
            }
            //可用库存
            if ((storageorderlist != null) && (storageorderlist.Count > 0))
            {
                // Inventory for the owner and SKU comes from a SQL statement built by DBSql, and
                // the statement text is added to LogBusinessList.
                string sqlALL = DBSql.GetOutBoundSql("GETMANUALALLOCATE", _unitofWork.DataContext.Database, item.OWNER_ID, item.SKU_ID, "");
                LogBusinessList.Add(C.R("Outbound_000187") + sqlALL);

                // One snapshot is shared by all stock-up lines, so stock taken by one line is no
                // longer available to the next.
                List<vinventory> AllvinventoryList = CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, sqlALL);
                //分配
                foreach (var storder in storageorderlist)
                {
                    // Each filter applies only when the stock-up line sets that attribute; an
                    // empty value matches any inventory row.
                    IEnumerable<vinventory> stockList = AllvinventoryList.Where(s => s.SKU_ID == storder.SKU_ID);
                    if (!string.IsNullOrEmpty(storder.LOC))
                    {
                        stockList = stockList.Where(x => x.LOC == storder.LOC);
                    }

                    // "N/A" for LPN or case is treated the same as an empty value.
                    if (!string.IsNullOrEmpty(storder.LPN_ID) && storder.LPN_ID != "N/A")
                    {
                        stockList = stockList.Where(x => x.LPN_ID == storder.LPN_ID);
                    }
                    if (!string.IsNullOrEmpty(storder.CASE_ID) && storder.CASE_ID != "N/A")
                    {
                        stockList = stockList.Where(x => x.CASE_ID == storder.CASE_ID);
                    }
                    // A null or DateTime.MinValue date is treated as unset.
                    if (storder.EXPIRE_DATE != null && storder.EXPIRE_DATE != DateTime.MinValue)
                    {
                        stockList = stockList.Where(x => x.EXPIRE_DATE == storder.EXPIRE_DATE);
                    }
                    if (storder.PRODUCE_DATE != null && storder.PRODUCE_DATE != DateTime.MinValue)
                    {
                        stockList = stockList.Where(x => x.PRODUCE_DATE == storder.PRODUCE_DATE);
                    }
                    if (!string.IsNullOrEmpty(storder.EXTERNAL_LOT))
                    {
                        stockList = stockList.Where(x => x.EXTERNAL_LOT == storder.EXTERNAL_LOT);
                    }

                    if (!string.IsNullOrEmpty(storder.LOT_ATTR01))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR01 == storder.LOT_ATTR01);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR02))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR02 == storder.LOT_ATTR02);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR03))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR03 == storder.LOT_ATTR03);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR04))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR04 == storder.LOT_ATTR04);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR05))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR05 == storder.LOT_ATTR05);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR06))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR06 == storder.LOT_ATTR06);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR07))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR07 == storder.LOT_ATTR07);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR08))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR08 == storder.LOT_ATTR08);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR09))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR09 == storder.LOT_ATTR09);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR10))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR10 == storder.LOT_ATTR10);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR11))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR11 == storder.LOT_ATTR11);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR12))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR12 == storder.LOT_ATTR12);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR13))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR13 == storder.LOT_ATTR13);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR14))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR14 == storder.LOT_ATTR14);
                    }
                    if (!string.IsNullOrEmpty(storder.LOT_ATTR15))
                    {
                        stockList = stockList.Where(x => x.LOT_ATTR15 == storder.LOT_ATTR15);
                    }
                    // Rows with the largest available quantity are consumed first. ToList fixes
                    // the filtered and ordered sequence before quantities are changed inside the
                    // loop.
                    stockList = stockList.OrderByDescending(x => x.AVAILABLE_QTY).ToList();

                    // A null need satisfies neither comparison below, so such a line takes no
                    // stock and adds nothing to the shortfall.
                    decimal? needqty = storder.STOCKUP_QTY;
                    foreach (vinventory stoc in stockList)
                    {
                        // The whole need fits in this row: the matching caller row and the
                        // snapshot row both lose the need, and the line is finished. Example: a
                        // need of 4 against a row of 5 leaves 1 in the snapshot.
                        if (needqty <= stoc.AVAILABLE_QTY && needqty != null)
                        {
                            // A caller row matches on LOT and LOC, and also on LPN and case when
                            // the snapshot row has real values for them.
                            var availablevojb = vinvenroryList.Where(x => x.LOT == stoc.LOT && x.LOC == stoc.LOC);
                            if (!string.IsNullOrEmpty(stoc.LPN_ID) && stoc.LPN_ID.Trim() != "N/A")
                            {
                                availablevojb = availablevojb.Where(x => x.LPN_ID == stoc.LPN_ID);
                            }
                            if (!string.IsNullOrEmpty(stoc.CASE_ID) && stoc.CASE_ID.Trim() != "N/A")
                            {
                                availablevojb = availablevojb.Where(x => x.CASE_ID == stoc.CASE_ID);
                            }
                            if (availablevojb.Any())
                            {
                                var gridmodel = availablevojb.FirstOrDefault();
                                gridmodel.AVAILABLE_QTY = gridmodel.AVAILABLE_QTY - needqty;
                            }
                            stoc.AVAILABLE_QTY = stoc.AVAILABLE_QTY - needqty;
                            needqty = 0;
                            break;
                        }
                        else if (needqty > stoc.AVAILABLE_QTY)
                        {
                            var availablevojb1 = vinvenroryList.Where(x => x.LOT == stoc.LOT && x.LOC == stoc.LOC);
                            if (!string.IsNullOrEmpty(stoc.LPN_ID) && stoc.LPN_ID.Trim() != "N/A")
                            {
                                availablevojb1 = availablevojb1.Where(x => x.LPN_ID == stoc.LPN_ID);
                            }
                            if (!string.IsNullOrEmpty(stoc.CASE_ID) && stoc.CASE_ID.Trim() != "N/A")
                            {
                                availablevojb1 = availablevojb1.Where(x => x.CASE_ID == stoc.CASE_ID);
                            }
                            if (availablevojb1.Any())
                            {
                                var gridmodel = availablevojb1.FirstOrDefault();
                                // When a caller row matches, the need drops by that row's quantity
                                // rather than the snapshot's, and the caller row is emptied.
                                // Example: a need of 10 against a first row of 6 with a matching
                                // caller row of 6 leaves a need of 4 for the next row.
                                needqty = needqty - gridmodel.AVAILABLE_QTY;
                                gridmodel.AVAILABLE_QTY = 0;
                            }
                            else
                            {
                                // Without a matching caller row, only the snapshot quantity counts
                                // against the need.
                                needqty = needqty - stoc.AVAILABLE_QTY;
                            }
                            // The snapshot row is emptied so later stock-up lines cannot take it
                            // again.
                            stoc.AVAILABLE_QTY = 0;
                        }
                        if (needqty <= 0)
                            break;
                    }
                    // Need left over after every matching row has been used joins the shortfall
                    // total.
                    if (needqty > 0)
                    {
                        q += CommonMethod.GetDecValue(needqty);

                    }
                }

                // The shortfall is taken from the caller's rows in list order, skipping rows with
                // no positive quantity. Example: a shortfall of 7 over rows of 3, 0 and 10 empties
                // the first, skips the second and leaves 6 in the third.
                if (q > 0)
                {

                    foreach (var i in vinvenroryList)
                    {

                        if (q < 0)
                        {
                            break;
                        }

                        if (i.AVAILABLE_QTY > 0)
                        {
                            // A null quantity counts as 0 here, though the check above already
                            // passes only positive quantities.
                            if ((i.AVAILABLE_QTY != null ? i.AVAILABLE_QTY.Value : 0) >= q)
                            {
                                i.AVAILABLE_QTY = i.AVAILABLE_QTY - q;
                                q = 0;
                                break;
                            }
                            else
                            {
                                q = q - CommonMethod.GetDecValue(i.AVAILABLE_QTY);
                                i.AVAILABLE_QTY = 0;
                            }
                        }
                    }
                }
            }
            // Only rows with stock left are returned; the same objects remain in the caller's list
            // carrying their reduced quantities.
            return vinvenroryList.Where(s => s.AVAILABLE_QTY > 0).ToList();
        }
    }
}
