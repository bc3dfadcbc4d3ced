/*
 * Implements work-order operations for disassembly: turning pick records into detail lines against
 * a BOM line, cancelling, closing and force-closing orders, creating, cancelling and confirming
 * putaway records with their inventory updates, and confirming picks inside a database
 * transaction. Most operations first call Init to set the shared _disassemblyOrder (and related
 * instance state such as ManufacturePlan), then run status checks. After that they do their writes
 * inside Commit, which reports failure through an out error message instead of throwing. The batch
 * methods handle each id separately, so one id that fails does not undo ids already committed. The
 * putaway paths write rows and then call the inventory stored-procedure helpers and
 * UpdateOrderStatus inside the same Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac.Features.AttributeFilters;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.OperationLog;

namespace SCM.WMS7.Service
{
    public partial class DisassemblyService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IDisassemblyService
    {
        /// <summary>
        /// 生成转拆装工作单明细
        /// </summary>
        /// <param name="details"></param>
        /// <param name="lineId"></param>
        /// <param name="lotpickList"></param>
        /// <param name="lplot"></param>
        /// <param name="skuid"></param>
        /// <param name="disQty"></param>
        private decimal CreatedDisassmblyD(List<disassembly_detail> details, decimal lineId, List<disassembly_pick_detail> lotpickList, List<lot_attribute> lplot, string skuid, decimal disQty, List<DisassemblyOrderReceivedReqeustDTO> received)
        {
            // BomDetails and Order are instance state. First throws when no BOM line has this SKU,
            // so skuid must be a component of the loaded BOM.
            var bomDetail = this.BomDetails.First(n => n.SKU_ID == skuid);//拣货里面的skuid分解出bom的skuid
            // Running total of the component quantity covered by all picks seen so far, not only
            // the current pick.
            decimal totalBomDetailOfEachPick = 0;
            var remainsDisQty = disQty; //剩余量
            foreach (var pick in lotpickList) //好几个不同的拣货大项，这里面就是拣货大小项
            {
                // Each pick adds (picked + already disassembled) × BOM_QTY. Example: BOM_QTY 3,
                // confirmed 4, disQty 5. Pick A (2 + 0) gives a total of 6 and 6 − 4 − 0 = 2
                // available, so it gets 2 and 3 remain. Pick B (1 + 0) gives a total of 9 and 9 −
                // 4 − 2 = 3 available, so it gets 3, 0 remain and the loop stops.
                totalBomDetailOfEachPick += ((pick.PICKED_QTY + pick.DISASSEMBLED_QTY) * bomDetail.BOM_QTY).GetValueOrDefault();//按照拣货的商品来计算的BOM拣了多少
                // Picks whose running total is still covered by the quantity confirmed earlier are
                // skipped. When DISASSEMBLY_CONFIRM_QTY is null, the lifted comparison is false,
                // so nothing is skipped.
                if (bomDetail.DISASSEMBLY_CONFIRM_QTY >= totalBomDetailOfEachPick)
                {
                    continue;//bom商品量已经算完了，不需要按照拣货明细生成BOM拆装明细
                }

                // Quantity this pick contributes to the new detail line.
                decimal currentGenQty = 0; //自己来确定使用多少量
                // The right-hand side is what this pick can still give. If the confirmed quantity
                // is null, the lifted subtraction gives null, the comparison is false, and the
                // else branch runs with the confirmed quantity taken as zero.
                if (remainsDisQty <= (totalBomDetailOfEachPick - bomDetail.DISASSEMBLY_CONFIRM_QTY - (disQty - remainsDisQty))) //拆装单商品剩余量小于当前生成的拆装单商品数量
                {
                    currentGenQty = remainsDisQty; //当前项生成等于 拆装剩余量
                    remainsDisQty = 0; //剩余量清零
                }
                else
                {
                    // DISASSEMBLY_CONFIRM_QTY is not updated in this loop, so what the earlier picks
                    // took in this call (disQty - remainsDisQty) is taken off the running total too,
                    // and each pick gives no more than it holds.
                    currentGenQty = totalBomDetailOfEachPick - bomDetail.DISASSEMBLY_CONFIRM_QTY.GetValueOrDefault() - (disQty - remainsDisQty);//不清零循环下一项 （当前拣货总量-拆装明细已经生成量）= 当前拆装明细生成量
                    // After this step, remainsDisQty holds what later picks must still cover.
                    remainsDisQty -= currentGenQty;
                }
                // The lot row can be null when no lot attribute matches; it is passed on as is.
                var lot_att = lplot.FirstOrDefault(n => n.LOT == pick.LOT);

                // lineId++ hands over the current number and then advances it, so the lines get
                // consecutive numbers. received[0] requires at least one received entry.
                details.Add(this.GenerateDisassemblyDetail(Order, bomDetail, pick, lot_att, lineId++, received[0], currentGenQty));
                //这个拣货大项已经满足了拆装量后循环结束
                if (remainsDisQty == 0) break;
            }
            // Returns the next unused line number so the caller can keep numbering. If the picks
            // run out before disQty is covered, the remainder is not reported.
            return lineId;
        }

        /// <summary>
        /// 取消拆装工作单
        /// </summary>
        /// <param name="disassemblyIds"></param>
        /// <returns></returns>
        public List<SyncResult> CancelDisassemblyOrder(List<string> disassemblyIds)
        {
            List<SyncResult> results = new List<SyncResult>();
            // Only these three statuses satisfy the condition passed to CheckDisassemblyOrder
            // below.
            int[] allowableStatus = new int[] { DisassemblyOrderStatus.Disassemlby, DisassemblyOrderStatus.PartDisassemlby, DisassemblyOrderStatus.PartPutaway }; //允许取消的状态：新建    部分下架、已下架、部分上架
            // A null or empty list yields one failure row with no data id, unlike the close
            // methods, which return an empty list.
            if (disassemblyIds == null || disassemblyIds.Count <= 0)
            {
                results.Add(new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000147"),
                });
                return results;
            }
            foreach (var disassemblyId in disassemblyIds)
            {
                // The order is loaded by id, and Init is called with the id, for each entry in
                // turn.
                var order = this.GetDisassemblyOrder(disassemblyId);
                this.Init(disassemblyId);
                // The predicate captures order and is true only when the current status is in
                // allowableStatus.
                this.CheckDisassemblyOrder(order, () => allowableStatus.Contains(order.DISASSEMBLY_STATUS), C.R("VAS_000148"));
                string errMsg;
                // Commit runs the status update and the log entry together. Any failure comes back
                // in errMsg, and the result row depends on whether errMsg is empty.
                this.Commit(() =>
                {
                    // The target is Cancelled, and the paired condition always returns true, so
                    // the cancel status is applied without an extra test.
                    this.UpdateDisassemblyStatus(order, DisassemblyOrderStatus.Cancelled, true, new KeyValuePair<Func<bool>, int>(() => true, DisassemblyOrderStatus.Cancelled));
                    _operationLogProcessor.Log(new OperationInfo()
                    {
                        BussnessId = order.DISASSEMBLY_ID,
                        OperationModule = OperationModule.DISASSEMBLY,
                        Operation = Operation.Cancel
                    });
                }, out errMsg);

                // The failure row reports the requested id and an empty warehouse, with the error
                // text formatted into the resource message.
                if (!string.IsNullOrEmpty(errMsg))
                {
                    results.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = disassemblyId,
                        DATA_LINE_ID = "0",
                        IS_OK = "N", ERROR_MSG = string.Format(C.R("VAS_000062"), disassemblyId, errMsg),
                    });
                }
                else
                {
                    results.Add(new SyncResult()
                    {
                        WH_ID = order.WH_ID,
                        DATA_ID = order.DISASSEMBLY_ID,
                        DATA_LINE_ID = "0",
                        IS_OK = "Y",
                        ERROR_MSG = "",
                    });
                }
                // Both messages are sent after every id, whether its commit succeeded or failed.
                this.SendFinishDetailMessageToOms(false);
                this.SendCancelDisassemblyMessage();
            }
            return results;
        }

        /// <summary>
        /// 拆装工作单关闭
        /// </summary>
        /// <param name="disassemblyIds"></param>
        /// <returns></returns>
        public List<SyncResult> DisassemblyOrderClose(List<string> disassemblyIds)
        {
            List<SyncResult> results = new List<SyncResult>();
            // Null or empty input returns an empty result list.
            if (disassemblyIds != null && disassemblyIds.Count > 0)
            {
                foreach (var id in disassemblyIds)
                {
                    var order = this.GetDisassemblyOrder(id);
                    // Passes the condition that the order is not New, not Disassemlby and not
                    // Putaway.
                    this.CheckDisassemblyOrder(order, () => order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.New && order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.Disassemlby && order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.Putaway, C.R("VAS_000152"));
                    // Uses the object overload, which stores the loaded order directly in
                    // _disassemblyOrder.
                    this.Init(order);
                    string errMsg;
                    this.Commit(() =>
                    {
                        // Same call shape as the cancel path, plus a default pair as the extra
                        // argument.
                        this.UpdateDisassemblyStatus(order, DisassemblyOrderStatus.Closed, true, new KeyValuePair<Func<bool>, int>(() => true, DisassemblyOrderStatus.Closed), default(KeyValuePair<Func<bool>, int>));
                        _operationLogProcessor.Log(new OperationInfo()
                        {
                            BussnessId = order.DISASSEMBLY_ID,
                            OperationModule = OperationModule.DISASSEMBLY,
                            Operation = Operation.Close
                        });
                        // ManufacturePlan is instance state. When it is present, the linked plan
                        // and requirement are closed in the same commit as the order.
                        if (this.ManufacturePlan != null)
                        {
                            _planService.Close(this.ManufacturePlan.MANUFACTURE_PLAN_ID, false);
                            _requirementService.Close(this.ManufacturePlan.MANUFACTURE_REQUIRED_ID, false);
                        }
                    }, out errMsg);
                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        results.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = id,
                            DATA_LINE_ID = "0",
                            IS_OK = "N", ERROR_MSG = string.Format(C.R("VAS_000134"), id, errMsg),
                        });
                        // Skips the success row for this id and moves on to the next one.
                        continue;
                    }
                    results.Add(new SyncResult()
                    {
                        WH_ID = order.WH_ID,
                        DATA_ID = order.DISASSEMBLY_ID,
                        DATA_LINE_ID = "0",
                        IS_OK = "Y",
                        ERROR_MSG = "",
                    });
                }

            }
            return results;
        }

        /// <summary>
        /// 拆装工作单强制关闭
        /// </summary>
        /// <param name="disassemblyIds"></param>
        /// <returns></returns>
        public List<SyncResult> DisassemblyForciblyClose(List<string> disassemblyIds)
        {
            List<SyncResult> results = new List<SyncResult>();
            if (disassemblyIds != null && disassemblyIds.Count > 0)
            {
                foreach (var id in disassemblyIds)
                {
                    var order = this.GetDisassemblyOrder(id);
                    // Runs CheckDisassemblyStatus before the status check below.
                    CheckDisassemblyStatus(order);
                    this.CheckDisassemblyOrder(order, () => order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartPutaway, C.R("拆装工作单状态不为[部分上架]状态,不能强制关闭拆装工作单"));
                    this.Init(order);
                    string errMsg;
                    this.Commit(() =>
                    {
                        // Closing here runs the same status update, log entry and plan/requirement
                        // close as the normal close.
                        this.UpdateDisassemblyStatus(order, DisassemblyOrderStatus.Closed, true, new KeyValuePair<Func<bool>, int>(() => true, DisassemblyOrderStatus.Closed), default(KeyValuePair<Func<bool>, int>));
                        _operationLogProcessor.Log(new OperationInfo()
                        {
                            BussnessId = order.DISASSEMBLY_ID,
                            OperationModule = OperationModule.DISASSEMBLY,
                            Operation = Operation.Close
                        });
                        if (this.ManufacturePlan != null)
                        {
                            _planService.Close(this.ManufacturePlan.MANUFACTURE_PLAN_ID, false);
                            _requirementService.Close(this.ManufacturePlan.MANUFACTURE_REQUIRED_ID, false);
                        }
                    }, out errMsg);
                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        // The failure message is built inline from the id and the error text
                        // rather than from a resource key.
                        results.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = id,
                            DATA_LINE_ID = "0",
                            IS_OK = "N", ERROR_MSG = $"{id},异常错误:{errMsg}",
                        });
                        continue;
                    }
                    results.Add(new SyncResult()
                    {
                        WH_ID = order.WH_ID,
                        DATA_ID = order.DISASSEMBLY_ID,
                        DATA_LINE_ID = "0",
                        IS_OK = "Y",
                        ERROR_MSG = "",
                    });
                }

            }
            return results;
        }

        /// <summary>
        /// 拆装工作单手工上架
        /// </summary>
        /// <param name="putawayDto"></param>
        /// <returns></returns>
        public string DisassemblyManualPutaway(DisassemblyPutawayDetailQueryDTO putawayDto)
        {
            //成功则返回空，不成功返回消息内容
            string errMsg = string.Empty;
            // The string overload of Init is expected to set _disassemblyOrder, and CheckExist
            // then verifies that it did.
            this.Init(putawayDto.DISASSEMBLY_ID);
            this.CheckExist();
            // The condition passed covers the New, Closed and Putaway statuses.
            this.CheckDisassemblyOrder(_disassemblyOrder, () => _disassemblyOrder.DISASSEMBLY_STATUS.Equals(DisassemblyOrderStatus.New)
                                                                || _disassemblyOrder.DISASSEMBLY_STATUS.Equals(DisassemblyOrderStatus.Closed)
                                                                || _disassemblyOrder.DISASSEMBLY_STATUS.Equals(DisassemblyOrderStatus.Putaway),
                                                            C.R("VAS_000154"));
            //当未输入到位数量(未输入到位条码)时,到位数量默认为0
            var disassemblyDetail = GetDisassemblyDetail(putawayDto.DISASSEMBLY_ID, putawayDto.LINE_ID.GetDecValue());
            // A missing detail line returns a message instead of throwing. Callers treat any
            // non-empty return value as a failure.
            if (null == disassemblyDetail)
            {
                return C.R("VAS_000155");
            }
            // A closed detail line cannot get a new putaway record.
            if (disassemblyDetail.DISASSEMBLY_DETAIL_STATUS == DisassemblyDetailStatus.Closed.ToString())
            {
                return C.R("VAS_000069");
            }
            //生成拆装上架明细
            var ptdmodel = new disassembly_putaway_detail
            {
                WH_ID = disassemblyDetail.WH_ID,
                DISASSEMBLY_PICK_ID = _genService.GenNextNumStr("DISASSEMBLY_PICK_DETAIL", null),
                DISASSEMBLY_ID = disassemblyDetail.DISASSEMBLY_ID,
                LINE_ID = disassemblyDetail.LINE_ID,
                PT_STATUS_SC = PutawayStatus.Processing.ToString(),
                OWNER_ID = disassemblyDetail.OWNER_ID,
                SKU_OWNER_ID = disassemblyDetail.SKU_OWNER_ID,
                SKU_ID = disassemblyDetail.SKU_ID,
                SKU_NAME = disassemblyDetail.SKU_NAME,
                PUTAWAY_QTY = Convert.ToDecimal(putawayDto.PUTAWAY_QTY),
                LOC = disassemblyDetail.LOC,
                LPN_ID = disassemblyDetail.LPN_ID,
                CASE_ID = disassemblyDetail.CASE_ID,
                LOT = disassemblyDetail.LOT,
                KEY_LOT = disassemblyDetail.KEY_LOT,
                TO_LOC = putawayDto.TO_LOC,
                TO_CASE_ID = disassemblyDetail.CASE_ID,
                TO_LPN_ID = disassemblyDetail.LPN_ID,
            };
            ptdmodel.ConvertNULL(true);
            this.AutoFillModelData(ptdmodel);

            // One commit holds four steps: insert the putaway record, post it to inventory as a
            // putaway task, mark the detail line Processing, and recompute the order status.
            this.Commit(() =>
            {
                this._repo.Insert(ptdmodel);
                // 更改拆装上架状态

                var ptmodel = WmsAutoMapper.Mapper.Map<disassembly_putaway_detail, putaway_task_detail>(ptdmodel);
                // These assignments set the quantity, target lot and owner fields on the mapped
                // task explicitly.
                ptmodel.PUTAWAY_QTY = ptdmodel.PUTAWAY_QTY;
                ptmodel.TO_LOT = ptdmodel.LOT;
                ptmodel.TO_KEY_LOT = ptdmodel.KEY_LOT;
                // SKU_OWNER_ID is taken from OWNER_ID, not from the record's own SKU_OWNER_ID.
                ptmodel.SKU_OWNER_ID = ptdmodel.OWNER_ID;
                // Uses flag "Y" with operation type PutawayTask. The confirm path later calls the
                // same helper with "N" and Putaway.
                _invTransRecord.ExecuteSpInventory(_unitofWork, ptmodel, "putaway_task_detail", "Y", InvOperationType.PutawayTask, ptdmodel.PUTAWAY_QTY.GetDecValue());

                // The detail line stays Processing until DisassemblyPutaway confirms it as
                // Complete.
                disassemblyDetail.PT_STATUS_SC = ProcessStatus.Processing.ToString();
                this._repo.Update(disassemblyDetail);

                // Pending inserts and updates are flushed before UpdateOrderStatus runs.
                this._unitofWork.Commit();
                //更新作业单状态
                this.UpdateOrderStatus(DisassemblyOrderStatus.Putaway, true);
                _operationLogProcessor.Log(new OperationInfo()
                {
                    BussnessId = _disassemblyOrder.DISASSEMBLY_ID,
                    OperationModule = OperationModule.DISASSEMBLY,
                    Operation = Operation.CreatePutawayTask
                });
            }, out errMsg);
            // An empty string means the putaway record was created.
            return errMsg;
        }

        /// <summary>
        /// 取消拆装上架
        /// </summary>
        /// <param name="putPickId"></param>
        /// <returns></returns>
        public string CancelDisassemblyPutaway(List<string> putPickId)
        {
            //成功则返回空，不成功返回消息内容
            string errMsg = string.Empty;
            // A null or empty list does nothing and returns an empty string, which reads as
            // success.
            if (putPickId != null && putPickId.Count > 0)
            {
                //根据选中的选项,获取具体的拆装上架记录
                for (int i = 0; i < putPickId.Count; i++)
                {
                    var disPickId = putPickId[i];
                    var putawayDetail = this._repo.GetByID<disassembly_putaway_detail>(disPickId);
                    // Completed or closed records cannot be cancelled. This exception leaves the
                    // method, and records earlier in the list stay committed because each one has
                    // its own commit.
                    if (putawayDetail.PT_STATUS_SC == PutawayStatus.Complete.ToString() || putawayDetail.PT_STATUS_SC == PutawayStatus.Closed.ToString())
                    {
                        this.ThrowBusinessException(C.R("VAS_000074"));
                    }
                    this.Init(putawayDetail.DISASSEMBLY_ID);
                    this.CheckExist();
                    this.Commit(() =>
                    {
                        // Cancelling returns the detail line to Unprocessed, so a new manual
                        // putaway can be created for it.
                        var disassemblyDetail = GetDisassemblyDetail(putawayDetail.DISASSEMBLY_ID, putawayDetail.LINE_ID);
                        disassemblyDetail.PT_STATUS_SC = ProcessStatus.Unprocessed.ToString();
                        this._repo.Update(disassemblyDetail);

                        this._repo.Delete(putawayDetail); //拆装上架当前对象
                        // Task rows are found by module, order, line, and a PUTAWAY_ID equal to
                        // the DISASSEMBLY_PICK_ID generated when the putaway record was created.
                        var taskDetails = _repo.GetByQuery<putaway_task_detail>(p => p.ORDER_TYPE == ModuleName.Disassembly
                        && p.ORDER_ID == putawayDetail.DISASSEMBLY_ID
                        && p.PUTAWAY_ID == putawayDetail.DISASSEMBLY_PICK_ID
                        && p.ORDER_LINE_ID == putawayDetail.LINE_ID);
                        this._repo.Delete(taskDetails);

                    }, out errMsg);
                }
            }
            // errMsg is overwritten on each pass, so only the last record's outcome is returned.
            return errMsg;
        }

        /// <summary>
        /// 确定拆装上架
        /// </summary>
        /// <param name="putPickId"></param>
        /// <returns></returns>
        public string DisassemblyPutaway(List<string> putPickId)
        {
            //成功则返回空，不成功返回消息内容
            string errMsg = string.Empty;

            if (putPickId != null && putPickId.Count > 0)
            {
                for (int i = 0; i < putPickId.Count; i++)
                {
                    string disPutawayId = putPickId[i];

                    var putdetail = _repo.GetByID<disassembly_putaway_detail>(disPutawayId);

                    if (putdetail == null)
                    {
                        ThrowBusinessException(C.R("VAS_000071")); //当前上架信息不存在,拆装上架失败
                    }
                    // Only the raw status codes "10" and "20" are allowed through.
                    if (putdetail.PT_STATUS_SC != "10" && putdetail.PT_STATUS_SC != "20")
                    {
                        ThrowBusinessException(C.R("VAS_000072")); //当前状态下的当前上架信息不能进行拆装上架
                    }
                    // The order's picks and detail lines are loaded once, before the commit, so
                    // the lookups inside the commit work on these lists.
                    Init(putdetail.DISASSEMBLY_ID);
                    this.CheckExist();
                    List<disassembly_pick_detail> pickDetails = this._repo.GetByQuery<disassembly_pick_detail>(p => p.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID);

                    List<disassembly_detail> details = _repo.GetByQuery<disassembly_detail>(d => d.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID);



                    this.Commit(() =>
                    {
                        //拆装上架
                        putdetail.PT_STATUS_SC = ProcessStatus.Complete.ToString();
                        // The user and timestamp are stamped by hand on both updated rows.
                        putdetail.UPDATED_BY = _user.UserID;
                        putdetail.UPDATED_DATE = System.DateTime.Now;
                        _repo.Update(putdetail);

                        // Init runs again inside the commit so that later steps see the order for
                        // this record.
                        Init(putdetail.DISASSEMBLY_ID);
                        // 更改拆装状态
                        var disassemblyDetail = details.First(s => s.DISASSEMBLY_ID == putdetail.DISASSEMBLY_ID && s.LINE_ID == putdetail.LINE_ID);
                        // This changes the same object held in details, so the All test below
                        // already counts this line as done.
                        disassemblyDetail.PT_STATUS_SC = ProcessStatus.Complete.ToString();
                        disassemblyDetail.UPDATED_BY = _user.UserID;
                        disassemblyDetail.UPDATED_DATE = System.DateTime.Now;
                        _repo.Update(disassemblyDetail);

                        // 取出拆装更新状态
                        var pickDetail = pickDetails.First(p => p.DISASSEMBLY_PICK_ID == disassemblyDetail.DISASSEMBLY_PICK_ID);
                        // The pick becomes Putaway when every detail line from the same pick
                        // reports a complete putaway status. Otherwise it becomes PartPutaway.
                        if (details.Where(d => d.DISASSEMBLY_PICK_ID == disassemblyDetail.DISASSEMBLY_PICK_ID)
                                  .All(d => d.PT_STATUS_SC == PutawayStatus.Complete.ToString()))
                        {
                            pickDetail.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Putaway.ToString();
                        }
                        else
                        {
                            pickDetail.DISASSEMBLY_STATUS = DisassemblyOrderStatus.PartPutaway.ToString();
                        }


                        // 更新上架任务
                        var model = WmsAutoMapper.Mapper.Map<disassembly_putaway_detail, putaway_task_detail>(putdetail); //更具上架记录更新上架任务
                        // The quantity, target lot and key lot are set explicitly on the mapped
                        // task, as in the manual putaway path.
                        model.PUTAWAY_QTY = putdetail.PUTAWAY_QTY;
                        model.TO_LOT = putdetail.LOT;
                        model.TO_KEY_LOT = putdetail.KEY_LOT;
                        // SKU_OWNER_ID is copied from the mapped task's OWNER_ID.
                        model.SKU_OWNER_ID = model.OWNER_ID;


                        // The inventory transaction record is written before the stored procedure
                        // changes the stock.
                        _invTransRecord.InsertPutawayInvTrans(_unity, _unitofWork, model);
                        //成品库存修改
                        _invTransRecord.ExecuteSpInventory(this._unitofWork, model, "putaway_task_detail", "N", InvOperationType.Putaway, model.PUTAWAY_QTY.GetDecValue());
                        _operationLogProcessor.Log(new OperationInfo()
                        {
                            BussnessId = _disassemblyOrder.DISASSEMBLY_ID,
                            OperationModule = OperationModule.DISASSEMBLY,
                            Operation = Operation.ConfirmPutaway
                        });

                        //批次表没有货主 货主从skuloc里面获取
                        var skuLoc = new sku_loc();
                        // Records the location used most recently for this owner and SKU.
                        skuLoc.OWNER_ID = model.OWNER_ID; //货主
                        skuLoc.SKU_ID = model.SKU_ID; //商品
                        skuLoc.LAST_PT_LOC = model.TO_LOC; //最近上架的库位
                        _inboundFunction.UpdataSkuLoc(_repo, skuLoc);
                        this._unitofWork.Commit(); //必须要添加这句，否则InvTransRecord那边会无法拿到相关信息
                        //更新作业单状态
                        this.UpdateOrderStatus(DisassemblyOrderStatus.Putaway, true);
                    }, out errMsg);
                }
            }
            // As in the cancel path, only the last record's error message comes back.
            return errMsg;
        }

        /// <summary>
        /// Every public putaway method calls this after Init, so later code can dereference
        /// _disassemblyOrder.
        /// </summary>
        private void CheckExist()
        {
            //检查数据是否存在
            if (_disassemblyOrder == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
        }

        /// <param name="status"></param>
        private void CheckOrderStatus(params int[] status)
        {
            //检查作业单状态是否符合条件
            if (_disassemblyOrder.DISASSEMBLY_STATUS.Equals(CommonStatus.Cancelled)
                || _disassemblyOrder.DISASSEMBLY_STATUS.Equals(DisassemblyOrderStatus.Closed))
            {
                // A cancelled or closed order is rejected only when _isCheckStatusLegal is set.
                // Otherwise the list check below still applies.
                if (this._isCheckStatusLegal)
                {
                    //订单已经关闭或者已经取消
                    throw new BusinessException($"{_disassemblyOrder.DISASSEMBLY_ID},{C.R("VAS_000012")}");
                }
            }
            // With no arguments, any status passes. Example: CheckOrderStatus(New, Putaway) on a
            // PartPutaway order throws.
            if (status.Length != 0 && !status.Contains(_disassemblyOrder.DISASSEMBLY_STATUS))
            {
                SysCodeSetting sys = new SysCodeSetting(SysCodeSetting.DISASSEMBLY_STATUS, null);
                // The message lists the display names of the allowed statuses, joined by commas.
                throw new BusinessException(string.Format(C.R("VAS_000013"), string.Join(",", status.Select(n => sys.GetDetailName(n.ToString())))));

            }
        }

        /// <summary>
        /// 检察拣选量集合
        /// </summary>
        /// <param name="picks"></param>
        private void CheckPicks(List<Model.Models.assembly_pick_detail> picks)
        {
            // An empty pick list is rejected before any pick work starts.
            if (picks.Count == 0)
            {
                throw new BusinessException(C.R("VAS_000019"));
            }
        }

        /// <param name="disassemblyOrder"></param>
        private void Init(Model.Models.disassembly_order disassemblyOrder)
        {
            // Replaces the shared order that later checks and updates read.
            this._disassemblyOrder = disassemblyOrder;
        }

        /// <param name="pickDto"></param>
        /// <returns></returns>
        public WebApiResult ExecConfirmPick(DisassemblyPickDetailEditDTO pickDto)
        {
            // An explicit transaction on the data context makes everything ConfirmPick writes
            // commit or roll back as one unit.
            IDbContextTransaction tx =  _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // Any exception from ConfirmPick becomes an "N" result instead of propagating to
                // the caller.
                ConfirmPick(pickDto);
                tx.Commit();
                return new WebApiResult() { EXEC_RESULT = "Y", ERROR_MSG = C.R("拣货成功") };
            }
            catch (Exception ex)
            {
                try
                {
                    // A rollback failure is only logged, so the caller still receives the original
                    // error message.
                    tx.Rollback();
                }
                catch (Exception rollbackException)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogDebug(rollbackException.Message);
                }
                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("拆装拣货失败,失败信息") + $":{ex.Message}" };
            }
            finally
            {
                // The transaction is disposed on both the success path and the failure path.
                tx.Dispose();
            }
        }

    }
}
