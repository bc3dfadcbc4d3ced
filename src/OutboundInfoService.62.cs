/*
 * Stocks up the shipping orders named in a comma-separated id string and returns one list of
 * SyncResult entries, where IS_OK "N" marks a failure. In whole-order mode it hands the ids to
 * ShippingOrderAppService.Stockup and reports a single outcome. Otherwise it takes a no-wait lock
 * per order and drops orders that are cancelled, closed, barred by customer strategy or rejected
 * by the status check. It runs order interception over each remaining order's open lines, then
 * runs SaveStockupInfo per SKU or BOM group through a limited thread pool and commits order by
 * order. Afterwards it updates order status, assigns undesignated stock-up tasks inside a database
 * transaction, flags partial stock-up and runs acknowledgements in the background.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Model.Entity;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Map;
using Quantum.FrameWorkCore.Security;
using Quantum.FrameWorkCore.Security.PassWord;
using Quantum.FrameWorkCore.Security.SignAndCer;
using Quantum.FrameWorkCore.Unity;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Bom;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.ApplicationService.Command.BaseData.SkusItem;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using static SCM.WMS7.Service.Common.CreateReplenishTaskService;
using static SCM.WMS7.Service.Common.ShippingOrderValidateService;
using static SCM.WMS7.Service.Common.WarehouseService;
using static SCM.WMS7.Service.Tools.UnityTool;
using SyncResult = SCM.WMS7.DTO.Other.SyncResult;
using Module = SCM.WMS7.DTO.Enum.Module;

namespace SCM.WMS7.Service;

public partial class OutboundInfoService : BaseService, IOutboundInfoService
{
    /// <summary>
    /// Per-instance summary that maps a detail to a list of details, produced by
    /// SummaryStockupShippingOrderDetails; each partial stock-up call replaces it before the
    /// per-order stock-up loop starts.
    /// </summary>
    private Dictionary<shipping_order_detail, List<shipping_order_detail>> _summaryStockupShippingOrderDetails = null;

    /// <summary>
    /// 自动备货
    /// </summary>
    /// <param name="shippingorderids">出库单</param>
    /// <param name="operationType">操作类型</param>
    /// <param name="isWholeStockup">是否整单备货</param>
    /// <returns></returns>
    public List<SyncResult> AutoStockup(string shippingorderids, WHConfigQueryDTO wh = null,
        string operationType = "SHIPPING_ORDER", bool isWholeStockup = false, StockupOptions options = null, IWmsWorkContext unityc = null)
    {
        List<SyncResult> ResList = new List<SyncResult>();
        // Whole-order mode ignores wh and unityc, and its single result carries no DATA_ID.
        if (isWholeStockup)
        {
            //整单备货暂时直接调用应用层的备货内容
            var appservice = Unity.Resolve<ShippingOrderAppService>();
            // RemoveEmptyEntries drops blanks, so "A,,B" gives two ids and an empty string gives
            // none.
            var orderids = shippingorderids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                appservice.Stockup(orderids, options);
                ResList.Add(new SyncResult { IS_OK = "Y" });
            }
            catch (BusinessException e)
            {
                // BusinessException is caught before Exception so that its message code reaches
                // the result.
                ResList.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message, ERROR_MSG_CODE = e.MesssageCode });
            }
            catch (Exception ex)
            {
                ResList.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
            }
            return ResList;
        }
        //部分备货原备货逻辑
        Quantum.Framework.IWmsWorkContext unity = null;
        if (unityc == null)
        {
            // wh is passed by ref, so the value later handed to UpdateOrderStatus is whatever this
            // call leaves in it.
            unity = UnityTool.GetUnityContainer(ref wh);
        }
        else
        {
            unity = unityc;
        }
        var shipping_orderService = unity.Resolve<CrudRepository<shipping_order>>();
        var shipping_order_detailService = unity.Resolve<CrudRepository<shipping_order_detail>>();
        var outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
        var outboundFunction = unity.Resolve<OutboundFunction>();
        var scmwms = unity.Resolve<UnitOfWork<scmwmsContext>>();
        var baseDataService = unity.Resolve<CrudRepositoryBase>();
        var orderInterceptionManager = unity.Resolve<IOrderInterceptionManager>();
        var outboundProvide = unity.Resolve<IOutboundProcessDataProvide>();

        // The manager needs its module and provider before any Intercept call, and SetProcessData
        // must precede each Intercept.
        orderInterceptionManager.Init(Module.Outbound);
        orderInterceptionManager.SetProvide(outboundProvide);

        var shippingorderlist = shippingorderids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        var processOrderIds = new List<string>();
        try
        {
            #region 加表头无读锁
            // The using block holds every acquired order lock until the whole partial flow,
            // including the early returns, has finished.
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "Stockup"))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.SetExpireTime(1800 * 1000);  //30分钟自动过期
                foreach (var item in shippingorderlist)
                {
                    // With NoWait, an order that is already locked makes Lock throw at once; that
                    // id gets a failed result and stays out of processOrderIds.
                    quantumLockManager.Init(item, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    try
                    {
                        quantumLockManager.Lock();
                        processOrderIds.Add(item);
                    }
                    catch (Exception ex)
                    {
                        ResList.Add(new SyncResult { IS_OK = "N", DATA_ID = item, ERROR_MSG = ex.Message });
                    }
                }
                // When no lock was taken, the list holds only lock failures, or nothing at all
                // when the input had no ids.
                if (processOrderIds.Count == 0)
                {
                    return ResList;
                }
                var orderlist = new List<string>();
                #endregion

                #region 循环处理出库单(订单表验证和任务创建)
                // Ids that are locked but not found in the table produce no result entry here.
                var shippingOrders = shipping_orderService.GetByQuery(q => processOrderIds.Contains(q.SHIPPING_ORDER_ID), true);

                foreach (var shippingOrder in shippingOrders)
                {
                    if (shippingOrder.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || shippingOrder.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                    {
                        ResList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingOrder.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000186") });
                        continue;
                    }
                    var shippingParnter = baseDataService.GetByID<shipping_trade_partner>(shippingOrder.SHIPPING_ORDER_ID);
                    if (!string.IsNullOrEmpty(shippingParnter.CUSTOMER_ID))
                    {
                        var customer = baseDataService.GetByID<customer>(shippingParnter.CUSTOMER_ID);
                        if (customer != null && !string.IsNullOrEmpty(customer.OUTBOUND_CELUE))
                        {
                            // This is a substring test on the strategy text, so a value such as
                            // "05,10" refuses auto stock-up.
                            if (customer.OUTBOUND_CELUE.Contains("10"))
                            {
                                ResList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingOrder.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R($"出库订单{shippingOrder.SHIPPING_ORDER_ID},【{shippingParnter.CUSTOMER_ID}】客户出库策略设置不允许自动备货") });
                                continue;
                            }
                        }
                    }
                    if (shippingOrder.IS_CANCEL == "Y")
                    {
                        ResList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingOrder.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("订单已取消,不能自动备货") });
                        continue;
                    }
                    try
                    {
                        // The check signals rejection by throwing; its message becomes the order's
                        // failed result and the order is skipped.
                        outboundFunction.CheckShippingOrderStatus(unity, shippingOrder.SHIPPING_ORDER_ID,
                            OrderOptionStep.Stockup, false, true, null, true);
                    }
                    catch (Exception ex)
                    {
                        ResList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingOrder.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                        continue;
                    }
                    // Only orders that passed every check above go on to interception and
                    // stock-up.
                    orderlist.Add(shippingOrder.SHIPPING_ORDER_ID);
                }
                var novalidStatus = new List<int>() { CommonStatus.Cancelled, CommonStatus.Closed };
                var validStatus = new List<int>() { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
                // A line qualifies when it is not cancelled or closed and is either New or
                // PartStockup, or still short; ORDER_QTY 10 with STOCKUP_QTY 4 qualifies whatever
                // its status.
                var shippingOrderDetails = shipping_order_detailService.GetByQuery(q => orderlist.Contains(q.SHIPPING_ORDER_ID) &&
                                                                                        !novalidStatus.Contains(q.ORDER_STATUS_SC) &&
                                                                                        (validStatus.Contains(q.STOCKUP_STATUS_SC.GetValueOrDefault()) || q.ORDER_QTY > q.STOCKUP_QTY), true);


                foreach (var sog in shippingOrderDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    outboundProvide.SetProcessData(sog.ToList());
                    // An exception thrown here is not caught per order; it ends the whole call
                    // through the outer catch with one failed result.
                    orderInterceptionManager.Intercept(sog.Key);
                }

                // Built over all passing orders at once, before any order is stocked up.
                _summaryStockupShippingOrderDetails = SummaryStockupShippingOrderDetails(baseDataService, orderlist, shippingOrderDetails);

                #endregion

                #region 循环处理出库单(备货)
                foreach (var oitem in orderlist)
                {

                    var orderdetail = shippingOrderDetails.Where(w => w.SHIPPING_ORDER_ID == oitem).ToList();

                    // If any line of the order has a non-blank BOM_SKU, all its lines are grouped
                    // by BOM_SKU; otherwise they are grouped by SKU_ID.
                    var groupres = GroupDetails(orderdetail, orderdetail.Any(a => !string.IsNullOrWhiteSpace(a.BOM_SKU)) ? "BOM_SKU" : "SKU_ID");
                    List<SaveDelegate> saves = new List<SaveDelegate>();
                    List<object> para = new List<object>();
                    List<IAsyncResult> asyncResults = new List<IAsyncResult>();
                    foreach (var grossing in groupres)
                    {
                        var details = grossing.ToList();
                        var save = new SaveDelegate(SaveStockupInfo);
                        para.Add(details);
                        saves.Add(save);
                    }

                    // para holds one line list per group; each list is executed through
                    // FilterResult and its results are appended.
                    var threaPool = CommonMethod.ThreadExecLimit<shipping_order_detail>(para, true);
                    ResList.AddRange(MultiTaskFactory.GetResult(threaPool, FilterResult));

                    outboundCommonMethod.ShippingOrderOperationNew(oitem, "", "OutboundInfoService_000187", "",
                        "OutboundInfoService_000188", unity, scmwms, null, null, operationType);
                    // Committing per order means earlier orders stay saved if a later order
                    // throws.
                    scmwms.Commit();
                }
                #endregion

                // Reached only when nothing was recorded, for example when every order passed its
                // checks but had no qualifying lines.
                if (ResList.Count == 0)
                {
                    ResList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000189") });
                    return ResList;
                }
                #region 出库单整体状态更新
                // Receives the full input id string, including ids that failed to lock; a
                // non-empty return is error text.
                var reStr = outboundFunction.UpdateOrderStatus(shippingorderids, OrderOptionStep.Stockup, false, ResList, wh);
                if (!string.IsNullOrEmpty(reStr))
                {
                    ResList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = $"{C.R("VAS_000273")},{C.R("VAS_000274")}:{reStr}" });
                }
                #endregion
                #region 整单指派任务

                // Reads the stock-up details of every locked order; those without DESIGNATE_BY
                // still need a task assignee.
                var shippingStockupDetails = baseDataService.GetByQuery<shipping_stockup_detail>(n => processOrderIds.Contains(n.SHIPPING_ORDER_ID), true);
                var needAssignTaskdetails = shippingStockupDetails.Where(w => string.IsNullOrEmpty(w.DESIGNATE_BY)).ToList();
                if (needAssignTaskdetails.Count > 0)
                {
                    // Turned on so the change tracker picks up edits made during assignment
                    // without explicit DetectChanges calls.
                    scmwms.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
                    // The unit-of-work commit runs inside this transaction, so assignment is saved
                    // or rolled back as a whole.
                    var transaction = scmwms.DataContext.Database.BeginTransaction();
                    try
                    {
                        AutoAssignOrderStockupTask(needAssignTaskdetails, shippingOrders, unity);
                        scmwms.Commit();
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // A rollback failure is only logged, so that the assignment error
                            // below is still reported.
                            transaction.Rollback();
                        }
                        catch (Exception e)
                        {
                            LogEx.LogDebug(e.Message);
                        }
                        var outs = JsonConvert.JsonSerializer(ex, false);
                        LogEx.LogInfo($"任务指派失败:{outs}");
                        // Reported with IS_OK "Y" and code STOCK000001, because the stock-up
                        // already committed stands and only assignment failed.
                        ResList.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = shippingorderids,
                            DATA_LINE_ID = "",
                            IS_OK = "Y",
                            ERROR_MSG = $"{C.R("OutboundInfoService_000190")}{C.R("OutboundInfoService_000191")}{ex.Message}{outs}",
                            ERROR_MSG_CODE = "STOCK000001"
                        });
                    }

                }
                // Checked only when there is no failure: ordered lines of 10 and 5 (15 in total)
                // against 12 stocked adds the partial-success notice.
                if (ResList.FirstOrDefault(f => f.IS_OK == "N") == null)
                {
                    var seToQty = shippingOrderDetails.Sum(q => q.ORDER_QTY);
                    var stkToQty = shippingStockupDetails.Sum(s => s.STOCKUP_QTY);
                    if (seToQty > stkToQty)
                    {
                        ResList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = C.R("部分备货成功") });
                    }
                }
                #endregion

                // Each order is first checked with process false, and only orders reported as
                // IsAck are processed with true on a background task.
                var ackings = orderlist.Where(n => ProcessAck(n, false).IsAck).ToList();
                if (ackings.Count > 0)
                {
                    var task = new TaskContextWithWh(unity);
                    task.RunAsync((o, context) =>
                    {
                        // RunAsync hands back the state object, so it is cast to the same
                        // List<string> that was passed in.
                        var objs = (List<string>)o;
                        objs.ForEach(f =>
                        {
                            ProcessAck(f, true);
                        });
                    }, ackings);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception not handled above ends the call with one failed result for the whole
            // id string, plus whatever was recorded before it.
            ResList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = $"{C.R("VAS_000274")}:{ex.Message}" });
        }

        return ResList;
    }

    /// <summary>
    /// The work of one line group of AutoStockup: its stock-up (SaveStockupInfo) under the current
    /// user, as OutboundInfoService.64 runs each group.
    /// </summary>
    private List<SyncResult> FilterResult(object group, int index)
    {
        // The group index is ignored; the group runs with the login user and session id read at
        // the moment it executes.
        return SaveStockupInfo(group, Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID());
    }

    /// <summary>
    /// The acknowledgement of a stocked-up order (checked with false, processed with true). Nothing in the tree
    /// shows an acknowledgement of a stock-up - no target, no message, no event code (Tools/StandardEventCode.cs,
    /// MessageTool), no table, no customer step - so no acknowledgement is due: the answer is IsAck false, and the
    /// stock-up that was committed before it stands.
    /// </summary>
    private dynamic ProcessAck(string shippingOrderId, bool process)
    {
        // Returned as an anonymous object, so callers read IsAck through dynamic binding.
        return new { IsAck = false, ShippingOrderId = shippingOrderId };
    }
}
