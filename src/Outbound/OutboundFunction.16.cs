/*
 * Recalculates and saves the outbound status of each shipping order whose ID appears in a
 * comma-separated list, one order per pass with its own commit. For each order it sums the detail
 * lines into the order totals and derives the preallocation and stockup statuses. It then sets or
 * clears the actual ship date, depending on direction and an owner setting, and computes the order
 * status. Picked orders may be moved to a container status from options or from a process-list
 * row. Failures are logged and recorded as event logs, and their messages are returned joined
 * together.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 波次功能类
    /// </summary>
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// 更新状态执行链
        /// </summary>
        public string UpdateStatusShippingPross(string shippingorderids, int ExecStep, bool IsForward, List<SyncResult> ResList, IWmsWorkContext unity, WHConfigQueryDTO? wh = null, object? shippingAppointDate = null, ShippingOrderOptions? options = null)
        {
            var resultInfo = "";
            // Empty entries are dropped, so "A,,B," yields only A and B; an empty input string
            // does nothing and returns "".
            var shippingorderidList = shippingorderids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Read once before the loop and passed explicitly to the event-log task started in the
            // catch block.
            var loginUser = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            foreach (var shippingorderid in shippingorderidList)
            {
                // Only sync results whose DATA_ID matches this order count towards its message
                // type and operation log.
                var msgResList = ResList.Where(w => w.DATA_ID == shippingorderid).ToList();
                // The type stays 1 when there are no results or none failed. Example: 3 results
                // with 3 failures gives 2, with 1 failure gives 3.
                var messageType = 1; //0没有返回数据1一切正常2已完结3异常多的一条
                var msgResfailList = msgResList.Where(w => w.IS_OK == "N").ToList();
                if (msgResList.Count > 0 && msgResfailList.Count == msgResList.Count)
                {
                    messageType = 2;
                }
                else if (msgResList.Count > 0 && msgResfailList.Count > 0 && msgResfailList.Count < msgResList.Count)
                {
                    messageType = 3;
                }
                // Any argument that is not a DateTime, including null, leaves this null, so no
                // appointed date is applied.
                var _shippingAppointDate = shippingAppointDate as DateTime?;
                // Each order has its own try block, so one failing order is logged and skipped
                // while the rest are still processed.
                try
                {
                    LogEx.LogInfo($"订单：{shippingorderid},开始执行状态更新");
                    // Repositories, helper and unit of work are resolved from the given context
                    // for every order; the commit below saves through this unit of work.
                    var ldao = unity.Resolve<CrudRepositoryBase>();
                    var shippingOrderDao = unity.Resolve<CrudRepository<shipping_order>>();
                    var detailDao = unity.Resolve<CrudRepository<shipping_order_detail>>();
                    var historyDao = unity.Resolve<CrudRepository<shipping_detail_history>>();
                    var commonFunc = unity.Resolve<OutboundCommonMethod>();
                    var outUnitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                    LogEx.LogInfo($"订单：{shippingorderid},开始查询订单数据");
                    var order = shippingOrderDao.GetByID(shippingorderid);
                    var originalStatus = order.ORDER_STATUS_SC;
                    // Cancelled or closed orders are skipped without recalculation, commit or
                    // finish log.
                    if (order.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || order.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                    {
                        //如果已经是取消状态,关闭状态则跳过
                        continue;
                    }
                    LogEx.LogInfo($"订单：{shippingorderid},查询订单明细数据");
                    var details = detailDao.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid, true);

                    LogEx.LogInfo($"订单：{shippingorderid},查询订单发货明细数据");
                    var sips = historyDao.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid, true);

                    LogEx.LogInfo($"订单：{shippingorderid},汇总订单明细数据");
                    // Totals are rebuilt from the detail lines on every call. Example: lines
                    // ordering 10 and 5 with 10 and 0 preallocated give 15 ordered and 10
                    // preallocated, so the preallocation status becomes Processing.
                    order.TOTAL_ORDER_QTY = details.Sum(s => s.ORDER_QTY);
                    order.TOTAL_ALLOCATED_QTY = details.Sum(s => s.ALLOCATED_QTY);
                    order.TOTAL_PICKED_QTY = details.Sum(s => s.PICKED_QTY);
                    order.TOTAL_PREALLOCATED_QTY = details.Sum(s => s.PREALLOCATED_QTY);
                    #region 状态修改

                    #region 修改预配状态
                    if (order.TOTAL_PREALLOCATED_QTY == order.TOTAL_ORDER_QTY && order.TOTAL_PREALLOCATED_QTY > 0)
                    {
                        order.PREALLOCATED_STATUS_SC = ProcessStatus.Complete;
                    }
                    else if (order.TOTAL_PREALLOCATED_QTY == 0)
                    {
                        order.PREALLOCATED_STATUS_SC = ProcessStatus.New;
                    }
                    else
                    {

                        order.PREALLOCATED_STATUS_SC = ProcessStatus.Processing;
                    }
                    #endregion

                    #region 修改校验数量,发货数量,备货数量
                    order.TOTAL_REVIEWED_QTY = details.Sum(s => s.REVIEWED_QTY);
                    order.TOTAL_SHIPPED_QTY = details.Sum(s => s.SHIPPED_QTY);
                    order.TOTAL_STOCKUP_QTY = details.Sum(s => s.STOCKUP_QTY);

                    // Full stockup needs a positive total equal to the ordered total. A total
                    // above the ordered quantity matches no branch and keeps the previous stockup
                    // status.
                    if (order.TOTAL_STOCKUP_QTY > 0 && order.TOTAL_STOCKUP_QTY == order.TOTAL_ORDER_QTY)
                    {
                        order.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                    }
                    else if (order.TOTAL_STOCKUP_QTY > 0 && order.TOTAL_STOCKUP_QTY < order.TOTAL_ORDER_QTY)
                    {
                        order.STOCKUP_STATUS_SC = OrderStockupStatus.PartStockup;
                    }
                    else if (order.TOTAL_STOCKUP_QTY == 0)
                    {
                        order.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                    }
                    #endregion

                    #region 修改实际发货日期
                    //实际出库日期
                    var shippedDate = sips.Max(m => m.SHIPPED_DATE);
                    // The ship date is only set on the non-forward path with something shipped.
                    // The owner setting picks the source: "2" takes the requested ship date, "3"
                    // the requested arrival date, anything else the latest shipped date. An empty
                    // or missing setting leaves the current value at this step.
                    if (!IsForward)
                    {
                        if (order.TOTAL_SHIPPED_QTY > 0)
                        {
                            var configValue = CacheMethod.GetSetting("SYS-10022", order.OWNER_ID, unity)?.VALUE;
                            if (!string.IsNullOrEmpty(configValue))
                            {
                                configValue = configValue.Trim();
                                switch (configValue)
                                {
                                    case "2":
                                        //以计划发货日期
                                        order.ACTUAL_SHIP_DATE = order.REQUEST_SHIP_DATE;
                                        break;
                                    case "3":
                                        //以需要送达的日期
                                        order.ACTUAL_SHIP_DATE = order.REQUEST_ARRIVAL_DATE;
                                        break;
                                    default:
                                        //以商品出库日期为准
                                        order.ACTUAL_SHIP_DATE = shippedDate;
                                        break;
                                }
                            }

                            // An appointed date passed by the caller overrides whatever the
                            // setting chose.
                            if (_shippingAppointDate.HasValue)
                            {
                                order.ACTUAL_SHIP_DATE = _shippingAppointDate.Value;
                            }

                            // As a last step, a null or DateTime.MinValue ship date falls back to
                            // the latest shipped date from the history rows.
                            if (!order.ACTUAL_SHIP_DATE.HasValue || (order.ACTUAL_SHIP_DATE.HasValue ? order.ACTUAL_SHIP_DATE.GetValueOrDefault() == DateTime.MinValue : false))
                            {
                                order.ACTUAL_SHIP_DATE = shippedDate;
                            }
                        }
                    }
                    // On the forward path, an order with nothing shipped has a real ship date
                    // cleared, while a MinValue date is left as it is.
                    if (IsForward && order.TOTAL_SHIPPED_QTY == 0)
                    {
                        if (order.ACTUAL_SHIP_DATE.HasValue && (order.ACTUAL_SHIP_DATE.HasValue ? order.ACTUAL_SHIP_DATE.GetValueOrDefault() != DateTime.MinValue : true))
                        {
                            order.ACTUAL_SHIP_DATE = null;
                        }
                    }
                    // The expense charge date always follows the final ship date, including when
                    // it was cleared.
                    order.EXPENSE_CHARGE_DATE = order.ACTUAL_SHIP_DATE;
                    #endregion

                    #region 修改订单状态
                    LogEx.LogInfo($"订单：{shippingorderid},计算订单状态");
                    // The first calculation uses the details already loaded above; `status` keeps
                    // this value for the checks and the process update below.
                    var status = commonFunc.GetShippingOrderStatus(order.SHIPPING_ORDER_ID, unity, details);
                    order.ORDER_STATUS_SC = status;
                    // On the non-forward path, a result equal to neither ExecStep nor ExecStep - 5
                    // is recalculated through another container built from wh. For example, with
                    // ExecStep 60 only 60 or 55 keep the first result.
                    if (!IsForward && order.ORDER_STATUS_SC != ExecStep && order.ORDER_STATUS_SC != ExecStep - 5)
                    {
                        order.ORDER_STATUS_SC = commonFunc.GetShippingOrderStatus(order.SHIPPING_ORDER_ID, UnityTool.GetUnityContainer(ref wh));
                    }
                    //如果状态计算是已拣货,则走一下逻辑
                    if (status == OrderStatus.PartPicked || status == OrderStatus.Picked)
                    {
                        if (ExecStep == OrderStatus.ShippingContainer)
                        {
                            // When options or its status is null, this writes the default value of
                            // the status type.
                            order.ORDER_STATUS_SC = (options?.OrderStatus).GetValueOrDefault();
                        }
                        else
                        {
                            // Looks up the first process-list row for this order with the "落箱"
                            // step description. Status 20 maps to PartShippingContainer and 30 to
                            // ShippingContainer, while any other status or no row keeps the
                            // computed status.
                            var shippingProcessClass = ldao
                                .GetByQuery<shipping_process_list>(n => n.ORDER_ID == shippingorderid && n.EXECUTE_OPSTEP_DESCR == "落箱", true)
                                .FirstOrDefault();
                            if (shippingProcessClass is not null)
                            {
                                if (shippingProcessClass.PROCESS_STATUS == 20)
                                {
                                    order.ORDER_STATUS_SC = OrderStatus.PartShippingContainer;
                                }
                                else if (shippingProcessClass.PROCESS_STATUS == 30)
                                {
                                    order.ORDER_STATUS_SC = OrderStatus.ShippingContainer;
                                }
                            }
                        }
                    }
                    #endregion

                    // Filling model data and checking quantities happen before the process update
                    // and commit; an exception here goes to the catch block and nothing is
                    // committed for this order.
                    AutoFillModelData(order);
                    SCM.WMS7.Service.Common.CommonMethod.CheckQty(order);
                    #endregion
                    LogEx.LogInfo($"订单：{shippingorderid},更新状态图");
                    // Receives both the status before the run and the computed status. The first
                    // failed result's ERROR_MSG, or "" when there are none, is passed as the
                    // operation log.
                    commonFunc.UpdateShippingOrderProcess(shippingorderid, order, originalStatus, status, ExecStep, unity, IsForward, messageType, operationlog: msgResfailList.Any() ? msgResfailList.First().ERROR_MSG : "");
                    // Each order is committed on its own, so orders saved earlier stay saved if a
                    // later one fails.
                    outUnitOfWork.Commit(true);
                    LogEx.LogInfo($"订单：{shippingorderid},状态更新结束");
                }
                catch (Exception ex)
                {
                    LogEx.LogError($"出库订单:{shippingorderid},状态更新错误,{JsonConvert.JsonSerializer(ex)}");
                    LogEx.LogError(ex);
                    // The event message records the order, warehouse, step, direction, message
                    // type, the appointed date (or the current time when none was given) and the
                    // serialized exception.
                    var messagestr = JsonConvert.JsonSerializer(new List<object>()
                    {
                        shippingorderid,wh?.WH_GID,ExecStep,IsForward,messageType,_shippingAppointDate == null ? DateTime.Now : _shippingAppointDate,JsonConvert.JsonSerializer(ex)
                    });
                    // The event log is written in a scoped task using the user and session
                    // captured before the loop.
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("Outbound_000246"), messagestr, loginUser, userssid,
                            null, null, null, shippingorderid);
                    });
                    // Messages are appended without a separator, so two failures read as one
                    // run-on string.
                    resultInfo += ex.Message;
                }
            }
            // An empty result means every order was either updated or skipped as cancelled or
            // closed.
            return resultInfo;
        }
    }
}
