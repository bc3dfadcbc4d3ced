/*
 * Confirms picking for a comma-separated batch of shipping order IDs and reports every outcome as
 * a SyncResult row, with IS_OK "N" marking a failure. Each ID is first locked; locked orders are
 * loaded and screened by wave state, order status, cancel flag and a status check. The allocated
 * pick rows of the orders that pass go through the interception manager order by order, then are
 * grouped by SKU and saved through MultiTaskFactory. Order status, operation tracking and the
 * commit follow, then equipment update, waybill numbers and messages. Any exception not caught per
 * order ends the batch with one failure keyed by the whole input string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 确认拣货
        /// </summary>
        /// <param name="shippingorderids">出单ID</param>
        /// <param name="wh">wh</param>
        /// <returns>List<SCM.WMS7.DTO.Other.SyncResult></returns>
        public List<SyncResult> AutoPick(string shippingorderids, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> scRe = new List<SyncResult>();
            // Empty entries are dropped, so "A,,B," yields A and B; repeated IDs are kept and each
            // is locked in turn.
            List<string> strList = shippingorderids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // wh is passed by reference, so the container lookup may replace it, and every later
            // call that takes wh gets that value.
            var workContext = UnityTool.GetUnityContainer(ref wh);
            var shippingOrderRepository = workContext.Resolve<CrudRepository<shipping_order>>();
            var shippingOrderDetailRepository = workContext.Resolve<CrudRepository<shipping_order_detail>>();
            var pickRepository = workContext.Resolve<CrudRepository<shipping_pick_detail>>();
            var partnerRepository = workContext.Resolve<CrudRepository<shipping_trade_partner>>();
            var waveRepository = workContext.Resolve<CrudRepository<wave>>();
            var outboundCommonMethod = workContext.Resolve<OutboundCommonMethod>();
            var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
            var fistProcess = workContext.Resolve<OutboundFunction>();

            var iOutboundInterceptionManager = workContext.Resolve<IOrderInterceptionManager>();
            var iOutboundProcessDataProvide = workContext.Resolve<IOutboundProcessDataProvide>();

            // The manager must be initialised for the outbound module and given the data provider
            // before Intercept is called below, because the provider is how each order's pick rows
            // reach it.
            iOutboundInterceptionManager.Init(Module.Outbound);
            iOutboundInterceptionManager.SetProvide(iOutboundProcessDataProvide);

            try
            {
                LogEx.LogInfo(C.R("确认拣货:初始化拣货数据"));
                var processOrderIds = new List<string>();

                // The lock manager lives until the end of this block, so the locks cover
                // everything through sending messages.
                using (var lockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AutoPick"))
                {
                    lockManagerProxy.SetWhId(CommonMethod.GetWhGid(workContext));
                    // 30 * 1000 * 60 evaluates to 1,800,000.
                    lockManagerProxy.SetExpireTime(30 * 1000 * 60);

                    foreach (var strItem in strList)
                    {
                        // Init binds the proxy to one order ID before Lock; a Lock that throws
                        // records a failure for that ID, and only IDs that locked go on.
                        lockManagerProxy.Init(strItem);

                        try
                        {
                            lockManagerProxy.Lock();
                            processOrderIds.Add(strItem);
                        }
                        catch (Exception ex)
                        {
                            scRe.Add(new SyncResult { IS_OK = "N", DATA_ID = strItem, ERROR_MSG = ex.Message });
                        }
                    }

                    // When no ID could be locked, only the lock failures are returned and nothing
                    // is loaded.
                    if (processOrderIds.Count == 0)
                        return scRe;

                    var orderList = new List<string>();

                    // IDs that match no stored order produce no result row at all.
                    List<shipping_order> shippingOrders = shippingOrderRepository.GetByQuery(q => processOrderIds.Contains(q.SHIPPING_ORDER_ID));

                    LogEx.LogInfo(C.R("确认拣货:循环拣货数据" + string.Join("|", processOrderIds)));

                    foreach (var so in shippingOrders)
                    {
                        LogEx.LogInfo(C.R("确认拣货:订单-" + so.SHIPPING_ORDER_ID + "-验证波次拣货"));

                        var wave = waveRepository.GetByID(so.WAVE_ID);

                        // An order with no wave, or whose wave is not closed, passes; this failure
                        // is keyed by the wave ID rather than the order ID.
                        if (wave != null && wave.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                        {
                            scRe.Add(new SyncResult() { WH_ID = string.Empty, DATA_ID = wave.WAVE_ID, DATA_LINE_ID = string.Empty, IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000133") });
                            continue;
                        }
                        if (so.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled.ToString()) || so.ORDER_STATUS_SC.Equals(CommonStatus.Closed.ToString()))
                        {
                            scRe.Add(new SyncResult { WH_ID = string.Empty, DATA_ID = so.SHIPPING_ORDER_ID, DATA_LINE_ID = string.Empty, IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000150") });
                            continue;
                        }

                        if (so.IS_CANCEL == "Y")
                        {
                            scRe.Add(new SyncResult { WH_ID = string.Empty, DATA_ID = so.SHIPPING_ORDER_ID, DATA_LINE_ID = string.Empty, IS_OK = "N", ERROR_MSG = C.R("订单已取消,不能拣货") });
                            continue;
                        }

                        try
                        {
                            LogEx.LogInfo(C.R("确认拣货:订单-" + so.SHIPPING_ORDER_ID + "-验证拣货状态"));
                            // The check reports a problem by throwing; the message becomes this
                            // order's failure and the order is skipped.
                            fistProcess.CheckShippingOrderStatus(workContext, so.SHIPPING_ORDER_ID, OrderOptionStep.Pick, false);
                        }
                        catch (Exception ex)
                        {
                            scRe.Add(new SyncResult { WH_ID = string.Empty, DATA_ID = so.SHIPPING_ORDER_ID, DATA_LINE_ID = string.Empty, IS_OK = "N", ERROR_MSG = ex.Message });
                            continue;
                        }

                        // Only orders that pass every check reach orderList, which drives saving,
                        // status, tracking, equipment, waybills and messages.
                        orderList.Add(so.SHIPPING_ORDER_ID);
                    }

                    LogEx.LogInfo(C.R("确认拣货:获取对应条件下所有的拣货信息"));

                    // A null ALLOCATED_QTY counts as 0, so rows with no allocation are never
                    // saved.
                    var pickRows = pickRepository.GetByQuery(q => orderList.Contains(q.SHIPPING_ORDER_ID) && (q.ALLOCATED_QTY ?? 0) > 0);

                    foreach (var pickList in pickRows.GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        // SetProcessData must come before Intercept for the same order, since the
                        // provider holds the rows being checked; an exception from Intercept falls
                        // to the outer catch and stops the batch.
                        iOutboundProcessDataProvide.SetProcessData(pickList.ToList());
                        iOutboundInterceptionManager.Intercept(pickList.Key);
                    }

                    LogEx.LogInfo(C.R("确认拣货:根据SKU_ID分组保存拣货信息"));

                    var skuIdList = pickRows.Select(s => s.SKU_ID).Distinct().ToList();
                    var save = new List<SaveDelegate>();
                    var pickListParm = new List<object>();

                    LogEx.LogInfo(C.R("确认拣货:循环货品分组拣货信息"));
                    foreach (var item in skuIdList)
                    {
                        var pickListNew = pickRows.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();
                        var saveDe = new SaveDelegate(SavePickInfo);
                        pickListParm.Add(pickListNew);
                        save.Add(saveDe);
                    }

                    // Each SKU group is saved as its own task, and the per-group results are
                    // added to the returned list. The login user and session ID are read inside the
                    // delegate and passed on explicitly, so each save gets them as arguments.
                    var saveRe = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_pick_detail>(pickListParm, true, 0),
                    delegate (object item, int index)
                    {
                        return SavePickInfo(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                    });

                    LogEx.LogInfo(C.R("确认拣货:" + shippingorderids + "更新订单状态"));
                    // When the save step returns nothing, the batch fails as a whole before any
                    // status update, tracking or commit.
                    if (saveRe.Count == 0)
                    {
                        scRe.Add(new SyncResult { WH_ID = string.Empty, DATA_ID = shippingorderids, DATA_LINE_ID = string.Empty, IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000151") });
                        return scRe;
                    }

                    // The save results are passed in so the status update can take them into
                    // account; a non-empty return holds the error text.
                    var errorReason = fistProcess.UpdateOrderStatus(string.Join(",", orderList.ToArray()), OrderOptionStep.Pick, false, saveRe, wh);
                    scRe.AddRange(saveRe);

                    // A failed status update is added after the save results, which are already in
                    // the list.
                    if (!string.IsNullOrEmpty(errorReason))
                        scRe.Add(new SyncResult { WH_ID = string.Empty, DATA_ID = shippingorderids, DATA_LINE_ID = string.Empty, IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + errorReason });

                    LogEx.LogInfo(C.R("确认拣货:" + shippingorderids + "添加操作追踪"));
                    foreach (var so in orderList)
                    {
                        // Tracking entries go into the shared unit of work and are stored only by
                        // the Commit that follows.
                        outboundCommonMethod.ShippingOrderOperationNew(so, string.Empty, "OutboundInfoService_000143", string.Empty,
                            "OutboundInfoService_000152", workContext, unitOfWork);
                    }
                    // Steps after this commit run once data is stored; if one throws, the outer
                    // catch reports a failure although the commit has already happened.
                    unitOfWork.Commit(true);

                    LogEx.LogInfo(C.R("确认拣货:" + shippingorderids + "更新设备状态"));
                    fistProcess.ExecuteEquipmentPick(string.Join(",", orderList.ToArray()), wh);

                    LogEx.LogInfo(C.R("确认拣货:" + shippingorderids + "获取运单号"));

                    PickBuildWayBillNO(orderList, wh);

                    // The user and session are read here and passed explicitly to the message
                    // step.
                    var loginUser = UserContext.GetLoginUser();
                    var sessionId = UserContext.GetUserSessionID();
                    LogEx.LogInfo(C.R("确认拣货:" + shippingorderids + "发送消息"));
                    // Both the full loaded list and the filtered IDs are passed, so orders that
                    // failed the checks are still available to the message step.
                    ShippingPickSendMessage(shippingOrders, orderList, wh, loginUser, sessionId);
                }
            }
            catch (Exception ex)
            {
                // Errors escaping the per-order handling, including the steps after the commit,
                // are reported against the whole input string.
                scRe.Add(new SyncResult { WH_ID = string.Empty, DATA_ID = shippingorderids, DATA_LINE_ID = string.Empty, IS_OK = "N", ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message });
            }
            // The result can mix lock failures, per-order rejections, per-SKU save results and
            // batch-level errors.
            return scRe;
        }
    }
}
