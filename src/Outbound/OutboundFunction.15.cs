/*
 * Recalculates a shipping order's totals, sub-statuses, ship dates and order status from its
 * lines, then records the step and runs the follow-up work for shipping steps. The rest of the
 * file holds outbound helpers called on their own: flagging orders that have a recorded cancel
 * request, filtering or ordering candidate stock through customised rule and strategy processors,
 * checking hand-picked stock against a line's SKU property, returning shipped containers to
 * Review, and sending shipping and allocated messages. It also reads a line's allocatable stock
 * and runs wave-driven replenishment. UpdateShippingOrderProcess works through one resolved unit
 * of work and commits it only when isCommit is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework.WebApp;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Data;
using System.Data;
using SCM.CloudApp.Contract.DtoModel;
using SCM.WMS7.Service.Tools;
using SCM.Contract.Log.Service;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.ModelEnum;
namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// 循环更新订单状态
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="orderId">订单ID</param>
        /// <param name="ExecStep">步骤</param>
        /// <param name="IsForward">是否为正向步骤</param>
        public void UpdateShippingOrderProcess(IWmsWorkContext unity, string orderId, int ExecStep, bool IsForward, bool isCommit = true, object shippingAppointDate = null, ShippingOrderOptions options = null,
            List<shipping_order_detail> nowAddDetails = null)
        {
            // Collects the messages of every exception caught below; it is only appended to and
            // not returned or rethrown.
            string err = string.Empty;
            // A null options becomes a default instance, so the later reads of options.OrderStatus
            // and options.IsSendMessageOmsStatusChange need no null checks.
            if (options == null)
            {
                options = new ShippingOrderOptions();
            }
            // The outer catch logs and swallows anything thrown while resolving services, in the
            // inner catch block, or during the commit, so this method does not raise exceptions to
            // its caller.
            try
            {
                // The user and session are read once here and reused for the OMS sync and for
                // every event log saved below.
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                string SessionID = UserContext.GetUserSessionID();
                var commonRepository = unity.Resolve<CrudRepositoryBase>();
                var commonMethod = unity.Resolve<OutboundCommonMethod>();
                var workContext = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                LogEx.LogInfo(string.Format("循环更新订单状态：{0},执行步骤：{1}", orderId, ExecStep));
                shipping_order shippingOrder = null;
                List<shipping_order_detail> orderDetails = null;
                // The "as" cast gives null for anything that is not a boxed DateTime, so only a
                // real date counts as an appointed ship date.
                DateTime? ShippingAppointDate = shippingAppointDate as DateTime?;
                try
                {
                    LogEx.LogInfo(string.Format("订单：{0},开始执行状态更新", orderId));
                    // The process row is used only later, for its OOPS_GUID, when looking up the
                    // owner's step setting.
                    var shippingProcess = commonRepository.GetByID<shipping_process>(orderId);
                    LogEx.LogInfo(string.Format("订单：{0},开始查询订单数据", orderId));
                    shippingOrder = commonRepository.GetByID<shipping_order>(orderId);
                    // The status before any change is kept and passed to
                    // commonMethod.UpdateShippingOrderProcess, together with the newly computed
                    // status.
                    int orderPriorStatus = shippingOrder.ORDER_STATUS_SC;
                    // Cancelled or closed orders are left untouched, and the early return also
                    // skips the isCommit commit and the event-log send at the end.
                    if (shippingOrder.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || shippingOrder.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                    {
                        return;
                    }
                    LogEx.LogInfo(string.Format("订单：{0},查询订单明细数据", orderId));
                    // Lines the caller passes in nowAddDetails are appended, so they count toward
                    // the totals, the computed status and the OMS SKU list.
                    orderDetails = commonRepository.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderId, true, false);
                    //订单主子档明细新增情况
                    if (nowAddDetails != null && nowAddDetails.Any())
                    {
                        orderDetails.AddRange(nowAddDetails);
                    }
                    LogEx.LogInfo(string.Format("订单：{0},查询订单发货明细数据", orderId));
                    var orderPickDetails = commonRepository.GetByQuery<shipping_detail_history>(q => q.SHIPPING_ORDER_ID == orderId, true, false);
                    LogEx.LogInfo(string.Format("订单：{0},汇总订单明细数据", orderId));
                    // Every header total is rebuilt from the line sums, so it overwrites whatever
                    // the header held before.
                    shippingOrder.TOTAL_ORDER_QTY = orderDetails.Sum(s => s.ORDER_QTY);
                    shippingOrder.TOTAL_ALLOCATED_QTY = orderDetails.Sum(s => s.ALLOCATED_QTY);
                    shippingOrder.TOTAL_PICKED_QTY = orderDetails.Sum(s => s.PICKED_QTY);
                    shippingOrder.TOTAL_PREALLOCATED_QTY = orderDetails.Sum(s => s.PREALLOCATED_QTY);
                    // Example with an order quantity of 10: preallocated 10 gives Complete, 0
                    // gives New, and 4 gives Processing. An order with quantity 0 and preallocated
                    // 0 gets New, because Complete needs a positive quantity.
                    if (shippingOrder.TOTAL_PREALLOCATED_QTY == shippingOrder.TOTAL_ORDER_QTY && shippingOrder.TOTAL_PREALLOCATED_QTY > 0)
                    {
                        shippingOrder.PREALLOCATED_STATUS_SC = ProcessStatus.Complete;
                    }
                    else if (shippingOrder.TOTAL_PREALLOCATED_QTY == 0)
                    {
                        shippingOrder.PREALLOCATED_STATUS_SC = ProcessStatus.New;
                    }
                    else
                    {
                        shippingOrder.PREALLOCATED_STATUS_SC = ProcessStatus.Processing;
                    }
                    shippingOrder.TOTAL_REVIEWED_QTY = orderDetails.Sum(s => s.REVIEWED_QTY);
                    shippingOrder.TOTAL_SHIPPED_QTY = orderDetails.Sum(s => s.SHIPPED_QTY);
                    shippingOrder.TOTAL_STOCKUP_QTY = orderDetails.Sum(s => s.STOCKUP_QTY);
                    // Example with an order quantity of 10: stock-up 10 gives Stockup, 3 gives
                    // PartStockup, and 0 gives New. A stock-up total above the order total matches
                    // no branch and leaves the previous status.
                    if (shippingOrder.TOTAL_STOCKUP_QTY == shippingOrder.TOTAL_ORDER_QTY && shippingOrder.TOTAL_STOCKUP_QTY > 0)
                    {
                        shippingOrder.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                    }
                    else if (shippingOrder.TOTAL_STOCKUP_QTY > 0 && shippingOrder.TOTAL_STOCKUP_QTY < shippingOrder.TOTAL_ORDER_QTY)
                    {
                        shippingOrder.STOCKUP_STATUS_SC = OrderStockupStatus.PartStockup;
                    }
                    else if (shippingOrder.TOTAL_STOCKUP_QTY == 0)
                    {
                        shippingOrder.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                    }
                    // The latest SHIPPED_DATE in the order's shipping history is the fallback
                    // value for the actual ship date.
                    var shippedDate = orderPickDetails.Max(m => m.SHIPPED_DATE);
                    // On a non-forward step with something shipped, owner setting SYS-10022 picks
                    // the actual ship date: "2" uses the request ship date, "3" uses the request
                    // arrival date, and any other non-empty value uses the latest shipped date. A
                    // missing or empty setting leaves the stored date as it is.
                    if (!IsForward)
                    {
                        if (shippingOrder.TOTAL_SHIPPED_QTY > 0)
                        {
                            var setting = CacheMethod.GetSetting("SYS-10022", shippingOrder.OWNER_ID, unity);
                            if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
                            {
                                switch (setting.VALUE.Trim())
                                {
                                    case "2":
                                        {
                                            shippingOrder.ACTUAL_SHIP_DATE = shippingOrder.REQUEST_SHIP_DATE; break;
                                        }
                                    case "3":
                                        {
                                            shippingOrder.ACTUAL_SHIP_DATE = shippingOrder.REQUEST_ARRIVAL_DATE; break;
                                        }
                                    default:
                                        {
                                            shippingOrder.ACTUAL_SHIP_DATE = shippedDate; break;
                                        }
                                }
                            }
                            //指定日期后，不需要上面规则
                            if (ShippingAppointDate.HasValue)
                            {
                                shippingOrder.ACTUAL_SHIP_DATE = ShippingAppointDate.Value;
                            }
                            // After the setting and any appointed date, a date that is still null
                            // or MinValue falls back to the latest shipped date.
                            if (shippingOrder.ACTUAL_SHIP_DATE == null || shippingOrder.ACTUAL_SHIP_DATE == DateTime.MinValue)
                            {
                                shippingOrder.ACTUAL_SHIP_DATE = shippedDate;//如果还为空就取发货时间
                            }
                        }
                    }
                    // On a forward step, an order with nothing shipped has any actual ship date
                    // cleared.
                    if (IsForward)
                    {
                        if (shippingOrder.TOTAL_SHIPPED_QTY == 0 && shippingOrder.ACTUAL_SHIP_DATE != null && shippingOrder.ACTUAL_SHIP_DATE != DateTime.MinValue)
                        {
                            shippingOrder.ACTUAL_SHIP_DATE = null;
                        }
                    }
                    // The charge date always follows the actual ship date, including when that
                    // date has just been cleared to null.
                    shippingOrder.EXPENSE_CHARGE_DATE = shippingOrder.ACTUAL_SHIP_DATE;//实际发货日期关联
                    LogEx.LogInfo(string.Format("订单：{0},计算订单状态", orderId));
                    // The status is computed from the in-memory line list, which includes any
                    // lines passed in nowAddDetails.
                    var orderStatus = commonMethod.GetShippingOrderStatus(shippingOrder.SHIPPING_ORDER_ID, unity, orderDetails);
                    // On a forward step whose computed status differs from ExecStep minus 5, the
                    // owner setting for the step just before ExecStep in the process list may
                    // override the status. This requires a process list row for ExecStep with at
                    // least one earlier row. Otherwise no setting is looked up and the computed
                    // status stays.
                    if (IsForward && orderStatus != ExecStep - 5)
                    {
                        var processDetailList = commonRepository.GetByQuery<shipping_process_list>(n => n.ORDER_ID == orderId, true, false);
                        var processDetail = processDetailList.FirstOrDefault(n => n.EXECUTE_OPSTEP_SC == ExecStep);
                        var endSeqNo = processDetail?.SEQ_NO;
                        // If no process row has ExecStep, endSeqNo is null, every SEQ_NO < null
                        // comparison is false, the list is empty, and executeOpstepSc stays null.
                        var executeOpstepSc = processDetailList.OrderBy(o => o.SEQ_NO).Where(w => w.SEQ_NO < endSeqNo).ToList()
                            .LastOrDefault()?.EXECUTE_OPSTEP_SC;
                        var owneropsetting = executeOpstepSc == null ? null : commonRepository.Get<owner_op_setting_udf>(n => n.OOPS_GUID == shippingProcess.OOPS_GUID && n.EXECUTE_STEP_CODE == executeOpstepSc.ToString(), false);
                        if (owneropsetting != null)
                        {
                            int newOrderStateus;
                            // A COMPLETE_STATUS that fails to parse leaves 0, as does "0". Neither
                            // is positive, so the computed status stays. "60", for example, would
                            // replace it with 60.
                            int.TryParse(owneropsetting.COMPLETE_STATUS, out newOrderStateus);
                            if (newOrderStateus > 0)
                            {
                                orderStatus = newOrderStateus;
                            }
                        }
                    }
                    // This value can still be replaced by the container-step handling below, but
                    // orderStatus itself keeps the computed or setting-derived value.
                    shippingOrder.ORDER_STATUS_SC = orderStatus;
                    //落箱的时候改变订单状态
                    if (orderStatus == OrderStatus.PartPicked || orderStatus == OrderStatus.Picked)
                    {
                        // When the container step itself runs, the status comes from
                        // options.OrderStatus, and a null there becomes 0.
                        if (ExecStep == OrderStatus.ShippingContainer)
                        {
                            //根据前台的选择改变
                            shippingOrder.ORDER_STATUS_SC = options.OrderStatus ?? default(int);
                        }
                        else
                        {
                            // Otherwise the process row with that step description decides:
                            // PROCESS_STATUS 20 gives PartShippingContainer, 30 gives
                            // ShippingContainer, and any other value or a missing row keeps the
                            // picked status.
                            var orderPorcess = commonRepository.GetByQuery<shipping_process_list>(n => n.ORDER_ID == orderId && n.EXECUTE_OPSTEP_DESCR == "落箱", true, false).FirstOrDefault();
                            if (orderPorcess != null)
                            {
                                //落箱中
                                if (orderPorcess.PROCESS_STATUS == 20)
                                {
                                    shippingOrder.ORDER_STATUS_SC = OrderStatus.PartShippingContainer;
                                }
                                //落箱完成
                                else if (orderPorcess.PROCESS_STATUS == 30)
                                {
                                    shippingOrder.ORDER_STATUS_SC = OrderStatus.ShippingContainer;
                                }
                            }
                        }
                    }
                    // These two calls run after all header fields are set and before the process
                    // record is updated, so they see the final values.
                    AutoFillModelData(shippingOrder);
                    CommonMethod.CheckQty(shippingOrder);
                    LogEx.LogInfo(string.Format("订单：{0},更新状态图", orderId));
                    commonMethod.SetIsWriteOperation(false);
                    // The call receives orderStatus, not shippingOrder.ORDER_STATUS_SC, so a
                    // status replaced by the container handling is not what is passed here.
                    commonMethod.UpdateShippingOrderProcess(orderId, shippingOrder, orderPriorStatus, orderStatus, ExecStep, unity, IsForward);
                    //发送MQ到Oms更新状态
                    if (options.IsSendMessageOmsStatusChange && shippingOrder.ORDER_FROM_SC.Equals("FromOms") && !string.IsNullOrEmpty(shippingOrder.OUTBOUND_ID))
                    {
                        var skuIds = orderDetails.Select(p => p.SKU_ID).Distinct().ToList();
                        // The SKU ids are joined with "','" into a single string, so SKUs A and B
                        // are passed as A','B.
                        var invSumByOwnerSkuList = SCM.WMS7.Service.Common.CommonMethod.GetInvSumByOwnerSkuList(unity, shippingOrder.OWNER_ID, string.Join("','", skuIds.ToArray()));//当时的库存
                        var shippingOrderOMSStatusGroup = GetShippingOrderOMSStatusGroup(unity, orderId);
                        SyncUpdateOMSStatus(shippingOrder, orderDetails, orderPickDetails, IsForward, invSumByOwnerSkuList, shippingOrderOMSStatusGroup, user, SessionID, unity);
                    }
                    // On the shipping step, the shipping message is saved first. The
                    // inventory-history work and the after-shipping hook then each run in their
                    // own try, so a failure in one is logged and added to err without stopping the
                    // other or the commit.
                    if (ExecStep == OrderOptionStep.Shipping)
                    {
                        SaveShippingMessage(unity, shippingOrder.SHIPPING_ORDER_ID);
                        try
                        {
                            // On a forward step, if none of the order's inventory_history rows is
                            // billed ("Y"), all of its rows are deleted through a SQL command.
                            if (IsForward)
                            {
                                ////删除没有计费的历史快递数据
                                if (commonRepository.GetQueryableByQuery<inventory_history>(
                                        q => q.SHIPPING_ORDER_ID == orderId && q.IS_BILLING.Equals("Y")).Count() == 0)
                                {
                                    CommonMethod.ExecuteDeleteSqlCommand(workContext.UnitOfWork, "INVENTORY_HISTORY",
                                        "SHIPPING_ORDER_ID", orderId, workContext.ExecuteSql);
                                }
                            }
                            else
                            {
                                //判断是否已经计费收费了
                                bool flag = commonRepository.GetQueryableByQuery<inventory_history>(
                                    q => q.SHIPPING_ORDER_ID == orderId && q.IS_BILLING.Equals("Y")).Count() == 0;
                                // On a reverse step, an event log is saved with the order id and
                                // warehouse GID only when no history row is billed and the order
                                // is still Shipped.
                                if (flag && shippingOrder.ORDER_STATUS_SC.Equals(OrderStatus.Shipped))
                                {
                                    //通过EventLog触发新增快照数据
                                    MessageTool.SaveEventLog("WMS", C.R("Outbound_000245"),
                                        Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(
                                            new List<string>() {orderId, CommonMethod.GetWh(unity).WH_GID}, false), user,
                                        SessionID);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(C.R("发货处理库存快照错误"));
                            LogEx.LogError(ex);
                            err += ex.Message;
                        }
                        try
                        {
                            // The after-shipping hook runs only on non-forward steps.
                            if (IsForward == false)
                            {
                                commonMethod.NewDoSomethingAfterShipping(shippingOrder, IsForward);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(C.R("发货处理DoSomethingAfterShipping错误"));
                            LogEx.LogError(ex);
                            err += ex.Message;
                        }
                    }
                    LogEx.LogInfo(string.Format("订单：{0},状态更新结束", orderId));
                }
                catch (Exception ex)
                {
                    // The failure is logged and also saved as an event log, with args in this
                    // order: order id, warehouse GID, step, direction, 1, the appointed date or
                    // the current time, and the serialized exception. Execution then still reaches
                    // the commit below.
                    LogEx.LogError(string.Format("出库订单:{0},状态更新错误,{1}", orderId, JsonConvert.JsonSerializer(ex, false)));
                    LogEx.LogError(ex);
                    var args = JsonConvert.JsonSerializer(new List<object>()
                    {
                        orderId,
                        CommonMethod.GetWh(unity).WH_GID,
                        ExecStep,
                        IsForward,
                        1,
                        ShippingAppointDate ?? System.DateTime.Now,
                        JsonConvert.JsonSerializer(ex, false)
                    }, false);
                    MessageTool.SaveEventLog("WMS", C.R("Outbound_000246"), args, user, SessionID, null, null, null, orderId);
                    err += ex.Message;
                }
                // With isCommit false, nothing is committed and no event logs are sent here, which
                // leaves both to the caller. The send below resolves MessageTool from the _unity
                // field, not from the unity parameter.
                if (isCommit)
                {
                    workContext.Commit();
                    _unity.Resolve<MessageTool>().SendEventLog(_unity, null);
                }

            }
            catch (Exception ex)
            {
                err += ex.Message;
                LogEx.LogError(C.R("出库订单主单状态更新错误"));
                LogEx.LogError(ex);
            }
        }

        /// <summary>
        /// 按取消记录拦截订单 (MarkOrderCancelFlagByCencelRecord): an order for which a cancel request
        /// was recorded (order_cancel_record with its EXTERNAL_ORDER_ID and ORDER_TYPE_SC) is flagged
        /// cancelled and not allowed to ship, so the checks after this call stop it; businessType
        /// names the operation being intercepted. isSave saves the flags at once (the callers
        /// that pass ids read the orders again afterwards).
        /// </summary>
        public void InterceptOrderByCancelOrderRecord(IWmsWorkContext unity, List<shipping_order> orders, string businessType, bool isSave = false)
        {
            // The whole method uses the unity passed in, not the _unity field.
            var repo = unity.Resolve<CrudRepositoryBase>();
            // Orders without an EXTERNAL_ORDER_ID can never be matched. If none of the orders has
            // one, the method returns without querying.
            var externalOrderIds = orders.Where(n => !string.IsNullOrEmpty(n.EXTERNAL_ORDER_ID)).Select(n => n.EXTERNAL_ORDER_ID).Distinct().ToList();
            if (externalOrderIds.Count == 0)
            {
                return;
            }
            var records = repo.GetByQuery<order_cancel_record>(n => externalOrderIds.Contains(n.EXTERNAL_ORDER_ID));
            // A record matches only when both the external id and the order type agree. For
            // example, a record for id X with one order type does not flag an order X of another
            // type.
            var cancelledOrders = orders.Where(o => records.Any(r => r.EXTERNAL_ORDER_ID == o.EXTERNAL_ORDER_ID && r.ORDER_TYPE_SC == o.ORDER_TYPE_SC)).ToList();
            foreach (var order in cancelledOrders)
            {
                // The flags are set on the passed instances even when isSave is false, so the
                // caller's objects reflect the interception either way.
                order.IS_CANCEL = "Y";
                order.IS_SHIPPING_ALLOWED = "N";
                if (isSave)
                {
                    repo.Update(order);
                }
            }
            if (isSave && cancelledOrders.Count > 0)
            {
                // The commit happens only when something was flagged and saving was requested.
                unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
            }
        }

        /// <summary>
        /// 分配定制化处理: for a rule line whose logic is a customised class (PROCESS_LOGIC_SC "CustomizedDll"), the class
        /// registered for its RULE_CALL_NAME (OutboundCommonMethod.BuildCustomizedProcess) filters the candidate stock of the
        /// order line; other rule lines leave the stock as it is.
        /// </summary>
        public List<vinventory> AllocateCustomizedProcess(List<vinventory> invs, allocate_rule_detail ruleDetail, IWmsWorkContext unity, shipping_order_detail detail)
        {
            // The processor map is built for this one rule line and looked up by RULE_CALL_NAME,
            // with a null name looked up as the empty string.
            var processes = unity.Resolve<OutboundCommonMethod>().BuildCustomizedProcess(unity, new List<allocate_rule_detail> { ruleDetail });
            if (!processes.TryGetValue(ruleDetail.RULE_CALL_NAME ?? string.Empty, out var process) || process == null)
            {
                // When no processor is registered for the name, or the entry is null, the
                // candidate list is returned as given.
                return invs;
            }
            // The order line is handed to the processor before PreProcess and Filter run, so both
            // calls work on this line's data.
            process.SetProcessData(detail);
            process.PreProcess();
            return process.Filter(invs);
        }

        /// <summary>
        /// 分配策略定制化处理: the candidate stock in the order of the allocation strategy (its ORDER_BY, with
        /// @ALLOCATEDQTY the quantity of the options) through AllocateInvProcessor.CustomizedProcessInv; unchanged without a strategy.
        /// </summary>
        public List<vinventory> AllocateStrategyCustomizedProcess(List<vinventory> invs, string allocateStrategyId, IWmsWorkContext unity, SCM.WMS7.Service.Setting.AllocateRule.AllocateInvOptions options = null)
        {
            // Options are applied before the strategy is set. Without options, the strategy is set
            // with a quantity of 0.
            var processor = new SCM.WMS7.Service.Setting.AllocateRule.AllocateInvProcessor(unity);
            if (options != null)
            {
                processor.SetOptions(options);
            }
            processor.SetAllocateStrategy(allocateStrategyId, options?.Qty ?? 0);
            return processor.CustomizedProcessInv(invs);
        }

        /// <summary>
        /// 校验商品属性: when the order line asks for a SKU property (SKU_PROPERTY), every stock row chosen for it by hand
        /// must carry that property; the first row that does not stops the allocation.
        /// </summary>
        public void CheckOrderDetailSkuProperty(shipping_order_detail detail, List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> picks, IWmsWorkContext unity)
        {
            // A null line, or a line with no SKU property, accepts any stock.
            if (string.IsNullOrEmpty(detail?.SKU_PROPERTY))
            {
                return;
            }
            // A pick whose property is null or different counts as a mismatch. For example, a line
            // requiring P with picks carrying P, Q throws for Q.
            var wrong = picks.FirstOrDefault(p => p.SKU_PROPERTY != detail.SKU_PROPERTY);
            if (wrong != null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("商品属性不符:订单行要求[{0}],库存[{1}]"), detail.SKU_PROPERTY, wrong.SKU_PROPERTY));
            }
        }

        /// <summary>
        /// 取消发运后更新容器状态 (the reverse of ShippingContainerService.UpdateStatusToShipping, run when shipping needs no
        /// loading, SYS-10068 off): the Shipped containers holding lines of those orders go back to Review and their Shipped
        /// status row is cleared; saved at once.
        /// </summary>
        public void CheckUpdateContainerStatus(List<string> shippingOrderIds, string userId, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // Services come from the _unity field, and the wh parameter is not read.
            var repo = _unity.Resolve<CrudRepositoryBase>();
            var containerIds = repo.GetByQuery<shipping_container_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID)).Select(x => x.SHIPPING_CONTAINER_ID).Distinct().ToList();
            if (containerIds.Count == 0)
            {
                return;
            }
            // Only containers currently in Shipped status are reset. Containers of these orders in
            // any other status are left alone.
            var containers = repo.GetByQuery<shipping_container>(x => containerIds.Contains(x.SHIPPING_CONTAINER_ID) && x.STATUS == ShippingContainerStatus.Shipped);
            // Status rows are linked to a container by ORDER_ID holding the container id, and only
            // their Shipped rows are loaded.
            var shippedSteps = repo.GetByQuery<shipping_container_status>(x => containerIds.Contains(x.ORDER_ID) && x.STATUS == ShippingContainerStatus.Shipped);
            foreach (var container in containers)
            {
                container.STATUS = ShippingContainerStatus.Review;
                container.UPDATED_BY = userId;
                container.UPDATED_DATE = DateTime.Now;
                repo.Update(container);
                foreach (var step in shippedSteps.Where(x => x.ORDER_ID == container.SHIPPING_CONTAINER_ID))
                {
                    step.EXECUTE_BY = null;
                    step.EXECUTE_B_DATE = null;
                    step.EXECUTE_E_DATE = null;
                    repo.Update(step);
                }
            }
            // The commit runs whenever any container was found for the orders, even if none was in
            // Shipped status.
            _unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }

        /// <summary>
        /// The orders of those ids, intercepted as above.
        /// </summary>
        public void InterceptOrderByCancelOrderRecord(IWmsWorkContext unity, List<string> shippingOrderIds, string businessType, bool isSave = false)
        {
            // The orders are read from the repository and passed on, so with isSave false the
            // flags set on them are not stored.
            var orders = unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
            InterceptOrderByCancelOrderRecord(unity, orders, businessType, isSave);
        }

        /// <summary>
        /// 发货消息: the shipped order as the OUT_POST_SHIPPING standard event, when that event is
        /// enabled (as the cancel and close events of OutboundInfoService are sent).
        /// </summary>
        public void SaveShippingMessage(IWmsWorkContext unity, string shippingOrderId)
        {
            var messageTool = unity.Resolve<MessageTool>();
            // The event code is registered before the check, so IsRegisterPostStandardEventLog
            // reflects this event. When it is not enabled, the order is not even read.
            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_SHIPPING);
            if (!messageTool.IsRegisterPostStandardEventLog)
            {
                return;
            }
            // The order is read again by id instead of being taken from the caller, and is mapped
            // to the query DTO before it is saved as the event body.
            var order = unity.Resolve<CrudRepositoryBase>().GetByID<shipping_order>(shippingOrderId);
            messageTool.SaveStandardPostEventLog(WmsAutoMapper.Mapper.Map<shipping_order, SCM.WMS7.DTO.Query.ShippingOrderQueryDTO>(order), shippingOrderId);
        }

        /// <summary>
        /// 订单明细可分配库存: the allocatable stock of the line's owner and SKU (DBSql GETMANUALALLOCATE, as StockVinventory reads it)
        /// less what open stock-up lines hold (StockVinventory, ALLOCATE) - the candidate stock handed to the allocate-inventory
        /// pre-processor. detailView is the line's v_shipping_detail_list row (not needed: the stock is read by owner and SKU).
        /// </summary>
        public List<vinventory> GetAllocateInvs(IWmsWorkContext unity, shipping_order_detail detail, v_shipping_detail_list detailView, List<string> logList)
        {
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The stock query is built for the line's owner and SKU only, which is why detailView
            // is not used.
            var sql = DBSql.GetOutBoundSql("GETMANUALALLOCATE", uow.DataContext.Database, detail.OWNER_ID, detail.SKU_ID, "");
            var invs = CommonMethod.GetDataObjectList<vinventory>(uow.DataContext, sql);
            // A null logList is replaced by a throwaway list, so StockVinventory always has a list
            // to write to, and those entries are not returned.
            return StockVinventory(detail, invs, unity.Resolve<OutboundCommonMethod>(), unity, uow, logList ?? new List<string>(), OrderOperationType.ALLOCATE);
        }

        /// <summary>
        /// 波次自动补货: the allocated orders (comma-joined ids) that sit in a wave whose wave template has IS_REPLENISHMENT "Y" and a
        /// REPLENISHMENT_TEMPLATE_ID get that replenishment template run over them (InvInfoService.ExecReplenishment, as
        /// AllocateTriggerReplenishment does) under the caller's user and session; a failure is logged, the allocation stands.
        /// </summary>
        public void WaveAutoReplenisment(string shippingOrderIds, DTO_LOGIN_USER_INFO user, string sessionId, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // Empty entries are dropped, so "A,,B" gives A and B. A null or empty string returns
            // before any query.
            var orderIds = (shippingOrderIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!orderIds.Any())
                return;
            var repo = _unity.Resolve<CrudRepositoryBase>();
            // Only the wave id and order id are projected, and an order found in several wave rows
            // appears once per row.
            var waveOrders = repo.GetQueryableByQuery<wave_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).Select(n => new { n.WAVE_ID, n.SHIPPING_ORDER_ID }).ToList();
            var waveIds = waveOrders.Select(n => n.WAVE_ID).Distinct().ToList();
            var waves = repo.GetQueryableByQuery<wave>(n => waveIds.Contains(n.WAVE_ID)).Select(n => new { n.WAVE_ID, n.WAVE_TEMPLATE_ID }).ToList();
            var templateIds = waves.Select(n => n.WAVE_TEMPLATE_ID).Distinct().ToList();
            // A template qualifies only with IS_REPLENISHMENT "Y" and a non-null, non-empty
            // REPLENISHMENT_TEMPLATE_ID. Waves whose template does not qualify get no
            // replenishment.
            var templates = repo.GetQueryableByQuery<wave_template>(n => templateIds.Contains(n.WAVE_TEMPLATE_ID) && n.IS_REPLENISHMENT == "Y" && n.REPLENISHMENT_TEMPLATE_ID != null && n.REPLENISHMENT_TEMPLATE_ID != "").ToList();
            // Grouping by replenishment template runs each template once. For example, wave
            // templates T1 and T2 that both point to R give a single R run over the orders of
            // every wave using T1 or T2.
            foreach (var group in templates.GroupBy(t => t.REPLENISHMENT_TEMPLATE_ID))
            {
                var groupWaveIds = waves.Where(w => group.Any(t => t.WAVE_TEMPLATE_ID == w.WAVE_TEMPLATE_ID)).Select(w => w.WAVE_ID).ToList();
                var groupOrderIds = waveOrders.Where(o => groupWaveIds.Contains(o.WAVE_ID)).Select(o => o.SHIPPING_ORDER_ID).Distinct().ToList();
                var results = _unity.Resolve<InvInfoService>().ExecReplenishment(group.Key, groupOrderIds, wh, null, _unity);
                // Failed rows (IS_OK "N") are only written as info logs, with the template, data
                // id, error, user and session. Nothing is thrown, so the allocation stands.
                foreach (var failed in results.Where(r => r.IS_OK == "N"))
                {
                    LogEx.LogInfo($"自动分配:波次自动补货{group.Key}-{failed.DATA_ID}:{failed.ERROR_MSG}({user?.UserID},{sessionId})");
                }
            }
        }

        /// <summary>
        /// 发送分配消息: after an auto allocation, the allocated message of every order (OutboundInfoService.SendOrderAllocatedMessage,
        /// as the other allocation paths send it under the same "自动分配:发送分配消息" step).
        /// </summary>
        public void ExecuteOutboundTask(List<string> shippingOrderIds, IWmsWorkContext unity)
        {
            // Orders are messaged one at a time in list order, and an exception for one order
            // stops the loop before the orders after it.
            var service = unity.Resolve<OutboundInfoService>();
            foreach (var shippingOrderId in shippingOrderIds)
            {
                service.SendOrderAllocatedMessage(unity, shippingOrderId);
            }
        }
    }
}
