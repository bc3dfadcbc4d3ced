/*
 * Splits an inventory move order's detail lines into pieces of a fixed quantity, each placed on a
 * newly numbered LPN. Lines that already carry a target LPN are kept as they are. The rest are
 * grouped by SKU, location, property and the first two lot attributes. Each group with available
 * stock is replaced by generated lines: first whole pieces cut line by line, then pieces cut from
 * the group's pooled leftover stock. Available quantities are debited in memory as pieces are cut,
 * and the caller gets the new lines back plus, through replacedDetails, the lines they replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Data.QuantumExpression;
using Quantum.Framework.Core.EFEx;
using Quantum.Framework.Data;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.SC.Configration;
using SCM.WMS7.DTO.SC.Message;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using WmsAutoMapper = SCM.WMS7.Service.WmsAutoMapper;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 单据调整Service
    /// </summary>
    public partial class InvMoveService : SCM.WMS7.Service.IService.IInvMoveService
    {
        /// <summary>
        /// 生成拆份标签需要的MoveDetail记录集
        /// </summary>
        /// <param name="lpnQty">拆份数量</param>
        /// <param name="replacedDetails">filled with the lines the split lines replace</param>
        /// <returns></returns>
        private List<inv_move_detail> GenerateSplitLpnDetails(decimal lpnQty, List<inv_move_detail> replacedDetails)
        {
            var newDetails = new List<inv_move_detail>();//返回结果
            // Lines that already have a target LPN are left alone. They, together with any groups
            // skipped below, set the starting LINE_ID for the new lines.
            var exsitsNewLpnDetails = Details.Where(w => !CommonMethod.CheckIsNull(w.TO_LPN_ID)).ToList();//已经生成的拆份记录
            // Only lines without a target LPN are split, so earlier split lines are not split
            // again.
            var itemsNotNewLpns = Details.Where(w => CommonMethod.CheckIsNull(w.TO_LPN_ID)).GroupBy(g => new { g.SKU_ID, g.LOC, g.SKU_PROPERTY, g.LOT_ATTR01, g.LOT_ATTR02 });
            //明细中分组：按照从库位，SKU，库存状态(属性)，批次属性分组的明细
            var ownerid = string.IsNullOrEmpty(Order.SKU_OWNER_ID) ? Order.OWNER_ID : Order.SKU_OWNER_ID;
            // The SKU owner falls back to the order owner when it is empty. All SKUs of the groups
            // are loaded into the cache in one call before the per-group lookups below.
            _cacheOwner.AddSkus(ownerid, itemsNotNewLpns.Select(s => s.Key.SKU_ID).Distinct().ToArray());

            foreach (var item in itemsNotNewLpns)
            {
                var lpnIds = item.Select(s => s.LPN_ID).Distinct().ToList();
                // An empty property or lot attribute in the key matches any stock value. Only
                // stock on the group's own LPNs with a positive available quantity is read.
                var vInvs = _repo.GetByQuery<vinventory>(q => q.SKU_ID == item.Key.SKU_ID && q.LOC == item.Key.LOC && (string.IsNullOrEmpty(item.Key.SKU_PROPERTY) || q.SKU_PROPERTY == item.Key.SKU_PROPERTY) && (string.IsNullOrEmpty(item.Key.LOT_ATTR01) || q.LOT_ATTR01 == item.Key.LOT_ATTR01) && (string.IsNullOrEmpty(item.Key.LOT_ATTR02) || q.LOT_ATTR02 == item.Key.LOT_ATTR02) && lpnIds.Contains(q.LPN_ID) && q.AVAILABLE_QTY > 0, true, true);//根据库位，SKU，库存状态，批次属性查询库存表
                // A group with no available stock gets no split lines: its lines stay, and the new
                // lines are numbered after them.
                if (!vInvs.Any()) { exsitsNewLpnDetails.AddRange(item); continue; }
                // The whole group is replaced, even if some of its lines find no matching stock
                // row below.
                replacedDetails.AddRange(item);
                // This is the group total that the pieces must cover. The per-line loop spends it
                // first, and the leftover loop spends the rest.
                var totalMoveQty = item.Sum(s => s.MOVE_QTY);//计划调整总数量
                var skuInfo = _cacheOwner.GetSku(ownerid, item.Key.SKU_ID, false);//查询SKU信息
                foreach (var ditem in item)
                {
                    // A line draws only from the stock row with its exact lot, location, LPN and
                    // case.
                    var inv = vInvs.FirstOrDefault(f => f.LOT == ditem.LOT && f.LOC == ditem.LOC
                                && f.LPN_ID == ditem.LPN_ID && f.CASE_ID == ditem.CASE_ID);

                    if (inv == null) continue;

                    var MoveQty = ditem.MOVE_QTY;

                    // The quantity is capped at that row's available quantity; for example,
                    // MOVE_QTY 25 with 18 available gives 18.
                    MoveQty = MoveQty > inv.AVAILABLE_QTY ? inv.AVAILABLE_QTY : MoveQty;
                    // Each full lpnQty becomes its own piece. With 25 available and lpnQty 10, two
                    // pieces of 10 are made and 5 stays in totalMoveQty for the leftover loop.
                    while (MoveQty >= lpnQty)
                    {
                        // The piece is a copy of the original line, so it keeps that line's fields
                        // and only gets a new quantity, LPN and totals.
                        var detailInfo = WmsAutoMapper.Mapper.Map<inv_move_detail, inv_move_detail>(ditem);
                        detailInfo.MOVE_QTY = lpnQty;
                        // Each piece gets a freshly generated number from the warehouse's LPN_ID
                        // sequence.
                        detailInfo.TO_LPN_ID = NextNumGenService.GetInstance().GenNextNumStr("LPN_ID", _wh);
                        // Each total is the quantity times the SKU's unit value. It is 0 when the
                        // SKU is not found or the product is null.
                        detailInfo.TOTAL_GROSS_WGT = skuInfo == null ? 0 : (detailInfo.MOVE_QTY * skuInfo.GROSS_WGT) ?? 0;
                        detailInfo.TOTAL_NET_WGT = skuInfo == null ? 0 : (detailInfo.MOVE_QTY * skuInfo.NET_WGT) ?? 0;
                        detailInfo.TOTAL_VOLUME = skuInfo == null ? 0 : (detailInfo.MOVE_QTY * skuInfo.VOLUME) ?? 0;
                        CommonMethod.ClearInDtoUserInfo(detailInfo);
                        AutoFillModelData(detailInfo);
                        newDetails.Add(detailInfo);

                        MoveQty = CommonMethod.GetDecReduce(MoveQty, lpnQty);
                        totalMoveQty = CommonMethod.GetDecReduce(totalMoveQty, lpnQty);
                        // Debiting the stock row keeps the leftover loop from assigning the same
                        // units twice.
                        inv.AVAILABLE_QTY = CommonMethod.GetDecReduce(inv.AVAILABLE_QTY, lpnQty);
                    }
                }

                // Leftovers are taken from any of the group's stock rows, not only from the row of
                // the line they came from.
                while (totalMoveQty > 0)//剩余数量从可用库存中继续拆分
                {
                    // Once the group's stock is used up, no more pieces are made for the remaining
                    // quantity.
                    if (!vInvs.Any(w => w.AVAILABLE_QTY > 0))
                        break;

                    // More than one LPN's worth is left; this happens when several lines each
                    // leave a remainder, such as three remainders of 5 with lpnQty 10. One full
                    // LPN is cut, possibly from several rows, and the loop runs again.
                    if (totalMoveQty > lpnQty)//如果调整的数量大于一箱的数量
                    {
                        var moveQty = lpnQty;
                        var newLpnId = NextNumGenService.GetInstance().GenNextNumStr("LPN_ID", _wh);
                        // Rows are used smallest available first, and every line cut in this pass
                        // shares newLpnId.
                        foreach (var invItem in vInvs.Where(w => w.AVAILABLE_QTY > 0).OrderBy(o => o.AVAILABLE_QTY))
                        {
                            // This row covers what is still needed, so a single line takes it and
                            // ends the pass.
                            if (moveQty <= invItem.AVAILABLE_QTY)
                            {
                                // Lines built here come from the stock row rather than the
                                // original line. They keep the row's location and case as their
                                // target, so only the LPN changes.
                                var newDetail = WmsAutoMapper.Mapper.Map<vinventory, inv_move_detail>(invItem);
                                newDetail.MOVE_STATUS_SC = InvMoveStatus.New;
                                newDetail.TO_LOC = invItem.LOC;
                                newDetail.TO_CASE_ID = invItem.CASE_ID;
                                newDetail.TO_LPN_ID = newLpnId;
                                newDetail.MOVE_ID = _order.MOVE_ID;
                                newDetail.MOVE_QTY = moveQty;
                                newDetail.TOTAL_GROSS_WGT = skuInfo == null ? 0 : (newDetail.MOVE_QTY * skuInfo.GROSS_WGT) ?? 0;
                                newDetail.TOTAL_NET_WGT = skuInfo == null ? 0 : (newDetail.MOVE_QTY * skuInfo.NET_WGT) ?? 0;
                                newDetail.TOTAL_VOLUME = skuInfo == null ? 0 : (newDetail.MOVE_QTY * skuInfo.VOLUME) ?? 0;
                                CommonMethod.ClearInDtoUserInfo(newDetail);
                                AutoFillModelData(newDetail);
                                newDetails.Add(newDetail);

                                totalMoveQty = CommonMethod.GetDecReduce(totalMoveQty, moveQty);
                                invItem.AVAILABLE_QTY = CommonMethod.GetDecReduce(invItem.AVAILABLE_QTY, moveQty);
                                moveQty = 0;
                            }
                            else
                            {
                                // This row is short, so it is emptied into this line and the rest
                                // of the LPN comes from the next row.
                                var moveDetail = WmsAutoMapper.Mapper.Map<vinventory, inv_move_detail>(invItem);
                                moveDetail.MOVE_STATUS_SC = InvMoveStatus.New;
                                moveDetail.TO_LOC = invItem.LOC;
                                moveDetail.TO_CASE_ID = invItem.CASE_ID;
                                moveDetail.TO_LPN_ID = newLpnId;
                                moveDetail.MOVE_ID = _order.MOVE_ID;
                                moveDetail.MOVE_QTY = invItem.AVAILABLE_QTY;
                                moveDetail.TOTAL_GROSS_WGT = skuInfo == null ? 0 : (moveDetail.MOVE_QTY * skuInfo.GROSS_WGT) ?? 0;
                                moveDetail.TOTAL_NET_WGT = skuInfo == null ? 0 : (moveDetail.MOVE_QTY * skuInfo.NET_WGT) ?? 0;
                                moveDetail.TOTAL_VOLUME = skuInfo == null ? 0 : (moveDetail.MOVE_QTY * skuInfo.VOLUME) ?? 0;
                                CommonMethod.ClearInDtoUserInfo(moveDetail);
                                AutoFillModelData(moveDetail);
                                newDetails.Add(moveDetail);
                                totalMoveQty = CommonMethod.GetDecReduce(totalMoveQty, invItem.AVAILABLE_QTY);
                                moveQty = CommonMethod.GetDecReduce(moveQty, invItem.AVAILABLE_QTY);
                                invItem.AVAILABLE_QTY = 0;
                            }

                            if (moveQty == 0)
                                break;
                        }
                        // Control returns to the while check with the reduced total.
                        continue;
                    }
                    // At most one LPN's worth is left, and all of it goes onto this single LPN.
                    var etcLpnId = NextNumGenService.GetInstance().GenNextNumStr("LPN_ID", _wh);
                    // Example: with rows of 3 and 20 available and 5 left, the row of 3 is emptied
                    // into one line, then a line of 2 is taken from the row of 20, both on
                    // etcLpnId.
                    foreach (var invItem in vInvs.Where(w => w.AVAILABLE_QTY > 0).OrderBy(o => o.AVAILABLE_QTY))
                    {
                        if (totalMoveQty <= invItem.AVAILABLE_QTY)
                        {
                            var newDetail = WmsAutoMapper.Mapper.Map<vinventory, inv_move_detail>(invItem);
                            newDetail.MOVE_STATUS_SC = InvMoveStatus.New;
                            newDetail.TO_LOC = invItem.LOC;
                            newDetail.TO_CASE_ID = invItem.CASE_ID;
                            newDetail.TO_LPN_ID = etcLpnId;
                            newDetail.MOVE_ID = _order.MOVE_ID;
                            newDetail.MOVE_QTY = totalMoveQty;
                            newDetail.TOTAL_GROSS_WGT = skuInfo == null ? 0 : (newDetail.MOVE_QTY * skuInfo.GROSS_WGT) ?? 0;
                            newDetail.TOTAL_NET_WGT = skuInfo == null ? 0 : (newDetail.MOVE_QTY * skuInfo.NET_WGT) ?? 0;
                            newDetail.TOTAL_VOLUME = skuInfo == null ? 0 : (newDetail.MOVE_QTY * skuInfo.VOLUME) ?? 0;
                            CommonMethod.ClearInDtoUserInfo(newDetail);
                            AutoFillModelData(newDetail);
                            newDetails.Add(newDetail);

                            invItem.AVAILABLE_QTY = CommonMethod.GetDecReduce(invItem.AVAILABLE_QTY, totalMoveQty);
                            totalMoveQty = 0;
                        }
                        else
                        {
                            var newDetail = WmsAutoMapper.Mapper.Map<vinventory, inv_move_detail>(invItem);
                            newDetail.MOVE_STATUS_SC = InvMoveStatus.New;
                            newDetail.TO_LOC = invItem.LOC;
                            newDetail.TO_CASE_ID = invItem.CASE_ID;
                            newDetail.TO_LPN_ID = etcLpnId;
                            newDetail.MOVE_ID = _order.MOVE_ID;
                            newDetail.MOVE_QTY = invItem.AVAILABLE_QTY;
                            newDetail.TOTAL_GROSS_WGT = skuInfo == null ? 0 : (newDetail.MOVE_QTY * skuInfo.GROSS_WGT) ?? 0;
                            newDetail.TOTAL_NET_WGT = skuInfo == null ? 0 : (newDetail.MOVE_QTY * skuInfo.NET_WGT) ?? 0;
                            newDetail.TOTAL_VOLUME = skuInfo == null ? 0 : (newDetail.MOVE_QTY * skuInfo.VOLUME) ?? 0;
                            CommonMethod.ClearInDtoUserInfo(newDetail);
                            AutoFillModelData(newDetail);
                            newDetails.Add(newDetail);

                            totalMoveQty = CommonMethod.GetDecReduce(totalMoveQty, invItem.AVAILABLE_QTY);
                            invItem.AVAILABLE_QTY = 0;
                        }

                        if (totalMoveQty == 0)
                            break;
                    }
                    // The last partial LPN finishes the group's leftovers, so the loop ends here
                    // even when stock ran short.
                    break;
                }
            }

            decimal lineid = 1;
            if (exsitsNewLpnDetails.Any()) { lineid = exsitsNewLpnDetails.Max(m => m.LINE_ID) + 1; }

            newDetails.ForEach(f => f.LINE_ID = lineid++);
            
            // Only the generated lines are returned, not the kept ones.
            return newDetails;
        }
    }
}
