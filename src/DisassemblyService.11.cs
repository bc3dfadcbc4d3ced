/*
 * Turns the picked kits of disassembly orders into component stock, keeping BOM confirmed
 * quantities, pick lines and the order's picked quantity and status in step. The batch entry runs
 * each order's picked lines through DisassemblyConfirmComplete and gathers the results. The RF
 * entry takes scanned component lines and takes kit stock out only as whole kits are confirmed.
 * Every path calls Init(id) first and then reads Order, PickDetails and BomDetails as shared
 * instance state, so one instance works on one order at a time. Writes run inside one transaction,
 * then a disassembly message is sent, and a manufacture plan is attempted whose failure is only
 * logged.
 */
#region 公共命名空间

using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using System.Data;
using SCM.WMS7.DTO.Req;
using SCM.WMS7.Service.Common;
using System.Reflection;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.Constant;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Management;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Model.Models;
using Newtonsoft.Json.Serialization;

#endregion

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 关键服务-拆装服务
    /// </summary>
    public partial class DisassemblyService : BaseService, IDisassemblyService
    {
        /// <summary>
        /// 执行收货和上架 by whole order: each order's pick lines that hold picked quantity go
        /// through DisassemblyConfirmComplete, which breaks them down into their components, posts
        /// the stock and commits; the results of every order are returned, and an order that
        /// cannot be read is reported against its id.
        /// </summary>
        public List<SyncResult> ExeDisassemblyOrder(List<string> disassemblyIds)
        {
            // Holds one or more results per order; a null id list gives an empty list rather than
            // an error.
            var results = new List<SyncResult>();
            if (disassemblyIds == null)
            {
                return results;
            }
            foreach (var disassemblyId in disassemblyIds)
            {
                try
                {
                    // Init and CheckExist load the order here only to read its pick lines;
                    // DisassemblyConfirmComplete calls Init again with the id taken from the first
                    // DTO.
                    Init(disassemblyId);
                    CheckExist();
                    // Only lines with picked quantity left are sent. An order with none gets back
                    // the "nothing to process" result, which carries no DATA_ID.
                    var pickDtos = PickDetails.Where(p => p.PICKED_QTY > 0).Select(p => WmsAutoMapper.Mapper.Map<disassembly_pick_detail, DisassemblyPickDetailQueryDTO>(p)).ToList();
                    results.AddRange(DisassemblyConfirmComplete(pickDtos));
                }
                catch (Exception ex)
                {
                    // An exception stops only the current order; the loop goes on, and the failure
                    // is keyed by the requested id.
                    results.Add(new SyncResult() { DATA_ID = disassemblyId, IS_OK = strN, ERROR_MSG = ex.Message });
                }
            }
            return results;
        }

        /// <summary>
        /// The RF form: executes the disassembly of one order with the component lines received (SKU, quantity,
        /// location, LPN, case). The received lines are checked against the order's BOM and picks (CheckReceiveds),
        /// then spread over the pick lines as component lines (by the LPN's serial lots when IsChenkLot, from
        /// fromLpnId or the first line's LPN), which are received into stock at once, as the list form's
        /// DisassemblyConfirmComplete does; the kit's picked stock leaves as its kits are broken down whole, so an
        /// order whose components come in over several calls stays open until the last. The component lines made
        /// are added to detailList when one is given; pick is not read (no caller passes one).
        /// </summary>
        public void ExeDisassemblyOrder(string disassemblyId, List<SCM.WMS7.DTO.Api.DisassemblyOrderReceivedReqeustDTO> receiveds, bool IsForceWholeOrder = true, List<disassembly_detail> detailList = null, disassembly_pick_detail pick = null, bool IsChenkLot = false, string fromLpnId = null)
        {
            // The status check below passes only for Picked, PartPicked, PartDisassemlby and
            // PartPutaway, because the condition it is given is true for every other status.
            Init(disassemblyId);
            CheckExist();
            this.CheckDisassemblyOrder(this.Order, () =>
                this.Order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.Picked &&
                this.Order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartPicked &&
                this.Order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartDisassemlby &&
                this.Order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartPutaway, C.R("VAS_000144"));
            if (receiveds == null || receiveds.Count == 0)
            {
                ThrowBusinessException(C.R("NOT_NEED_PROCESSED_DATA"));
            }
            // All validation runs before Commit, so a rejected request writes nothing.
            CheckReceiveds(receiveds);

            Commit(() =>
            {
                // With IsChenkLot the lines are split by the serial lots of fromLpnId (or the
                // first line's LPN); otherwise they are built straight from the received lines.
                var details = IsChenkLot ? CreatedDisassemblyDetailByLot(receiveds, fromLpnId) : CreatedDisassemblyDetail(receiveds);
                foreach (var detail in details)
                {
                    // Each component line is received into stock where it was scanned.
                    detail.DISASSEMBLY_DETAIL_STATUS = DisassemblyDetailStatus.Disassembly.ToString();
                    // Each detail is written twice: once as a disassembly-add transaction and once
                    // as a receiving inventory movement through a receipt_detail_history mapping.
                    // SKU_OWNER_ID is set from OWNER_ID because the mapping does not carry it.
                    _invTransRecord.InsertDisassemblyAddInvTrans(_unity, detail, SourceTransType.DisassemblyAdd);
                    var history = WmsAutoMapper.Mapper.Map<disassembly_detail, receipt_detail_history>(detail);
                    history.SKU_OWNER_ID = detail.OWNER_ID;
                    _invTransRecord.ExecuteSpInventory(_unitofWork, history, "receipt_detail_history", "Y", InvOperationType.ReceiptReceiving, CommonMethod.GetDecValue(detail.DISASSEMBLY_QTY));

                    // First throws when a received SKU has no BOM line, which aborts the whole
                    // Commit block.
                    var bomDetail = this.BomDetails.First(b => b.SKU_ID == detail.SKU_ID);
                    // The running DISASSEMBLY_CONFIRM_QTY drives the kit count below, so it must
                    // be raised before kitsDone is computed.
                    bomDetail.DISASSEMBLY_CONFIRM_QTY = CommonMethod.GetDecPlus(bomDetail.DISASSEMBLY_CONFIRM_QTY, detail.DISASSEMBLY_QTY);
                    AutoFillModelData(bomDetail);
                }
                detailList?.AddRange(details);

                // The kit's picked stock leaves as its kits are broken down whole: as many kits as every component
                // line has confirmed (confirmed quantity over BOM quantity), less the kits disassembled before; with
                // IsForceWholeOrder, all that is still picked once every component line is confirmed in full.
                var kitsDone = this.BomDetails.Min(b => b.BOM_QTY > 0 ? Math.Floor(CommonMethod.GetDecValue(b.DISASSEMBLY_CONFIRM_QTY) / CommonMethod.GetDecValue(b.BOM_QTY)) : 0m);
                // Continuing the example, with 1 kit disassembled earlier, 2 − 1 = 1 kit leaves
                // stock now. A zero or negative result leaves every pick untouched.
                var kitsToShip = kitsDone - this.PickDetails.Sum(p => CommonMethod.GetDecValue(p.DISASSEMBLED_QTY));
                // Here the check is "at or above" DISASSEMBLY_BOM_QTY. When it holds, the order is
                // treated as complete and the whole remaining picked quantity is taken out.
                if (IsForceWholeOrder && this.BomDetails.All(b => b.DISASSEMBLY_CONFIRM_QTY >= b.DISASSEMBLY_BOM_QTY))
                {
                    kitsToShip = this.PickDetails.Sum(p => CommonMethod.GetDecValue(p.PICKED_QTY));
                }
                var pickIds = details.Select(d => d.DISASSEMBLY_PICK_ID).Distinct().ToList();
                // Pick lines that fed this call's component lines are sorted first, and the stable
                // OrderBy keeps the rest in their original order. Kit stock is therefore relieved
                // from the lines just used before any others.
                var shippedPicks = this.PickDetails.Where(p => (p.PICKED_QTY ?? 0) > 0).OrderBy(p => pickIds.Contains(p.DISASSEMBLY_PICK_ID) ? 0 : 1).ToList();
                var lots = shippedPicks.Select(p => p.LOT).ToList();
                var lotList = _repo.GetByQuery<lot_attribute>(l => lots.Contains(l.LOT));
                foreach (var pickDetail in shippedPicks)
                {
                    if (kitsToShip <= 0)
                    {
                        break;
                    }
                    // Each line gives up at most what it still holds picked. For example, 5 kits
                    // over lines holding 3 and 4 take 3, then 2.
                    var qty = Math.Min(kitsToShip, CommonMethod.GetDecValue(pickDetail.PICKED_QTY));
                    kitsToShip -= qty;
                    _invTransRecord.SaveDisassemblyTrans(_unity, pickDetail, lotList.FirstOrDefault(l => l.LOT == pickDetail.LOT), SourceTransType.DisassemblySub, qty);
                    var shippingPick = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, shipping_pick_detail>(pickDetail);
                    _invTransRecord.ExecuteSpInventory(_unitofWork, shippingPick, nameof(shipping_pick_detail), "N", InvOperationType.Shipping, qty, null);
                    pickDetail.PICKED_QTY -= qty;
                    pickDetail.DISASSEMBLED_QTY = CommonMethod.GetDecPlus(pickDetail.DISASSEMBLED_QTY, qty);
                    // A line that still holds picked quantity becomes PartDisassemlby; an emptied
                    // line becomes Disassemlby.
                    pickDetail.DISASSEMBLY_STATUS = pickDetail.PICKED_QTY > 0 ? DisassemblyOrderStatus.PartDisassemlby.ToString() : DisassemblyOrderStatus.Disassemlby.ToString();
                    AutoFillModelData(pickDetail);
                    // The order's PICKED_QTY goes down by the same amount as the lines, so the two
                    // totals stay in step.
                    this.Order.PICKED_QTY = CommonMethod.GetDecReduce(this.Order.PICKED_QTY, qty);
                }

                this.Order.DISASSEMBLY_DATE = DateTime.Now;
                this.AutoFillModelData(this.Order);
                // UpdateOrderStatus receives Disassemlby as the target. The Disassemlby test after
                // Commit reads whatever status results from this call.
                this.UpdateOrderStatus(DisassemblyOrderStatus.Disassemlby);
                _operationLogProcessor.Log(new SCM.WMS7.Service.OperationLog.OperationInfo() { BussnessId = disassemblyId, OperationModule = SCM.WMS7.Service.OperationLog.OperationModule.DISASSEMBLY, Operation = SCM.WMS7.Service.OperationLog.Operation.Disassembly });
            });
            // The message is sent only after Commit returns, so a failed write sends nothing.
            SendDisassemblyMessage();

            //生成生产计划，无异常回滚
            if (this.Order.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Disassemlby)
            {
                try
                {
                    // The plan is made outside the transaction. A failure here is only logged and
                    // does not undo the disassembly.
                    ProcessManufacturePlan(this.Order);
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }
            }
        }

        #region 生产-拆装完成接口

        /// <summary>
        /// 生产-拆装完成接口,
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> DisassemblyConfirmComplete(List<DisassemblyPickDetailQueryDTO> pickedDetailDTOs, bool isSupplementDisassembly = true)
        {
            // Returns a single failure with no DATA_ID, because there is no order id to report
            // against.
            if (ReferenceEquals(pickedDetailDTOs, null) || !pickedDetailDTOs.Any())
            {
                return new List<SyncResult>() { new SyncResult() { IS_OK = strN, ERROR_MSG = C.R("NOT_NEED_PROCESSED_DATA") } };
            }
            var updateOrderList = new List<SyncResult>();
            // Only the first DTO's order id is used, so every DTO is expected to belong to that
            // same order.
            var disassemblyId = pickedDetailDTOs.First().DISASSEMBLY_ID;

            this.Init(disassemblyId);

            #region 验证

            try
            {
                //出库单不存在
                this.CheckExist();
                this.CheckDisassemblyOrder(this.Order, () =>
                {
                    //验证是否开启整单拆装，3：已拣10：部分拣货11：部分完成12：按部分完成
                    return
                    this.Order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.Picked &&
                    this.Order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartPicked &&

                    this.Order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartDisassemlby &&
                    this.Order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartPutaway;
                }, C.R("VAS_000144"));

            }
            catch (Exception ex)
            {
                // A failed check becomes a result instead of an exception, and nothing has been
                // written yet.
                updateOrderList = new List<SyncResult>() { new SyncResult()
                {
                    DATA_ID = this.Order.DISASSEMBLY_ID,
                    IS_OK = strN,
                    ERROR_MSG = ex.Message
                } };
                return updateOrderList;
            }

            // When BOM quantities can be modified and are not calculated from the whole BOM, only
            // whole-order disassembly of a fully Picked order is accepted.
            if (IsCanModifyDisassemblyBomQty && !IsDisassemblyBomQtyCalcByBomQtyAll)
            {
                if (!this._isDisassemblyAll || this.Order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.Picked)
                {
                    updateOrderList.Add(new SyncResult()
                    {
                        DATA_ID = this.Order.DISASSEMBLY_ID,
                        IS_OK = strN,
                        ERROR_MSG = C.R("VAS_000146")
                    });

                    return updateOrderList;
                }
            }
            #endregion

            #region 初始化信息
            // Lot attributes are fetched once for the DTOs' lots and matched per pick line later.
            var lots = pickedDetailDTOs.Select(p => p.LOT).ToList();

            //单据包含的组件
            this._disassemblyDetails = this._repo.GetByQuery<disassembly_detail>(p => p.DISASSEMBLY_ID == disassemblyId);

            //获取拆装单据下所有的批次属性信息
            List<lot_attribute> lotList = _repo.GetByQuery<lot_attribute>(l => lots.Contains(l.LOT));

            //需要处理的拣货明细，根据界面传入参数过滤
            var needModifyPickDetails = this.PickDetails.Where(w => (w.PICKED_QTY + w.DISASSEMBLED_QTY) > 0).ToList();

            var newPickedDetails = new List<disassembly_pick_detail>();

            // Collects the DTO's status, audit and display property names. These are blanked on
            // each DTO before matching, so they do not narrow the lookup of its pick line.
            var propName = typeof(DisassemblyPickDetailQueryDTO).GetProperties().Where(w => !w.Name.EndsWith("_OTY") && new List<string>() { nameof(Order.DISASSEMBLY_STATUS), "DISASSEMBLY_STATUS_CODE", "SKU_NAME", "HANDOVER_STATUS_SC", "HANDOVER_BY", "HAVDOVER_DATE", "CREATED_BY", "CREATED_DATE", "UPDATED_DATE", "UPDATED_BY", "SKU_PROPERTY_CODE", "DEVICE_INTERACTIVE_TASK_ID", "TASK_GENERATION_RULE", "EQUIPMENT_CODE" }.Contains(w.Name)).Select(s => s.Name).ToList();

            // Counts the kits the order covers: what is still picked plus what has already been
            // disassembled.
            var allCanDisassemblyQty = this.PickDetails.Sum(s => (s.PICKED_QTY + s.DISASSEMBLED_QTY));

            // Per component SKU, sQty is what remains to confirm. For example, 4 kits × BOM_QTY 3
            // with 5 confirmed leaves 12 − 5 = 7.
            var bomDetailDic = this.BomDetails.GroupBy(g => g.SKU_ID).ToDictionary(k => k.Key, v => new
            { //可拆装明细
                sQty = (allCanDisassemblyQty * v.First().BOM_QTY) - v.Sum(s => s.DISASSEMBLY_CONFIRM_QTY),
                bomConfirmQty = v.Sum(s => s.DISASSEMBLY_CONFIRM_QTY),
                bomQty = v.First().BOM_QTY,
            });
            // When no component has anything left to confirm, the call stops before any write.
            if (!bomDetailDic.Any(a => (a.Value.sQty ?? 0) > 0))
            {
                return new List<SyncResult>() { new SyncResult()
                {
                    DATA_ID = this.Order.DISASSEMBLY_ID,
                    IS_OK = strN,
                    ERROR_MSG = "没有可拆装的拣货明细信息"
                } };
            }
            #endregion

            #region 获取并验证拣货明细数据

            foreach (var dto in pickedDetailDTOs)
            {
                // The requested quantity is saved before ClearProperties runs, because only the
                // saved value is used for the clone.
                var pickedQty = dto.PICKED_QTY;
                CommonMethod.ClearProperties(dto, propName.ToArray());

                var search = new SearchParameters();
                // The DTO's remaining non-empty values become the filter that finds its pick line
                // among the candidates.
                CommonMethod.GetSqlWhereByModel<DisassemblyPickDetailQueryDTO, disassembly_pick_detail>(search, dto, "", false);
                // The result is the first matching line. When a DTO matches no line, the whole
                // call is rejected.
                var pickDetail = needModifyPickDetails.AsQueryable().Where(search.QueryModel).FirstOrDefault();

                if (ReferenceEquals(pickDetail, null))
                {
                    updateOrderList = new List<SyncResult>() { new SyncResult()
                    {
                        DATA_ID = this.Order.DISASSEMBLY_ID,
                        IS_OK = strN,
                        ERROR_MSG = "未查询到对应的拣货明细信息"
                    } };
                    return updateOrderList;
                }

                // A mapped copy of the matched line carries the requested PICKED_QTY, so the
                // tracked pick line itself is not changed here.
                var newPickDetail = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, disassembly_pick_detail>(pickDetail);
                newPickDetail.PICKED_QTY = pickedQty;
                newPickedDetails.Add(newPickDetail);
            }

            //有效待拆装总数量 
            var canDisassemblyQty = newPickedDetails.Sum(s => s.PICKED_QTY + s.DISASSEMBLED_QTY);
            #endregion

            //订单数据正常后，再创建
            var cuurentTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            // The explicit transaction wraps the unit of work. _unitofWork.Commit must run before
            // the transaction commits, and a failure resets both.
            try
            {
                // The budget is the sum of every clone's picked plus disassembled quantity.
                decimal curPickQty = Convert.ToDecimal(canDisassemblyQty); //本次装配量

                foreach (var currentPickedDetail in newPickedDetails)
                {
                    var orgPickDetail = this.PickDetails.First(f => f.DISASSEMBLY_PICK_ID == currentPickedDetail.DISASSEMBLY_PICK_ID);

                    var planPickQty = CommonMethod.GetDecPlus(currentPickedDetail.PICKED_QTY, currentPickedDetail.DISASSEMBLED_QTY);
                    // Each line takes its full planned quantity while the budget lasts; only a
                    // short budget trims the last line. For example, clones of 3+0 and 2+1 give a
                    // budget of 6: the first takes 3, the second takes the remaining 3, and the
                    // loop stops at zero.
                    if (curPickQty >= planPickQty)
                    {
                        curPickQty -= planPickQty;
                    }
                    else
                    {
                        planPickQty = curPickQty;
                        curPickQty = 0;
                    }

                    // The tracked line from PickDetails is passed, not the clone, so the clone
                    // only supplies planPickQty.
                    CreateDisassemblyData(this.BomDetails, orgPickDetail, lotList.FirstOrDefault(l => l.LOT == orgPickDetail.LOT), planPickQty); //拷贝创建

                    if (curPickQty == decimal.Zero)
                    {
                        break;
                    }
                }

                if (isSupplementDisassembly)
                {
                    // The remaining quantities are worked out again from BomDetails as they stand
                    // after the first pass.
                    allCanDisassemblyQty = this.PickDetails.Sum(s => (s.PICKED_QTY + s.DISASSEMBLED_QTY));
                    bomDetailDic = this.BomDetails.GroupBy(g => g.SKU_ID).ToDictionary(k => k.Key, v => new
                    { //可拆装明细
                        sQty = (allCanDisassemblyQty * v.First().BOM_QTY) - v.Sum(s => s.DISASSEMBLY_CONFIRM_QTY),
                        bomConfirmQty = v.Sum(s => s.DISASSEMBLY_CONFIRM_QTY),
                        bomQty = v.First().BOM_QTY,
                    });

                    var CanDisassemblyDic = bomDetailDic.Where(w => (w.Value.sQty ?? 0) > 0).ToDictionary(k => k.Key, v => v.Value);
                    if (CanDisassemblyDic.Any())
                    {
                        // Only BOM lines whose SKU still has quantity left and whose
                        // DISASSEMBLY_BOM_QTY exceeds the confirmed quantity are filled again.
                        var bd = this.BomDetails.Where(w => CanDisassemblyDic.Keys.Contains(w.SKU_ID) && w.DISASSEMBLY_BOM_QTY > w.DISASSEMBLY_CONFIRM_QTY).ToList();
                        foreach (var pitem in this.PickDetails)//对拆装明细
                        {
                            // Each pick line's full picked plus disassembled quantity is used; a
                            // null total becomes 0.
                            decimal qty = pitem.PICKED_QTY + pitem.DISASSEMBLED_QTY ?? 0;//数量
                            CreateDisassemblyData(bd, pitem, lotList.FirstOrDefault(l => l.LOT == pitem.LOT), qty);
                        }
                    }
                }

                //全部拆装完，将单据上的拣货信息清零
                if (this.BomDetails.All(a => a.DISASSEMBLY_BOM_QTY == a.DISASSEMBLY_CONFIRM_QTY))
                {
                    this.PickDetails.Where(w => (w.PICKED_QTY ?? 0) > 0).ToList().ForEach(f =>
                    {
                        f.DISASSEMBLED_QTY = f.DISASSEMBLED_QTY + f.PICKED_QTY;
                        f.PICKED_QTY = 0;
                        f.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Disassemlby.ToString();
                    });
                }

                if (!isSupplementDisassembly)
                {
                    // PICKED_QTY is not among the blanked properties, so the DTOs still hold the
                    // requested quantities.
                    var allPickedQty = pickedDetailDTOs.Sum(s => s.PICKED_QTY);
                    if (allPickedQty == 0)
                    {
                        // When the DTOs request 0, their picked plus disassembled totals are used
                        // instead.
                        allPickedQty = pickedDetailDTOs.Sum(s => s.PICKED_QTY + s.DISASSEMBLED_QTY);
                    }
                    // The reduction is capped at the order's picked quantity. For example,
                    // requests of 3 and 2 against 4 picked reduce it by 4, to 0.
                    allPickedQty = allPickedQty > Order.PICKED_QTY ? Order.PICKED_QTY : allPickedQty;
                    this.Order.PICKED_QTY = CommonMethod.GetDecReduce(this.Order.PICKED_QTY, allPickedQty);
                }
                else
                {
                    // A supplemented disassembly always clears the order's picked quantity.
                    this.Order.PICKED_QTY = 0;
                }

                this.Order.DISASSEMBLY_DATE = DateTime.Now;
                this.AutoFillModelData(this.Order);
                this.UpdateOrderStatus(DisassemblyOrderStatus.Disassemlby);
                this._unitofWork.Commit();
                cuurentTransaction.Commit();
                // The message is sent inside the try block, so an exception it throws is handled
                // by the catch below.
                SendDisassemblyMessage();
            }
            catch (Exception ex)
            {
                try
                {
                    // Errors during the reset or rollback are only logged, so the original error
                    // is still the one returned.
                    this._unitofWork.Reset();
                    cuurentTransaction.Rollback();
                }
                catch (Exception ext)
                {
                    LogEx.LogDebug(ext.Message);
                }

                updateOrderList = new List<SyncResult>() { new SyncResult()
                {
                    DATA_ID = this.Order.DISASSEMBLY_ID,
                    IS_OK = strN,
                    ERROR_MSG = ex.Message
                } };
                return updateOrderList;
            }
            finally
            {
                // The transaction is disposed on every path, including the early return from the
                // catch block.
                cuurentTransaction.Dispose();
            }

            //生成生产计划，无异常回滚
            if (this.Order.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Disassemlby)
            {
                try
                {
                    // The plan is made after the transaction is disposed, so a failure here does
                    // not affect the success result returned below.
                    ProcessManufacturePlan(this.Order);
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }
            }

            return new List<SyncResult>() { new SyncResult()
            {
                DATA_ID = this.Order.DISASSEMBLY_ID,
                IS_OK = strY
            } };
        }
        #endregion
    }
}
