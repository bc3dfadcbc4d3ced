/*
 * Cancels picks on disassembly orders and builds disassembly detail lines from received
 * quantities. CancelDisassemblyPick handles each pick id on its own. It loads the pick line and
 * calls Init with that line's order id before anything reads Details or the order. It then
 * validates the line and runs the quantity, status, inventory and log steps inside one Commit,
 * adding one SyncResult per id. CreatedDisassemblyDetail spreads each received SKU quantity over
 * the order's pick lines beyond the BOM line's confirmed quantity. CreatedDisassemblyDetailByLot
 * spreads one quantity by matching serial groups on an LPN to lots and pick lines, and both
 * builders number new lines after the highest existing LINE_ID and stage them in the data context.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.Attributes.Object;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.UI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Print;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Services;

namespace SCM.WMS7.Service
{
    public partial class DisassemblyService : BaseService, IDisassemblyService
    {
        #region Cancel

        /// <summary>
        /// 取消拆合卸
        /// </summary>
        /// <param name="disassemblyPickIds"></param>
        public List<SyncResult> CancelDisassemblyPick(List<string> disassemblyPickIds)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            // A null or empty id list returns an empty result list without touching any data.
            if (disassemblyPickIds != null && disassemblyPickIds.Count > 0)
            {
                foreach (string pickId in disassemblyPickIds)
                {
                    disassembly_pick_detail pickDetail = _repo.GetByID<disassembly_pick_detail>(pickId);

                    // Checks made before Commit report through ThrowBusinessException, not through
                    // the SyncResult list that Commit errors go into.
                    if (pickDetail == null)
                    {
                        ThrowBusinessException(string.Format(C.R("VAS_000141"), pickId));
                    }

                    Init(pickDetail.DISASSEMBLY_ID); //初始化ServiceBase需要的属性

                    // The quantity is captured before the lambda changes PICKED_QTY, and every
                    // later step uses this captured value.
                    var currentPickQty = pickDetail.PICKED_QTY;

                    // A picked line that already has detail lines in Details is refused, and this
                    // check comes before the general status check so that case gets its own
                    // message.
                    if (pickDetail.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Picked.ToString() && Details.Any(p => p.DISASSEMBLY_PICK_ID == pickId))
                    {
                        ThrowBusinessException(C.R("VAS_000142"));
                    }

                    // Only lines in Picked status can be cancelled; any other status is refused.
                    if (pickDetail.DISASSEMBLY_STATUS != DisassemblyOrderStatus.Picked.ToString())
                    {
                        ThrowBusinessException(C.R("VAS_000041"));
                    }

                    disassembly_order order = GetDisassemblyOrder(pickDetail.DISASSEMBLY_ID);

                    CheckDisassemblyOrder(order);

                    string error;
                    // Commit reports a failure through the error string instead of throwing, so a
                    // failed id still gets a SyncResult and the loop moves on to the next id.
                    Commit(() =>
                    {
                        pickDetail.DISASSEMBLY_STATUS = DisassemblyOrderStatus.New.ToString();
                        // The same captured quantity goes to ALLOCATED_QTY through GetDecPlus and
                        // to PICKED_QTY through GetDecReduce, here on the pick line and below on
                        // the order header, so the two stay in step.
                        pickDetail.ALLOCATED_QTY = CommonMethod.GetDecPlus(pickDetail.ALLOCATED_QTY, currentPickQty);
                        pickDetail.PICKED_QTY = CommonMethod.GetDecReduce(pickDetail.PICKED_QTY, currentPickQty);
                        _repo.Update(pickDetail);

                        //扣掉头档中的已拣货

                        order.PICKED_QTY = CommonMethod.GetDecReduce(order.PICKED_QTY, currentPickQty);
                        order.ALLOCATED_QTY = CommonMethod.GetDecPlus(order.ALLOCATED_QTY, currentPickQty);
                        _repo.Update(order);

                        //更新是否有执行中或者拆合卸的信息
                        _repo.GetByQuery<disassembly_pick_detail>(s =>s.DISASSEMBLY_ID == pickDetail.DISASSEMBLY_ID && (s.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Picked.ToString() || s.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Disassemlby.ToString()) && s.DISASSEMBLY_PICK_ID != pickDetail.DISASSEMBLY_PICK_ID);



                        DisassemblyOrderQtyInfo blmOrderInfo = new DisassemblyOrderQtyInfo(order, _repo);

                        blmOrderInfo.PickedQty = CommonMethod.GetDecReduce(blmOrderInfo.PickedQty, currentPickQty);

                        // The unit of work is committed in the middle of the lambda, before the
                        // order status is re-evaluated and before the detail, inventory and log
                        // steps that follow.
                        _unitofWork.Commit();
                        UpdateOrderStatus(DisassemblyOrderStatus.Picked, false);

                        // Detail lines of this order that point at the cancelled pick are marked
                        // Cancelled with the current system time and user.
                        _repo.GetByQuery<disassembly_detail>(d => d.DISASSEMBLY_ID == order.DISASSEMBLY_ID && d.DISASSEMBLY_PICK_ID == pickId, true).ForEach(item =>
                        {
                            item.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Cancelled.ToString();
                            item.CANCELLED_TIME = _unity.SysDate;
                            item.CANCELLED_USER = _unity.UserId;
                            _repo.Update(item);
                        });
                        // PICKED_QTY has already been reduced by this point, so the cancelled
                        // quantity captured before, currentPickQty, is passed.
                        _invTransRecord.SaveCancelDisassemblyInvTrans(_unity, _unitofWork, pickDetail, CommonMethod.GetDecValue(currentPickQty));

                        // The pick line, already back in New with its changed quantities, is
                        // mapped to a shipping_pick_detail for ExecuteSpInventory. The quantity
                        // handed over is derived from zero and the captured pick quantity, not
                        // from the line's current PICKED_QTY.
                        shipping_pick_detail shippingPickDetail = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, shipping_pick_detail>(pickDetail);
                        _invTransRecord.ExecuteSpInventory(_unitofWork, shippingPickDetail, "shipping_pick_detail", Constant.NO, InvOperationType.Pick, CommonMethod.GetDecReduce(0, currentPickQty));

                        //记录操作日志
                        _operationLogProcessor.Log(new OperationInfo() { BussnessId = pickDetail.DISASSEMBLY_ID, BussnessLineIds = pickDetail.LINE_ID.ToString(), OperationModule = OperationModule.DISASSEMBLY, Operation = Operation.CancelPicking });
                    }, out error);

                    // A failed Commit gives a result with an empty WH_ID and the requested pick
                    // id. A success takes WH_ID and the id from the loaded line.
                    if (!string.IsNullOrEmpty(error))
                    {
                        syncResults.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = pickId,
                            DATA_LINE_ID = pickDetail.LINE_ID.ToString(),
                            IS_OK = Constant.NO,
                            ERROR_MSG = string.Format(C.R("VAS_000062"), pickId, error)
                        });
                    }
                    else
                    {
                        syncResults.Add(new SyncResult()
                        {
                            WH_ID = pickDetail.WH_ID,
                            DATA_ID = pickDetail.DISASSEMBLY_PICK_ID,
                            DATA_LINE_ID = pickDetail.LINE_ID.ToString(),
                            IS_OK = Constant.YES,
                            ERROR_MSG = ""
                        });
                    }
                }
            }
            return syncResults;
        }

        /// <summary>
        /// 判断是否可修改bom数量，是否按照bom进行拣货
        /// </summary>
        private void CheckDisassemblyAll()
        {
            // The check is refused only when BOM quantities may be edited and picking is not
            // calculated from the full BOM quantity; every other combination passes.
            if (IsCanModifyDisassemblyBomQty && !IsDisassemblyBomQtyCalcByBomQtyAll)
            {
                throw new BusinessException(C.R("VAS_000146"));
            }
        }

        #endregion=

        #region Operations

        /// <summary>
        /// Lowers the cached order's PICKED_QTY by the total DISASSEMBLED_QTY of the given lines;
        /// only the in-memory entity is changed here.
        /// </summary>
        private void UpdateOrderPickedQty(List<disassembly_pick_detail> pickDetails)
        {
            _disassemblyOrder.PICKED_QTY = _disassemblyOrder.PICKED_QTY - pickDetails.Sum(n => n.DISASSEMBLED_QTY);
        }

        private List<disassembly_detail> CreatedDisassemblyDetail(List<DisassemblyOrderReceivedReqeustDTO> receiveds)
        {
            List<disassembly_detail> disassemblyDetails = new List<disassembly_detail>();
            decimal lineId = 1;

            if (Details.Count > 0)
            {
                lineId = Details.Max(n => n.LINE_ID) + 1;
            }

            string[] bomSkuIds = receiveds.Select(n => n.SKU_ID).ToArray(); //bomSkuId 避免卸的物品不一样

            List<disassembly_pick_detail> pickDetails = _repo.GetByQuery<disassembly_pick_detail>(n => n.DISASSEMBLY_ID == Order.DISASSEMBLY_ID);

            string[] lotIds = pickDetails.Select(n => n.LOT).ToArray();

            List<lot_attribute> lotAttributes = _repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT));

            foreach (DisassemblyOrderReceivedReqeustDTO received in receiveds)
            {
                // First throws when no BOM line has the received SKU, so every received SKU must
                // be on the BOM.
                disassembly_bom_detail disassemblyBomDetail = BomDetails.First(n => n.SKU_ID == received.SKU_ID);

                decimal currentTotalPickQty = 0;
                decimal receivedQty = received.DISASSEMBLY_QTY;

                // Each received SKU walks all pick lines from the start with its own running
                // total. For example, take confirmed 10 and pick lines giving 8, 12 and 6. A
                // received 15 skips the first line (total 8), puts 10 on the second (total 20) and
                // puts 5 on the third, whose room is 26 - 10 - 10 = 6.
                foreach (disassembly_pick_detail pick in pickDetails)
                {
                    // The running total is kept in BOM units: (PICKED_QTY + DISASSEMBLED_QTY)
                    // times BOM_QTY, with a null product counted as zero. Pick lines add nothing
                    // to the result until this total passes the confirmed quantity.
                    currentTotalPickQty += ((pick.PICKED_QTY + pick.DISASSEMBLED_QTY) * disassemblyBomDetail.BOM_QTY).GetValueOrDefault();

                    if (!(disassemblyBomDetail.DISASSEMBLY_CONFIRM_QTY >= currentTotalPickQty))
                    {
                        decimal quantity = 0;

                        lot_attribute currentLotAttribute = null;

                        // Whatever lies beyond the confirmed quantity and what the earlier pick
                        // lines took in this call is the room left. For example, confirmed 10 and
                        // total 20 leave 10. A received quantity of 6 fits entirely; a received
                        // quantity of 15 puts 10 here and carries 5 forward.
                        if (receivedQty <= currentTotalPickQty - disassemblyBomDetail.DISASSEMBLY_CONFIRM_QTY - (received.DISASSEMBLY_QTY - receivedQty)) //剩余数量在本次可分配范围内则全部确认
                        {
                            quantity = receivedQty;
                            receivedQty = 0;
                        }
                        else
                        {
                            // The confirmed quantity is not raised here, so what the earlier pick
                            // lines took in this call is taken off the running total too, and each
                            // pick line gives no more than it holds.
                            quantity = currentTotalPickQty - disassemblyBomDetail.DISASSEMBLY_CONFIRM_QTY.GetValueOrDefault() - (received.DISASSEMBLY_QTY - receivedQty);
                            receivedQty -= quantity;
                        }

                        // The lot attribute is null when the pick line's LOT has no lot_attribute
                        // row, and it is passed to GenerateDisassemblyDetail as it is.
                        currentLotAttribute = lotAttributes.FirstOrDefault(n => n.LOT == pick.LOT);
                        disassemblyDetails.Add(GenerateDisassemblyDetail(Order, disassemblyBomDetail, pick, currentLotAttribute, lineId++, received, quantity));

                        // The walk stops once the received quantity is used up. If the pick lines
                        // run out first, the remainder gets no detail line.
                        if (receivedQty == Decimal.Zero)
                        {
                            break;
                        }
                    }
                }
            }

            // The new lines are only staged in the data context here, and nothing is saved;
            // _details is cleared afterwards.
            _unitofWork.DataContext.disassembly_detail.AddRange(disassemblyDetails);
            _details = null;
            return disassemblyDetails;
        }

        /// <summary>
        /// Only receiveds[0] supplies the SKU, the LPN (unless fromLpnId is given) and the
        /// quantity. The whole list is still passed on to CreatedDisassmblyD.
        /// </summary>
        private List<disassembly_detail> CreatedDisassemblyDetailByLot(List<DisassemblyOrderReceivedReqeustDTO> receiveds, string fromLpnId = null)
        {
            List<disassembly_detail> disassemblyDetails = new List<disassembly_detail>();
            decimal lineId = 1;

            if (Details.Count > 0)
            {
                lineId = Details.Max(n => n.LINE_ID) + 1;
            }

            List<disassembly_pick_detail> pickDetails = _repo.GetByQuery<disassembly_pick_detail>(n => n.DISASSEMBLY_ID == Order.DISASSEMBLY_ID);

            // 卸货SKU
            string bomSkuId = receiveds[0].SKU_ID;

            // 获取拆合卸基表LPN的数量信息
            string lpnid = !string.IsNullOrWhiteSpace(fromLpnId) ? fromLpnId : receiveds[0].LPN_ID;

            // Serial rows on the LPN that carry this order's id as RECEIPT_ID are grouped by
            // produce date, external lot and LOT_ATTR13. Each row counts as one unit in QTY.
            var group = _repo.GetByQuery<inv_serial>(s => s.LPN_ID == lpnid && s.RECEIPT_ID == Order.DISASSEMBLY_ID).GroupBy(g => new { g.PRODUCE_DATE, g.EXTERNAL_LOT, g.LOT_ATTR13 }).Select(s => new InvSerialGrpQrQueryDTO()
            {
                PRODUCE_DATE = s.Key.PRODUCE_DATE,
                EXTERNAL_LOT = s.Key.EXTERNAL_LOT,
                LOT_ATTR13 = s.Key.LOT_ATTR13,
                QTY = s.Count()
            }).ToList();

            // 临时的商品明细缓存
            Dictionary<string, decimal> otherDetailDic = new Dictionary<string, decimal>();
            // All amounts that no lot matched add up under this single key, so the dictionary
            // holds at most one entry.
            string otherKeyStr = "NOTLOTID";

            // Holds the ids of pick lines already given to a group, so that no pick line is used
            // by two groups.
            List<string> pickis = new List<string>();

            // 获取执行数量
            decimal currentNum = receiveds[0].DISASSEMBLY_QTY;

            foreach (InvSerialGrpQrQueryDTO item in group)
            {
                if (currentNum <= 0)
                {
                    break;
                }

                // price is the part of this group still to place: the group count capped by what
                // remains. For example, 30 wanted with groups of 20 and 15 gives 20, then 10.
                decimal price = item.QTY;

                if (currentNum <= item.QTY)
                {
                    price = currentNum;
                }

                // The first match takes lots of this owner and SKU that are equal on all three
                // group keys. Only pick lines on those lots that are not yet used count, and if
                // any exist the whole price goes to them.
                var lots = _repo.GetByQuery<lot_attribute>(n => n.OWNER_ID == _disassemblyOrder.OWNER_ID &&
                                                           n.SKU_ID == bomSkuId &&
                                                           n.PRODUCE_DATE == item.PRODUCE_DATE &&
                                                           n.EXTERNAL_LOT == item.EXTERNAL_LOT &&
                                                           n.LOT_ATTR13 == item.LOT_ATTR13).ToList();

                if (!StringHelper.IsEmpty(lots))
                {
                    var lotIds = lots.Select(s => s.LOT).Distinct().ToList();

                    //查询拆分lot
                    var des = pickDetails.Where(s => lotIds.Contains(s.LOT) && !pickis.Contains(s.DISASSEMBLY_PICK_ID)).ToList();
                    if (!StringHelper.IsEmpty(des))
                    {
                        pickis.AddRange(des.Select(s => s.DISASSEMBLY_PICK_ID).Distinct().ToList());
                        // CreatedDisassmblyD appends to disassemblyDetails and returns the next
                        // free line id, which is carried forward.
                        lineId = CreatedDisassmblyD(disassemblyDetails, lineId, des, lots, bomSkuId, price, receiveds);
                        currentNum -= price;
                        price = 0;
                    }
                }

                // The second match drops LOT_ATTR13 and is tried only when the first match placed
                // nothing.
                if (price > 0)
                {
                    var lots2 = _repo.GetByQuery<lot_attribute>(n => n.OWNER_ID == _disassemblyOrder.OWNER_ID &&
                                                           n.SKU_ID == bomSkuId &&
                                                           n.PRODUCE_DATE == item.PRODUCE_DATE &&
                                                           n.EXTERNAL_LOT == item.EXTERNAL_LOT).ToList();

                    if (!StringHelper.IsEmpty(lots2))
                    {
                        var lotIds2 = lots2.Select(s => s.LOT).Distinct().ToList();

                        //查询拆分lot
                        var des = pickDetails.Where(s => lotIds2.Contains(s.LOT) && !pickis.Contains(s.DISASSEMBLY_PICK_ID)).ToList();
                        if (!StringHelper.IsEmpty(des))
                        {
                            pickis.AddRange(des.Select(s => s.DISASSEMBLY_PICK_ID).Distinct().ToList());
                            lineId = CreatedDisassmblyD(disassemblyDetails, lineId, des, lots2, bomSkuId, price, receiveds);
                            currentNum -= price;
                            price = 0;
                        }
                    }
                }

                // Neither match found unused pick lines, so the amount is parked under the mixed
                // key and still counts against currentNum.
                if (price > 0)
                {
                    // 该混批的数量
                    if (otherDetailDic.ContainsKey(otherKeyStr))
                    {
                        otherDetailDic[otherKeyStr] = otherDetailDic[otherKeyStr] + price;
                    }
                    else
                    {
                        otherDetailDic.Add(otherKeyStr, price);
                    }

                    currentNum -= price;
                    price = 0;
                }
            }

            // 混批lotId生产详情
            foreach (KeyValuePair<string, decimal> item in otherDetailDic)
            {
                // The parked amount is spread over every pick line that no group used, with lot
                // attributes loaded for their lots. If none are left, the amount gets no detail
                // line.
                var des = pickDetails.Where(s => !pickis.Contains(s.DISASSEMBLY_PICK_ID)).ToList();
                if (!StringHelper.IsEmpty(des))
                {
                    string[] lotIds = des.Select(n => n.LOT).ToArray();
                    var lots = _repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT));
                    lineId = CreatedDisassmblyD(disassemblyDetails, lineId, des, lots, bomSkuId, item.Value, receiveds);
                }
            }

            // As in CreatedDisassemblyDetail, the lines are staged but not saved, and _details is
            // cleared afterwards.
            _unitofWork.DataContext.disassembly_detail.AddRange(disassemblyDetails);
            _details = null;
            return disassemblyDetails;
        }

        #endregion

    }
}
