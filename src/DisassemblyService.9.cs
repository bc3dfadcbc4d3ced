/*
 * Confirms disassembly put-aways to one target location in a batch, confirms picks for disassembly
 * orders, and holds helpers that drop closed orders, require a pallet to sit in a single order and
 * complete a linked manufacture plan. The batch put-away runs a fixed chain of checks and builders
 * that hand results on through instance fields (_putawayDto, _orders, _disassemblyDetails,
 * _processData, _processPutawayDetails), so each step needs the earlier ones to have filled them.
 * All of its writes then happen in one database transaction. Pick confirmation loads orders and
 * pick lines in bulk, screens each order by status and commits each pick line on its own,
 * returning one SyncResult per line or per rejected order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EntityExpression;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service
{
    public partial class DisassemblyService : BaseService, IDisassemblyService
    {
        public WebApiResult BatchDisassemblyPutawayConfirm(DisassemblyPutawayDetailQueryDTO putawayDto)
        {
            // The request is kept in a field because the helpers below read it, and
            // BuildPutawayDetails takes TO_LOC from it; it must be set before any of them run.
            _putawayDto = putawayDto;
            try
            {
                CheckLoc();
                GetDisassemblyDetail();
                CheckDetails();
                GetAssemblyOrder();
                var canPutawayStatus = new List<int>
                {
                    AssemblyOrderStatus.PartAssemlby,
                    AssemblyOrderStatus.Assemlby,
                    AssemblyOrderStatus.PartPutaway
                };
                // Orders outside the three allowed statuses are dropped here rather than rejected,
                // so a batch with mixed orders still processes the eligible ones.
                _orders = _orders
                    .Where(p => canPutawayStatus.Exists(c => c == p.DISASSEMBLY_STATUS))
                    .ToList();

                var ids = _orders.Select(p => p.DISASSEMBLY_ID).ToList();
                // Details are narrowed to the surviving orders and CheckDetails runs again,
                // because the status filter may have removed every order the first check passed.
                _disassemblyDetails = _disassemblyDetails.Where(p => ids.Contains(p.DISASSEMBLY_ID)).ToList();

                CheckDetails();
                // From here the order matters: existing put-aways are loaded before quantities are
                // checked, BuildPorcessDetails fills _processData with a quantity per detail, and
                // BuildPutawayDetails turns that map into the put-away lines counted on the next
                // line.
                GetExistPutawayDetails();
                CheckPutawayQty();
                BuildPorcessDetails();
                BuildPutawayDetails();
                if (!_processPutawayDetails.Any()) throw new BusinessException("无需要处理的数据");

                // Every write below shares this transaction; any exception rolls back all orders
                // in the batch, not just the failing one.
                using (var context = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // Only orders that received at least one new put-away line are touched, so
                        // an order whose quantities came out empty keeps its status.
                        var processIds = _processPutawayDetails.Select(p => p.DISASSEMBLY_ID).Distinct().ToList();
                        foreach (var order in _orders.Where(p => processIds.Contains(p.DISASSEMBLY_ID)).ToList())
                        {
                            var newDetails = _processPutawayDetails.Where(p => p.DISASSEMBLY_ID == order.DISASSEMBLY_ID)
                                .ToList();

                            // Init and UpdateOrderStatus work on the current order set here, so
                            // they must be called per order inside this loop.
                            Init(order);
                            _unitofWork.DataContext.disassembly_putaway_detail.AddRange(newDetails);
                            PutawayDetails.AddRange(newDetails);
                            foreach (var ptdmodel in newDetails)
                            {
                                // The disassembly detail is found in _processData by LINE_ID
                                // alone, and First throws if no key matches, which rolls the
                                // transaction back.
                                UpdateDetailStatus(_processData.Keys.First(p => p.LINE_ID == ptdmodel.LINE_ID),
                                    ptdmodel.PUTAWAY_QTY.GetValueOrDefault());
                                // The put-away line is mapped to a put-away task shape so the
                                // shared inventory routines can be reused; lot, key lot and owner
                                // are copied over explicitly as the target lot and SKU owner.
                                var task = WmsAutoMapper.Mapper.Map<disassembly_putaway_detail, putaway_task_detail>(
                                    ptdmodel);

                                task.PUTAWAY_QTY = ptdmodel.PUTAWAY_QTY;
                                task.TO_LOT = ptdmodel.LOT;
                                task.TO_KEY_LOT = ptdmodel.KEY_LOT;
                                task.SKU_OWNER_ID = ptdmodel.OWNER_ID;
                                // Inventory is moved in two calls with the same quantity, first as
                                // a put-away task with flag "Y" and then as the put-away with flag
                                // "N", with the put-away transaction record written between them.
                                _invTransRecord.ExecuteSpInventory(_unitofWork, task, nameof(putaway_task_detail), "Y",
                                    InvOperationType.PutawayTask,
                                    CommonMethod.GetDecValue(ptdmodel.PUTAWAY_QTY));
                                _invTransRecord.InsertPutawayInvTrans(_unity, _unitofWork, task, decimal.Zero);
                                _invTransRecord.ExecuteSpInventory(_unitofWork, task, nameof(putaway_task_detail), "N",
                                    InvOperationType.Putaway,
                                    CommonMethod.GetDecValue(ptdmodel.PUTAWAY_QTY));
                            }

                            UpdateOrderStatus(DisassemblyOrderStatus.Putaway);
                            _operationLogProcessor.UdfLog(new UdfOperationInfo
                            {
                                BussnessId = _disassemblyOrder.DISASSEMBLY_ID,
                                OperationModule = OperationModule.DISASSEMBLY,
                                OperationLog = "#VAS_000170#"
                            });
                        }
                        // The unit of work is saved before the transaction commits, so its changes
                        // fall inside the transaction.
                        _unitofWork.Commit();
                        context.Commit();
                        return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = C.R("VAS_000090") };
                    }
                    catch (Exception e)
                    {
                        context.Rollback();
                        // The rollback happens here; the rethrow only carries the message, which
                        // the outer catch turns into an "N" result instead of an exception.
                        throw new BusinessException(e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = e.Message };
            }
        }

        private List<disassembly_detail> FilterCloseOrder(List<disassembly_detail> disassemblyDetailList)
        {
            // Null or empty input is returned as is, so callers get back the same object they
            // passed.
            if (disassemblyDetailList == null || !disassemblyDetailList.Any()) return disassemblyDetailList;

            var orderIds = disassemblyDetailList.Select(p => p.DISASSEMBLY_ID).Distinct().ToList();
            // One query finds which of the referenced orders are Closed; for example details of
            // orders A, A, B with B closed leave only the two A lines.
            var orderIdList = _repo.GetQueryableByQuery<disassembly_order>(
                    p => orderIds.Contains(p.DISASSEMBLY_ID) && p.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Closed)
                .Select(p => p.DISASSEMBLY_ID).ToList();
            if (orderIdList == null || !orderIdList.Any()) return disassemblyDetailList;
            disassemblyDetailList = disassemblyDetailList.Where(p => !orderIdList.Contains(p.DISASSEMBLY_ID)).ToList();
            return disassemblyDetailList;
        }

        /// <summary>
        /// 如果查询出的订单大于1，则抛出异常
        /// </summary>
        /// <param name="disassemblyDetailList"></param>
        private void CheckLpnInMutliOrder(List<disassembly_detail> disassemblyDetailList, string lpnId)
        {
            // Only the distinct order ids count, so many lines of one order on the same pallet
            // pass; the pallet id is used only in the message.
            if (disassemblyDetailList == null || !disassemblyDetailList.Any()) return;
            var orderIds = disassemblyDetailList.Select(p => p.DISASSEMBLY_ID).Distinct().ToList();
            if (orderIds.Count > 1)
            {
                throw new BusinessException(
                    C.R("托盘" + lpnId + "存在多个订单中[" + string.Join(",", orderIds) + "],请检查!"));
            }
        }

        private void ProcessManufacturePlan()
        {
            // Nothing happens without a plan or when its status code is already 40; otherwise the
            // plan gets the current time as end date and both the plan and its requirement are
            // completed.
            if (ManufacturePlan == null || ManufacturePlan.MANUFACTURE_PLAN_STATUS_SC == 40) return;
            _planService.MANUFACTURE_END_DATE = DateTime.Now;
            _planService.Completed(ManufacturePlan.MANUFACTURE_PLAN_ID);
            _requirementService.Completed(ManufacturePlan.MANUFACTURE_REQUIRED_ID);
        }

        private void ProcessManufacturePlan(disassembly_order order)
        {
            // The order is stored first so the rest of the method, the same as the parameterless
            // overload, works on this order.
            _disassemblyOrder = order;
            if (ManufacturePlan == null || ManufacturePlan.MANUFACTURE_PLAN_STATUS_SC == 40) return;
            _planService.MANUFACTURE_END_DATE = DateTime.Now;
            _planService.Completed(ManufacturePlan.MANUFACTURE_PLAN_ID);
            _requirementService.Completed(ManufacturePlan.MANUFACTURE_REQUIRED_ID);
        }

        public List<SyncResult> DisassemblyConfirmPick(List<string> disassemblyIds)
        {
            var result = new List<SyncResult>();
            // Orders and all their pick lines are loaded in two queries up front and matched per
            // id in memory; a repeated id in the input is processed again.
            var orders =
                _repo.GetByIDs<disassembly_order>(order => order.DISASSEMBLY_ID, disassemblyIds);
            var allocatedDetails = _repo.GetByQuery<disassembly_pick_detail>(
                detail => disassemblyIds.Contains(detail.DISASSEMBLY_ID));
            foreach (var orderId in disassemblyIds)
            {
                // The result starts as a failure carrying the order id, and the checks below
                // append their reason to it; it is only added when the order is rejected.
                var syncResult = new SyncResult
                {
                    IS_OK = "N",
                    DATA_ID = orderId,
                    ERROR_MSG = C.R("VAS_000122") + orderId
                };
                var order = orders.FirstOrDefault(o => o.DISASSEMBLY_ID == orderId);
                if (order == null)
                {
                    syncResult.ERROR_MSG += C.R("VAS_000171");
                    result.Add(syncResult);
                    continue;
                }

                // Only orders that are allocated, partly allocated, partly picked, partly
                // disassembled or partly put away can be picked; any other status is reported
                // without touching its lines.
                if (order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.Allocated &&
                    order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartAllocated &&
                    order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartPicked && 
                    order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartDisassemlby &&
                    order.DISASSEMBLY_STATUS != DisassemblyOrderStatus.PartPutaway)
                {
                    syncResult.ERROR_MSG += C.R("VAS_000172");
                    result.Add(syncResult);
                    continue;
                }

                var pickDetails = allocatedDetails.Where(detail => detail.DISASSEMBLY_ID == order.DISASSEMBLY_ID).ToList();
                // BatchPick returns one result per pick line, so an accepted order adds several
                // entries while a rejected one adds a single entry.
                result.AddRange(BatchPick(order, pickDetails));
            }

            return result;
        }

        private List<SyncResult> BatchPick(disassembly_order order, List<disassembly_pick_detail> allocatedDetails)
        {
            var result = new List<SyncResult>();
            decimal pickedQty = 0;

            // The order must have at least one pick line whose text status equals the New status;
            // this check runs before any Commit wrapper, so its outcome is not captured into a
            // per-line result.
            if (!allocatedDetails.Exists(d => d.DISASSEMBLY_STATUS == DisassemblyOrderStatus.New.ToString()))
                ThrowBusinessException(C.R("VAS_000173"));

            Init(order.DISASSEMBLY_ID);
            foreach (disassembly_pick_detail pickDetail in allocatedDetails)
            {
                // Each pick line is committed separately through Commit, which reports failure
                // through errorMessage, so one failing line does not undo lines already committed.
                Commit(() =>
                {
                    // Lines already picked, disassembled or put away are not picked again; their
                    // picked and disassembled quantities are only added to the running total.
                    if (pickDetail.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Picked.ToString() ||
                        pickDetail.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Disassemlby.ToString() ||
                        pickDetail.DISASSEMBLY_STATUS == DisassemblyOrderStatus.PartPutaway.ToString() ||
                        pickDetail.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Putaway.ToString())
                    {
                        pickedQty =
                            CommonMethod.GetDecPlus(pickedQty, pickDetail.PICKED_QTY, pickDetail.DISASSEMBLED_QTY);
                    }
                    else
                    {
                        // A line still allocated moves its whole allocated quantity to picked; for
                        // example allocated 5 on an order with picked 10 and allocated 5 leaves
                        // the order at picked 15, allocated 0, and the line at picked 5, allocated
                        // 0.
                        var qty = CommonMethod.GetDecValue(pickDetail.ALLOCATED_QTY);
                        pickedQty += qty;

                        order.PICKED_QTY = CommonMethod.GetDecPlus(order.PICKED_QTY, qty);
                        order.ALLOCATED_QTY = CommonMethod.GetDecReduce(order.ALLOCATED_QTY, qty);
                        pickDetail.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Picked.ToString();
                        pickDetail.PICKED_QTY = qty;
                        pickDetail.ALLOCATED_QTY = default(decimal);
                        AutoFillModelData(pickDetail);
                        _repo.Update(pickDetail);
                        _invTransRecord.SaveDisassemblyInvTrans(_unity, _unitofWork, pickDetail,
                            CommonMethod.GetDecValue(pickDetail.PICKED_QTY));
                        // The pick line is mapped to the shipping pick shape so the common
                        // stored-procedure inventory update can record the pick with the same
                        // quantity.
                        _invTransRecord.ExecuteSpInventory(_unitofWork,
                            WmsAutoMapper.Mapper.Map<disassembly_pick_detail, shipping_pick_detail>(
                                pickDetail),
                            "shipping_pick_detail",
                            "Y",
                            InvOperationType.Pick,
                            qty);

                        _operationLogProcessor.Log(new OperationInfo
                        {
                            BussnessId = order.DISASSEMBLY_ID,
                            BussnessLineIds = (pickDetail.LINE_ID).ToString(),
                            OperationModule = OperationModule.DISASSEMBLY,
                            Operation = Operation.Picking,
                        });
                    }

                    // The save and the order status update run once per line, so the order status
                    // is recomputed after every committed line.
                    _unitofWork.Commit();
                    UpdateOrderStatus(DisassemblyOrderStatus.Picked);
                }, out string errorMessage);
                var syncResult = new SyncResult
                {
                    WH_ID = pickDetail.WH_ID, DATA_ID = order.DISASSEMBLY_ID,
                    DATA_LINE_ID = (pickDetail.LINE_ID).ToString(),
                    IS_OK = "Y", ERROR_MSG = ""
                };
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    syncResult.IS_OK = "N";
                    // A failed line keeps its own result with order id, line id and the error
                    // text, while the other lines still report "Y".
                    syncResult.ERROR_MSG = string.Format(C.R("VAS_000039"), order.DISASSEMBLY_ID,
                        (pickDetail.LINE_ID).ToString(),
                        errorMessage);
                }
                result.Add(syncResult);
            }

            return result;
        }

        /// <summary>
        /// 构建上架明细: one put-away line for each disassembly line of _processData with the
        /// quantity BuildPorcessDetails gave it, from the line's stock to the target TO_LOC, laid
        /// out as the single put-away lays it out; the lines are confirmed at once (Complete).
        /// </summary>
        private void BuildPutawayDetails()
        {
            // The list is rebuilt on each call, so running the method again does not add lines
            // twice.
            _processPutawayDetails = new List<disassembly_putaway_detail>();
            foreach (var pair in _processData)
            {
                var disassemblyDetail = pair.Key;
                var ptdmodel = new disassembly_putaway_detail
                {
                    WH_ID = disassemblyDetail.WH_ID,
                    DISASSEMBLY_PICK_ID = _genService.GenNextNumStr("DISASSEMBLY_PICK_DETAIL", null),
                    DISASSEMBLY_ID = disassemblyDetail.DISASSEMBLY_ID,
                    LINE_ID = disassemblyDetail.LINE_ID,
                    PT_STATUS_SC = PutawayStatus.Complete.ToString(),
                    OWNER_ID = disassemblyDetail.OWNER_ID,
                    SKU_OWNER_ID = disassemblyDetail.SKU_OWNER_ID,
                    SKU_ID = disassemblyDetail.SKU_ID,
                    SKU_NAME = disassemblyDetail.SKU_NAME,
                    PUTAWAY_QTY = pair.Value,
                    LOC = disassemblyDetail.LOC,
                    LPN_ID = disassemblyDetail.LPN_ID,
                    CASE_ID = disassemblyDetail.CASE_ID,
                    LOT = disassemblyDetail.LOT,
                    KEY_LOT = disassemblyDetail.KEY_LOT,
                    TO_LOC = _putawayDto.TO_LOC,
                    TO_CASE_ID = disassemblyDetail.CASE_ID,
                    TO_LPN_ID = disassemblyDetail.LPN_ID,
                };
                ptdmodel.ConvertNULL(true);
                this.AutoFillModelData(ptdmodel);
                _processPutawayDetails.Add(ptdmodel);
            }
        }
    }
}
