/*
 * Splits outbound order lines, undoes picking and allocation on chosen lines in one action, and
 * records order operations for the outbound order service. Both split methods follow the same
 * path. They load the order through OutboundOrder and hand that order entity to a split service.
 * The lines are split one by one, and each positive split quantity is collected by line id. If any
 * line split, the order is updated once at the end. OMS orders then get an event log entry, and
 * wave orders get a wave status refresh; both run through ScopedTask.Run. OneKeyCancel gives each
 * order its own transaction, cancels picks and then allocations per order line, and rewrites the
 * order's totals and status at the end.
 */
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.ShippingState;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Outbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.ShippingDispatch;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 出库订单明细分拆
        /// </summary>
        /// <param name="shippingOrderId">定单编码</param>
        /// <param name="lineIds">定单明细id集合</param>
        /// <param name="step">操作步骤 10生产，20拣货，30验货，40复核，50装车，60发运 70签收</param>
        /// ====需要在拣货分配前，订单只进入了ETC SO级别的数据库====
        /// <param name="mustOmsOrder">必须是OMS订单</param>
        /// ====1.只有拣货步骤有效，已经完成拣货的拆分，现有的重复分配、分配异常后重做会还原成未拣货状态，跳过分配即视为完成拣货====
        /// ====2.分配、拣货后过短会自动合并数量少于0.2个箱的SKU，但需要在拣货完成后才调用接口，也就是已经完成的订单不能进行拆单====
        /// ====3.只有CREATE状态才可以拆单====
        public void SplitShippingOrderDetail(string shippingOrderId, List<decimal> lineIds, int step, bool mustOmsOrder=false)
        {
            // The Unity container resolves the split service and the unit of work whose
            // transaction covers every split in this call.
            var wh = Unity;

            var orderService = new Common.Processor.Outbound.OutboundOrder(wh);
            // Init loads the order; Order and IsCreateByOms are read from it here and again after
            // the transaction has committed.
            orderService.Init(shippingOrderId);

            // With mustOmsOrder set, an order not created by OMS is refused before any line is
            // touched.
            if (mustOmsOrder && !orderService.IsCreateByOms())
            {
                throw new BusinessException(C.R("OutboundInfoService_000320"));
            }

            // Only the pick step is accepted; any other value throws, with the step number in the
            // message.
            if (step != OrderOptionStep.Pick)
            {
                throw new BusinessException(C.R(string.Format(C.R("OutboundInfoService_000318"), step)));
            }
            OutboundDetailPickSplit service = wh.Resolve<OutboundDetailPickSplit>();

            // SetNotSyncOrder is called before the lines are split, and SetResetSyncOrder is
            // called later only if at least one line split.
            service.SetNotSyncOrder();
            // The service shares the order entity that is already loaded, so the per-line splits
            // and the final UpdateOrder work on the same object.
            service.Order = orderService.Order;
            // Maps each line id to its OUTBOUND_LINE_ID and split quantity; dynamic lets the later
            // Select read those properties. If a line id appears twice in lineIds and splits both
            // times, Add throws and the whole transaction rolls back.
            var result = new Dictionary<decimal, dynamic>();
            // One transaction covers all lines, so a failure on any line rolls back the splits
            // already made in this call.
            using (var trans = wh.Resolve<UnitOfWork<scmwmsContext>>().DataContext.Database.BeginTransaction()) //开启事务
            {
                try
                {
                    foreach (var lineId in lineIds)
                    {
                        service.Init(shippingOrderId, lineId);
                        // Lines the service reports as completed are skipped without error and get
                        // no result entry.
                        if (!service.IsCompleted)
                        {
                            var qty = service.Split();
                            // A zero or negative split quantity adds no entry, so such a line
                            // counts as not split.
                            if (qty > 0)
                            {
                                result.Add(lineId, new { OutboundLineId = service.Detail.OUTBOUND_LINE_ID, SplitQty = qty });
                            }
                        }
                    }
                    if (result.Count > 0)
                    {
                        service.SetResetSyncOrder();
                        service.UpdateOrder();
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // A failed rollback is only logged at debug level, so the exception rethrown
                    // is the one from the split.
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }
                    throw ex;
                }
            }
            // Runs after the commit, outside the transaction, and only for an OMS order in which
            // at least one line split.
            if (orderService.IsCreateByOms() && result.Count>0)
            {
                //处理记录
                DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
                // The user and session are read here, before the background task, and passed to it
                // as captured values.
                string userssid = UserContext.GetUserSessionID();

                var messages = result.Select(n => new SplitOrderArgs()
                {
                    OmsOrderId = orderService.Order.OUTBOUND_ID,
                    LineId = n.Value.OutboundLineId,
                    SplitQty = n.Value.SplitQty
                });

                ScopedTask.Run(taskUnity => {
                    MessageTool.SaveEventLog("OMS", "OMS出库订单明细拆单", JsonEx.JsonConvert.JsonSerializer(messages,false), loginUser, userssid, null, null, service.Order.WH_ID, orderService.Order.OUTBOUND_ID);
                });
            }

            // For an order in a wave ("Y"), the wave's order status is refreshed after the split.
            if (orderService.Order.IS_WAVE == "Y")
            {
                var outOrderSrv = wh.Resolve<OutboundCommonMethod>();//库存服务
                // The TaskContext is created here and applied inside the task through
                // SetTaskContext.
                var task = new TaskContext();
                //启用波次的，先更新波次中的订单状态
                var CurrentWa = CommonMethod.GetWh(wh);
                ScopedTask.Run(taskUnity =>
                {
                    task.SetTaskContext();
                    // The child container is built from GetWh's result and disposed by the using
                    // block; the service that updates the wave comes from it, not from wh.
                    using (var childScope = UnityTool.GetCreateChildContainer(CurrentWa))
                    {
                        try
                        {
                            var childWa = childScope.WorkContext as IWmsWorkContext;
                            var coutOrderSrv = childWa.Resolve<OutboundCommonMethod>();//库存服务
                            // Any exception from the wave update is caught and dropped, so the
                            // split's outcome does not depend on it.
                            coutOrderSrv.UpdateWaveStatus(shippingOrderId, null, null, childWa, true);
                        }
                        catch (Exception)
                        {

                        }


                    }
                });
            }
        }

        /// <summary>
        /// 出库订单明细分拆
        /// </summary>
        /// <param name="shippingOrderId">定单编码</param>
        /// <param name="lineIds">定单明细id集合</param>
        /// ====1.只有拣货步骤有效，已经完成拣货的拆分，现有的重复分配、分配异常后重做会还原成未拣货状态，跳过分配即视为完成拣货====
        /// ====2.分配、拣货后过短会自动合并数量少于0.2个箱的SKU，但需要在拣货完成后才调用接口，也就是已经完成的订单不能进行拆单====
        /// ====3.只有CREATE状态才可以拆单====
        public List<SyncResult> SplitShippingOrderDetail(string shippingOrderId, List<decimal> lineIds)
        {
            var wh = UnityTool.GetUnityContainer();

            var rsl = new List<SyncResult>();
            var orderService = new Common.Processor.Outbound.OutboundOrder(wh);
            orderService.Init(shippingOrderId);

            // Unlike the step overload, a non-OMS order returns one failed SyncResult carrying the
            // order id instead of throwing.
            if (!orderService.IsCreateByOms())
            {
                rsl.Add(new SyncResult() { IS_OK = "N", DATA_ID = shippingOrderId, ERROR_MSG = C.R("OutboundInfoService_000320") });
                return rsl;
            }
            // This overload checks neither the step nor IsCompleted; every requested line goes to
            // Split.
            IOutboundDetailSplit service = wh.Resolve<IOutboundDetailSplit>();

            service.SetNotSyncOrder();
            service.Order = orderService.Order;

            var result = new Dictionary<decimal, dynamic>();

            // No transaction is opened here. A failing line is recorded with its exception
            // message, and the loop moves on to the next line.
            foreach (var lineId in lineIds)
            {
                try
                {
                    service.Init(shippingOrderId, lineId);
                    var qty = service.Split();
                    if (qty > 0)
                    {
                        result.Add(lineId, new { OutboundLineId = service.Detail.OUTBOUND_LINE_ID, SplitQty = qty });
                    }
                    // A line that splits nothing still reports IS_OK "Y".
                    rsl.Add(new SyncResult { IS_OK = "Y", DATA_ID = lineId.ToString() });
                }
                catch (Exception ex)
                {
                    rsl.Add(new SyncResult { IS_OK = "N", DATA_ID = lineId.ToString(), ERROR_MSG = ex.Message });
                }
            }
            if (result.Count > 0)
            {
                service.SetResetSyncOrder();
                service.UpdateOrder();
            }

            // The OMS check at the start means any split made here is logged.
            if (result.Count > 0)
            {
                //处理记录
                DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
                string userssid = UserContext.GetUserSessionID();

                var messages = result.Select(n => new SplitOrderArgs()
                {
                    OmsOrderId = orderService.Order.OUTBOUND_ID,
                    LineId = n.Value.OutboundLineId,
                    SplitQty = n.Value.SplitQty
                });

                ScopedTask.Run(taskUnity => {
                    MessageTool.SaveEventLog("OMS", "OMS出库订单明细拆单", JsonEx.JsonConvert.JsonSerializer(messages,false), loginUser, userssid, null, null, service.Order.WH_ID, orderService.Order.OUTBOUND_ID);
                });
            }

            if (orderService.Order.IS_WAVE == "Y")
            {
                var task = new TaskContext();
                //启用波次的，先更新波次中的订单状态
                var CurrentWa = CommonMethod.GetWh(wh);
                ScopedTask.Run(taskUnity =>
                {
                    task.SetTaskContext();
                    using (var childScope = UnityTool.GetCreateChildContainer(CurrentWa))
                    {
                        try
                        {
                            var childWa = childScope.WorkContext as IWmsWorkContext;
                            var coutOrderSrv = childWa.Resolve<OutboundCommonMethod>();//库存服务
                            coutOrderSrv.UpdateWaveStatus(shippingOrderId, null, null, childWa, true);
                        }
                        catch (Exception)
                        {

                        }
                    }
                });
            }
            // Holds one entry per requested line, or the single order-level failure returned
            // earlier.
            return rsl;
        }

        /// <summary>
        /// 一键撤回作业
        /// ====1.只有分配状态信息异常已分配的数据下明细支持====
        /// ====2.撤回后无数据时视为取消订单，允许部分明细在未拣货阶段取消了，订单依然在波次中，支持继续创建====
        /// </summary>
        public List<SyncResult> OneKeyCancel(OrderDetailActionRequest shippingOrder)
        {
            // One SyncResult per order, with no DATA_ID set.
            var result = new List<SyncResult>();
            // The order object and both processors are reused across orders; Init and
            // SetProcessData point them at the current order and line.
            var orderService = new Common.Processor.Outbound.OutboundOrder(Unity);
            var ProcessorPicking = Unity.Resolve<PickProcessor>();
            var ProcessorAllocate = Unity.Resolve <AllocationProcessor>();
            // The undo takes back a line's unreviewed picks and then their allocation in one run, while the order's
            // steps are rewritten only at the end: the pick step still reads complete when the allocation is cancelled,
            // so the allocation leg skips the step check (Outbound_000237); cancelled and closed orders stay refused.
            ProcessorAllocate.IgnoreStatus();
            // All orders share this unit of work; each order commits it and then its own
            // transaction.
            var outboundUnitOfWork = Unity.Resolve<UnitOfWork<scmwmsContext>>();
            foreach (var item in shippingOrder.Orders)
            {
                // Each order has its own transaction, so a failing order does not undo orders
                // committed before it.
                using (var trans = outboundUnitOfWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // CheckRenturnCancel returns the rows of the requested lines that may be
                        // taken back.
                        orderService.Init(item.OrderId, item.LineIds);
                        //只有分配状态信息异常已分配的数据下明细支持
                        var details = orderService.CheckRenturnCancel();
                        // With no eligible rows, a failure is recorded and the transaction is
                        // disposed without a commit.
                        if (!details.Any())
                        {
                            result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = string.Format(C.R("OutboundInfoService_000321"), item.OrderId, C.R("OutboundInfoService_000322")) });
                            continue;
                        }


                        // Order lines are found by matching LINE_ID to each group's ORDER_LINE_ID;
                        // First throws if none matches, and the catch block handles it.
                        var _details = orderService.Details;
                        //先 拣货  
                        //如果有拣货数据，先处理下拣货
                        var totalPickedQty = 0M;
                        var totalAllocateQty = 0M;
                        // Grouping by ORDER_LINE_ID handles each order line once, picks first and
                        // then allocation.
                        var groupDetail = details.GroupBy(g => g.ORDER_LINE_ID);
                        foreach (var lineitem in groupDetail)
                        {
                            // Only rows picked beyond what was reviewed go through the pick
                            // cancel: what is reviewed and shipped (a review ships each scan) is no
                            // longer in PICKED_QTY, so only the reviewed part not shipped is kept.
                            var pickdetail = lineitem.Where(w => (w.PICKED_QTY ?? 0) > Math.Max((w.REVIEWED_QTY ?? 0) - (w.SHIPPED_QTY ?? 0), 0)).ToList();
                            //只有拣货的数据走拣货RF
                            //走到这步说明分配已经完成了
                            if(pickdetail.Any())
                            {
                                //重置订单分配参数
                                ProcessorPicking.SetProcessData(orderService.Order, _details.First(f => f.LINE_ID == lineitem.Key.Value), orderService.PickDetails, false, true, true, true);
                                // Takes back the selected picks; the quantities in PickInfos are
                                // added to the order's unpicked total.
                                ProcessorPicking.ReviewCancelPick(pickdetail);
                                totalPickedQty += ProcessorPicking.PickInfos.Sum(s => s.Value);                           
                            }

                            //分配取消
                            //重置订单分配参数
                            ProcessorAllocate.SetProcessData(orderService.Order, _details.First(f => f.LINE_ID == lineitem.Key.Value), orderService.PickDetails, false, true, true, true);
                            // After a pick cancel, allocation is cancelled on the pick processor's
                            // PickDetails; otherwise it uses the group's own rows.
                            if (pickdetail.Any())
                            {
                                // ALLOCATED_QTY is summed before the cancel; for example, rows
                                // allocated 4 and 6 add 10 to the total.
                                totalAllocateQty += ProcessorPicking.PickDetails.Sum(s => s.ALLOCATED_QTY) ?? 0; ;
                                ProcessorAllocate.ReviewCancelAllocate(ProcessorPicking.PickDetails);
                            }
                            else
                            {
                                //审核取消分配
                                totalAllocateQty += lineitem.Sum(s => s.ALLOCATED_QTY) ?? 0;
                                ProcessorAllocate.ReviewCancelAllocate(lineitem.ToList());
                            }

                        }

                        // Pick totals and status change only when something was unpicked;
                        // allocation totals and status are updated for every order that reaches
                        // this point.
                        if(totalPickedQty > 0)
                        {
                            ProcessorPicking.UpdateOrderInfo(totalPickedQty);
                            ProcessorPicking.UpdateOrderStatus();
                        }
                        ProcessorAllocate.UpdateOrderInfo(totalAllocateQty, 0);
                        ProcessorAllocate.UpdateOrderStatus();

                        // The unit of work is committed before the database transaction, so its
                        // pending changes are written inside the transaction.
                        outboundUnitOfWork.Commit(true);
                        trans.Commit();

                        result.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("OutboundInfoService_000323") });
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError(ex);
                        //异常回滚
                        try
                        {
                            // Reset clears the shared unit of work before the rollback, so pending
                            // changes from a failed order do not carry over to the next one.
                            UnitOfWorkExtension.Reset(outboundUnitOfWork);
                            trans.Rollback();
                        }
                        catch (Exception ex1)
                        {
                            LogEx.LogDebug(ex1.Message);
                        }


                        // The message combines the order id with the exception text, and the loop
                        // goes on to the next order.
                        result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("OutboundInfoService_000321"), item.OrderId, ex.Message) });
                    }
                }
            }
            return result;
        }

        public void ShippingOrderOperationNew(string shippingOrderid, string operationname, string operationlog, string operationpar, string operationType = "SHIPPING_ORDER")
        {
            // The work is delegated to OutboundCommonMethod, with string.Empty as the second
            // argument and operationType passed by name; the unit of work is then committed
            // without an explicit transaction.
            var wh = UnityTool.GetUnityContainer();
            var outboundUnitOfWork = wh.Resolve<UnitOfWork<scmwmsContext>>(); //出库订单业务模块工作单元
            var service = wh.Resolve<OutboundCommonMethod>();
            service.ShippingOrderOperationNew(shippingOrderid, string.Empty, operationname, operationlog, operationpar, wh, outboundUnitOfWork,operationType:operationType);
            outboundUnitOfWork.Commit(true);
        }
    }
}
