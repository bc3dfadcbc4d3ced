/*
 * Picks a requested quantity from a pick task into a carton. ZeroPick validates the task and locks
 * it by task id, then checks the quantity and the carton. If the IsNewZeroPick sub-config is "Y"
 * it hands off to ZeroPickNew; otherwise it runs the older flow here. That flow walks the pickable
 * task lines by shipping order and order line, uses up _pickQty line by line and splits the last
 * line it only partly picks. It drives _allocationProc and _pickProc to build allocations and
 * picks, which are saved with the split lines, logs and carton container in one database
 * transaction. Order statuses are then updated per order, and the queued SQL runs last.
 */
using Quantum.FrameWork.DataTransferObject;
using Quantum.FrameWork.DataTransferObject.AutoMapper;
using Quantum.FrameWork.DataTransferObject.Extension;
using Quantum.FrameWork.DynamicSQLBuilder;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Http.Request;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Tool;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.General;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Constraint;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.StrategyService;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, Common.ApplicationService.IAppService
    {
        /// <summary>
        /// 校验容器状态
        /// </summary>
        private void CheckContainerStatus()
        {
            // Rejects a target container already in pick, part-review, review or weight status. A
            // null container passes, and a null STATUS is read as 0.
            if (_toShippingContainer != null && new List<int>
            {
                ShippingContainerStatus.Pick,
                ShippingContainerStatus.PartReview,
                ShippingContainerStatus.Review,
                ShippingContainerStatus.Weight
            }.Contains(_toShippingContainer.STATUS ?? 0))
            {
                throw new BusinessException("对应容器状态为拣货/复核，不允许拣货！");
            }
        }
        /// <summary>
        /// 获取容器
        /// </summary>
        /// <param name="shippingContainer"></param>
        private void SetShippingContainer(shipping_container shippingContainer)
        {
            _shippingContainer = shippingContainer;
        }

        /// <summary>
        /// 散箱摘果
        /// </summary>
        public void ZeroPick()
        {

            // Every timing log below reports the milliseconds elapsed since this moment, so the
            // figures are cumulative rather than per step.
            DateTime starttime = DateTime.Now;
            TaskExist();
            CheckTaskByUser();
            CheckCanPickStatus();
           
            // The lock is keyed by "PickTask" and the task id. The using block disposes it
            // whenever the method leaves, including on the early return to ZeroPickNew and on any
            // thrown exception.
            using (var zeroPickLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask", _canPickTaskData.TASK_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
            {
                // 3 * 1000 * 60 = 180000, which is three minutes if the unit is milliseconds.
                zeroPickLock.SetExpireTime(3 * 1000 * 60);
                zeroPickLock.SetWhId(CommonMethod.GetWhGid(_unity));
                // The expiry and the warehouse id are set before Lock() is called.
                zeroPickLock.Lock();
            
            CheckTaskDetailsExist();
            // The requested quantity may not exceed the summed PICKED_QTY of the pickable lines,
            // with null values skipped. For example, lines of 3 and 4 allow up to 7, so a request
            // of 8 is rejected.
            if (_pickQty > CanPickTaskDetails.Sum(s => s.PICKED_QTY))
            {
                throw new BusinessException("拣货数量大于可拣货数量");
            }
            // The carton is checked against the first pickable line's customer, the same customer
            // passed later when the carton container is created.
            CheckCartonIsUsable(_cartonNo, CanPickTaskDetails.First().CUSTOMER_ID);
            var newVersion = CommonMethod.GetSubConfig(_unity, "IsNewZeroPick");
            LogEx.LogInfo(string.Format("散箱摘果-数据检查,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
            // With "Y" the new flow does all the work, and the return also skips the asynchronous
            // wave status update at the end. Any other value falls through to the older flow.
            if ("Y" == newVersion)
            {
                ZeroPickNew(starttime);
                return;
            }


	        ShippingOrderOptions options = new ShippingOrderOptions();

            // These options go to both processors through SetOptions.
            options.IsNotReloadDetail = false;
            // Accumulators for the whole call: pick details, operation logs, split-off task lines,
            // and SQL strings that run only after the order updates.
            var allPickDetails = new List<shipping_pick_detail>();
            var pickOperationLogs = new List<shipping_operation>();
            var taskDetails = new List<wave_pick_task_detail>();
            var dynamicSqlStrs = new List<string>(); 
            // Unit-of-work commits on this same data context run inside this transaction and
            // become durable only at transaction.Commit.
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
            try
            {

                    // Lines are grouped by shipping order and then by order line, so each order
                    // line gets one allocation run and one pick run.
                    var task = CanPickTaskDetails.GroupBy(g => g.SHIPPING_ORDER_ID);
                    Dictionary<shipping_order_detail, decimal> updateOrderDetails = new Dictionary<shipping_order_detail, decimal>();
                    foreach (var taskOrder in task)
                    {
                        decimal allocQty = 0;
                        decimal pickQty = 0;
                        List<shipping_pick_detail> details = new List<shipping_pick_detail>();
                        foreach (var taskDetail in taskOrder.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }))
                        {
                            // ORDER_LINE_ID.Value throws if a task line has no order line id.
                            _allocationProc.SetProcessData(taskDetail.Key.SHIPPING_ORDER_ID, taskDetail.Key.ORDER_LINE_ID.Value, null, true, true, true, false, false, false);
                            _allocationProc.SetOptions(options);

                            var needCreates = new List<ShippingPickDetailQueryDTO>();
                            foreach (var taskLine in taskDetail)
                            {
                                // The line's PICKED_QTY is the amount this line can give, with
                                // null counted as 0.
                                var qty = taskLine.PICKED_QTY ?? 0;
                                // A line that fits is used up whole and its amount leaves
                                // _pickQty. Example: with _pickQty 5 and lines of 3 and 4, the
                                // first line takes 3 and leaves 2.
                                if (_pickQty >= qty)
                                {
                                    _pickQty = (decimal)CommonMethod.GetDecReduce(_pickQty, qty);
                                }
                                else
                                {
                                    // A line that does not fit is split. A copy with a new GUID
                                    // keeps the unpicked rest (4 - 2 = 2 in the example) and is
                                    // inserted later, while this line is cut to the 2 left and
                                    // _pickQty drops to 0.
                                    var wave_pick_task_detail = new wave_pick_task_detail();
                                    wave_pick_task_detail.Extend(taskLine);
                                    wave_pick_task_detail.PICKED_QTY = (decimal)CommonMethod.GetDecReduce(qty, _pickQty);
                                    wave_pick_task_detail.GUID = CommonMethod.GenerateGUID();
                                    taskDetails.Add(wave_pick_task_detail);
                                    taskLine.PICKED_QTY = _pickQty;
                                    qty = _pickQty;
                                    _pickQty = 0;
                                }
                                // ReturnInv2 gives the LPN and key lot for the allocation;
                                // SubmitReturnInv is called later in the same transaction.
                                var old_inv = ReturnInv2(taskLine);
                                // The new pick id goes both on the task line and on the allocation
                                // DTO, tying the two together.
                                taskLine.PICK_ID = _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", _whModel);
                                taskLine.PICK_STATUS = (int)SCM.WMS7.DTO.Enum.OrderStatus.Picked;
                                // Allocates exactly the amount taken from this line, at its pick
                                // location and lot, with pack and units from the order detail
                                // loaded by SetProcessData.
                                needCreates.Add(new ShippingPickDetailQueryDTO()
                                {
                                    WH_ID = _whModel.WH_GID,
                                    SHIPPING_ORDER_ID = taskLine.SHIPPING_ORDER_ID,
                                    ORDER_LINE_ID = taskLine.ORDER_LINE_ID.GetValueOrDefault(),
                                    ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                    OWNER_ID = taskLine.OWNER_ID,
                                    SKU_ID = taskLine.SKU_ID,
                                    SKU_NAME = taskLine.SKU_NAME,
                                    ALLOCATED_QTY = qty,
                                    PACK_ID = _allocationProc.Detail.PACK_ID,
                                    PACK_QTY = 1,
                                    UOM_ID = _allocationProc.Detail.UOM_ID,
                                    EA_UOM_ID = _allocationProc.Detail.EA_UOM_ID,
                                    LOC = taskLine.PICK_LOC,
                                    LOT = taskLine.LOT,
                                    LPN_ID = old_inv.LPN_ID,
                                    CASE_ID = taskLine.CASE_ID,
                                    PICK_ID = taskLine.PICK_ID,
                                    KEY_LOT = old_inv.KEY_LOT
                                });
                                // Once the requested quantity is used up, the breaks at each loop
                                // level stop all further lines and orders.
                                if (_pickQty == 0) break;
                            }
                            // Allocation is created only from the DTOs built above, not by a
                            // search of stock.
                            _allocationProc.ManualExceute(needCreates);
                            allocQty += _allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY) ?? 0;
                            // The pick processor is bound to the allocation's order and detail.
                            // Wave update and stock-up are off and status checks are ignored, so
                            // it picks exactly the allocation's pick details.
                            _pickProc.SetProcessData(_allocationProc.Order, _allocationProc.Detail, null, true, false, true, false, true, false);
                            _pickProc.UpdateWave = false;
                            _pickProc.HasStockup = false;
                            _pickProc.SetOptions(options);
                            _pickProc.IgnoreStatus();
                            _pickProc.ManualExceute(_allocationProc.PickDetails, false, null, false);
                            pickQty += _pickProc.PickDetails.Sum(s => s.PICKED_QTY) ?? 0;
                            details.AddRange(_pickProc.PickDetails);
                            if (_pickQty == 0) break;
                        }
                        LogEx.LogInfo(string.Format("散箱摘果-行明细分配拣货,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
                        // Processor SQL is queued here instead of being run, and executes after
                        // the order updates near the end of the transaction.
                        if (!string.IsNullOrEmpty(_allocationProc.ExecSqlStr))
                        {
                            dynamicSqlStrs.Add(_allocationProc.ExecSqlStr);
                        }
                        if (!string.IsNullOrEmpty(_pickProc.ExecSqlStr))
                        {
                            dynamicSqlStrs.Add(_pickProc.ExecSqlStr);
                        }
                        // Records the order's summed picked quantity for the status update after
                        // the first commit. Dictionary.Add throws if the same detail object is
                        // added twice.
                        updateOrderDetails.Add(_allocationProc.Detail, pickQty);
                        LogEx.LogInfo(string.Format("散箱摘果-行明细分配拣货更新订单,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
                        //日志更新
                        if (_pickProc.ShppingOperations != null && _pickProc.ShppingOperations.Any())
                        {
                            foreach (var shippingOperation in _pickProc.ShppingOperations)
                            {
                                // Adds _shippingContainerId to each operation log text through the
                                // resource format string.
                                shippingOperation.OPERATION_LOG = string.Format(C.R("CustomsDeclaration_000022"), shippingOperation.OPERATION_LOG, _shippingContainerId);
                            }
                            pickOperationLogs.AddRange(_pickProc.ShppingOperations);
                        }
                        LogEx.LogInfo(string.Format("散箱摘果-日志数据ADD,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
                        //更新拣货任务明细状态数据
                        foreach (var taskDetail in taskOrder)
                        {
                            taskDetail.ORDER_STATUS_SC = _pickProc.Order.ORDER_STATUS_SC;
                        }

                        LogEx.LogInfo(string.Format("散箱摘果-拣货任务明细更新状态并提交,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
                        _pickProc.SendMessageToOMS();
                        LogEx.LogInfo(string.Format("散箱摘果-OMS发消息,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
                        allPickDetails.AddRange(details);
                        if (_pickQty == 0) break;
                    }
                    // The split-off lines also join AllPickTaskDetails, so the in-memory list
                    // matches the rows inserted.
                    if (taskDetails.Count > 0)
                    {
                        AllPickTaskDetails.AddRange(taskDetails);
                        _repo.BatchInsert<wave_pick_task_detail>(taskDetails.ToArray());
                    }
                    LogEx.LogInfo(string.Format("散箱摘果-插入拆分任务明细提交,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
                    if (allPickDetails.Count > 0)
                    {
                        _unitofWork.DataContext.shipping_pick_detail.AddRange(allPickDetails);
                    }
                    LogEx.LogInfo(string.Format("散箱摘果-插入拣货明细提交,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
                    if (pickOperationLogs.Count > 0)
                    {
                        _unitofWork.DataContext.shipping_operation.AddRange(pickOperationLogs);
                    }
                    LogEx.LogInfo(string.Format("散箱摘果-插入日志信息提交,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));

                    //创建容器并绑定
                    _containerService.SetIsCheckCustomerSameByCustomerId(true);
                    // The pick details are attached only after they have been added to the context
                    // and the carton container has been created.
                    CreateCartonContainer(_cartonNo, CanPickTaskDetails.First().CUSTOMER_ID, _canPickTaskData, null);
                    _containerService.Attached(allPickDetails, true);
                    LogEx.LogInfo(string.Format("散箱摘果-绑定容器,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
                    //主任务状态更新
                    UpdateTaskStatus();
                    LogEx.LogInfo(string.Format("散箱摘果-更新主任务状态,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));

                    LogEx.LogInfo(string.Format("散箱摘果-容器数据处理,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
                    //统一提交
                    _unitofWork.Commit(true);
                    //更新订单状态
                    updateOrderDetails.ToList().ForEach(pickDetailBY =>
                    {
                        // Both processors are rebound to the order detail alone with the Pick step
                        // skipped. The allocation's AllDetailStatus must be computed before the
                        // pick processor updates its status, because it is handed over.
                        _allocationProc.SetProcessData((shipping_order)null, pickDetailBY.Key, null, false, true, true, true, false, true);
                        _pickProc.SetProcessData((shipping_order)null, pickDetailBY.Key, null, false, true, true, true, false, true);
                        _allocationProc.SkipStep = OrderOptionStep.Pick;
                        _pickProc.SkipStep = _allocationProc.SkipStep;
                        _allocationProc.UpdateOrderStatus2();
                        _pickProc.AllDetailStatus = _allocationProc.AllDetailStatus;
                        _pickProc.UpdateOrderStatus2();
                        // The allocation side is given 0 as its second quantity and the pick side
                        // the order's picked total.
                        _allocationProc.UpdateOrderInfo(pickDetailBY.Value, 0);
                        _pickProc.UpdateOrderInfo(pickDetailBY.Value);
                        _unitofWork.Commit(true);
                    });
                    LogEx.LogInfo(string.Format("散箱摘果-更新订单主表信息提交,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
                    SubmitReturnInv();
                    // Runs the queued processor SQL, in order, inside the same transaction.
                    dynamicSqlStrs.ForEach(s =>
                    {
                        _repo.ExecuteSqlCommand(s);
                    });
                    LogEx.LogInfo(string.Format("散箱摘果-更新库存,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
                    transaction.Commit();
                   
                    LogEx.LogInfo(string.Format("散箱摘果-整体数据提交,耗时{0}", (DateTime.Now - starttime).TotalMilliseconds));
            }
            catch (Exception ex)
            {
                // A failed rollback is only logged, so the original error is still the one
                // rethrown.
                try
                {
                    transaction.Rollback();
                    _unitofWork.Reset();
                }
                catch (Exception exx)
                {
                    LogEx.LogDebug(exx.Message);
                }
                // Only the message is kept; the original exception type and stack trace are lost.
                throw new BusinessException(ex.Message);
            }
            }

            }
            // Runs after the lock is released, and only when the older flow succeeds, since
            // exceptions and the new-version return never reach it.
            _outboundCommonMethod.AsyncUpdateWaveStatus(_canPickTaskData.WAVE_ID, _whModel);

        }
    }
}
