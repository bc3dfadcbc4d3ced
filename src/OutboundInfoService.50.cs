/*
 * Cancels the shipment of already-shipped detail history rows on one shipping order and returns
 * one SyncResult list describing what succeeded or failed. Under a lock proxy for the order, it
 * checks the order status, rejects orders flagged as synced upstream and rows that are partly or
 * fully signed, then groups the chosen rows by SKU. Each SKU group is paired with either the plain
 * or the serial-number cancel delegate and handed to MultiTaskFactory. Afterwards it writes an
 * operation log, recomputes the order status from the results, and dispatches a cancellation
 * message through ScopedTask.
 */
using SCM.WMS7.DTO;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.Common.Security;
using Quantum.FrameWorkCore.Aop.Aspects;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonClass.DTO;
using Quantum.FrameWorkCore.DbHelper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.DTO.origin;
using SCM.Contract.Common.DTO;
using SCM.Contract.TMS7.DTO;
using SCM.Contract.WMS7.DTO.Inventory;
using SCM.Contract.WMS7.DTO.Outbound;
using SCM.Contract.WMS7.DTO.Recheck;
using SCM.Contract.WMS7.DTO.Receiving.Receipt;
using SCM.Contract.WMS7.FileRelated;
using SCM.Contract.WMS7.Interface;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Inventory.Recheck;
using SCM.WMS7.DTO.Origin;
using SCM.WMS7.DTO.Origin.Client;
using SCM.WMS7.DTO.Origin.Sku;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Receiving.Receipt;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.FileRelated;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Share;
using SqlSugar;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService,IOutboundInfoService
    {
        /// <summary>
        /// 取消发货
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="lineids"></param>
        /// <param name="pickids"></param>
        /// <param name="historyids"></param>
        /// <returns></returns>
        public List<SyncResult> DetailCancelShipping(string shippingorderid, string lineids, string pickids, string historyids, WHConfigQueryDTO wh = null)
        {
            // _w is passed by ref to GetUnityContainer, so the callee may assign it; from then on
            // the value in _w, not the wh parameter, is handed to the save delegates,
            // UpdateOrderStatus and nothing else.
            var _w = wh;
            List<SyncResult> list = new List<SyncResult>();
            var cxt = UnityTool.GetUnityContainer(ref _w);
            CrudRepository<shipping_order> sRepo = cxt.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_order_detail> orderDetailRepo = cxt.Resolve<CrudRepository<shipping_order_detail>>();
            CrudRepository<shipping_pick_detail> pickDetailRepo = cxt.Resolve<CrudRepository<shipping_pick_detail>>();
            CrudRepository<shipping_detail_history> historyDetailRepo = cxt.Resolve<CrudRepository<shipping_detail_history>>();
            OutboundCommonMethod outboundCommonMethod = cxt.Resolve<OutboundCommonMethod>();
            UnitOfWork<scmwmsContext> uow = cxt.Resolve<UnitOfWork<scmwmsContext>>();
            OutboundFunction outboundFunction = cxt.Resolve<OutboundFunction>();

            // The user and session id are read once here and passed explicitly to every save
            // delegate and to the background message call.
            var _user = UserContext.GetLoginUser();
            var _userssid = UserContext.GetUserSessionID();
            try
            {
                // The using block disposes the lock proxy when the block ends, including on the
                // early returns below.
                using (FunctionStatusProxyService.QuantumLockManagerProxy qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing"))
                {
                    var cacheManagerEx = cxt.Resolve<Common.CacheManagerEx>();
                    // The pick ids are split only for the begin event log; with no pick ids the
                    // log gets an empty list.
                    var taskid = !string.IsNullOrEmpty(pickids) ? pickids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>();
                    SendBeginEventLog(cxt, shippingorderid, C.R("WMS订单取消发货"), taskid);
                    // A cache entry keyed by "ShippingOrderProcessingDescr" and the order id
                    // records "CancelShipping", with the same expiry as the lock; it is written
                    // before Init and Lock are called.
                    cacheManagerEx.Set(new string[] { "ShippingOrderProcessingDescr", shippingorderid }, "CancelShipping", qlm.ExpireSecondTime);

                    // Init must receive the order id before Lock is called.
                    qlm.Init(shippingorderid);
                    qlm.Lock();

                    try
                    {
                        // A failed status check is returned as a single "N" result instead of
                        // reaching the outer catch, so no cancel work runs.
                        outboundFunction.CheckShippingOrderStatus(cxt, shippingorderid, OrderOptionStep.Shipping, true);
                    }
                    catch (Exception ex)
                    {
                        list.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                        return list;
                    }
                    //检查是否 同步过（如果是同步过 就不让显示此功能）
                    var modelCheck = sRepo.GetByID(shippingorderid);
                    // Orders whose IS_EDI_SYNC equals SerialInterceptStatus.Enable stop here with
                    // a single "N" result.
                    if (modelCheck.IS_EDI_SYNC.Equals(SerialInterceptStatus.Enable))
                    {
                        list.Add(new SyncResult { WH_ID = "", DATA_ID = modelCheck.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("数据已同步上游系统，禁止取消发货") });
                        return list;
                    }
                    //根据订单号去明细表找值
                    var historyDetailList = new List<shipping_detail_history>();
                    var serKeys = new List<string>();//序列号明细
                    // Only the first non-empty id list is used, in the order line ids, pick ids,
                    // history ids. If all three are empty the history list stays empty, no tasks
                    // are built and the "OutboundInfoService_000182" failure row is added below.
                    if (!string.IsNullOrEmpty(lineids))
                    {
                        var w = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => decimal.Parse(s)).ToList();
                        //作为条件查询
                        historyDetailList = historyDetailRepo.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid && w.Contains((decimal)q.ORDER_LINE_ID) && q.SHIPPED_QTY > 0);
                        // Only this branch fills serKeys. The pick-id and history-id branches call
                        // CheckIsSerialSku instead and leave serKeys empty, so each of their SKUs
                        // goes to SaveCancelShipping.
                        serKeys = GetIsSerialSku(cxt,historyDetailList);
                    }
                    else if (!string.IsNullOrEmpty(pickids))
                    {
                        var w = pickids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();//作为条件查询
                        historyDetailList = historyDetailRepo.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid && w.Contains(q.PICK_ID) && q.SHIPPED_QTY > 0);
                        CheckIsSerialSku(cxt,historyDetailList);
                    }
                    else if (!string.IsNullOrEmpty(historyids))
                    {
                        var w = historyids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();//作为条件查询
                        historyDetailList = historyDetailRepo.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid && w.Contains(q.SHIPPING_HISTORY_ID) && q.SHIPPED_QTY > 0);
                        CheckIsSerialSku(cxt,historyDetailList);
                    }
                    //只能取消未签收的发货明细
                    historyDetailList.ForEach(x =>
                    {
                        // The exception thrown here ends the whole call, because the outer catch
                        // receives it. None of the rows are cancelled, even those that are
                        // unsigned.
                        if (x.SIGN_STATUS == OrderSignStatus.PartSigned || x.SIGN_STATUS == OrderSignStatus.Signed)
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("发货明细:" + x.SHIPPING_HISTORY_ID + "签收状态不是未签收，不允许进行取消发货"));
                        }
                    });
                    // Each distinct SKU becomes exactly one task, so one order with two SKUs
                    // yields two delegate calls.
                    List<string> skus = historyDetailList.Select(s => s.SKU_ID).ToList().Distinct().ToList();
                    List<SaveDelegate> taskm = new List<SaveDelegate>();
                    List<object> tasks = new List<object>();
                    List<IAsyncResult> results = new List<IAsyncResult>();
                    foreach (var item in skus)
                    {
                        // SKUs found in serKeys are cancelled through SaveSerialCancelShipping,
                        // and all the other SKUs go through SaveCancelShipping.
                        if (!serKeys.Contains(item))
                        {
                            var _list = historyDetailList.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();
                            var saveDelegate = new SaveDelegate(SaveCancelShipping);
                            tasks.Add(_list);
                            taskm.Add(saveDelegate);
                        }
                        else
                        {
                            var _list = historyDetailList.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();
                            var saveDelegate = new SaveDelegate(SaveSerialCancelShipping);
                            tasks.Add(_list);
                            taskm.Add(saveDelegate);
                        }
                    }
                    // tasks and taskm are filled in step, one pair per SKU, so the list at index i
                    // is meant for the delegate at index i (the lists are not merged into
                    // batches, which would break that pairing).
                    list = MultiTaskFactory.GetResult<object, SyncResult>(tasks, (x, i) => taskm[i](x, _user, _userssid, _w));

                    // An empty result means no delegate reported anything, usually because no
                    // shipped rows matched the given ids.
                    if (list.Count == 0)
                    {
                        list.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000182") });
                    }
                    var line = historyDetailList.Select(x => x.ORDER_LINE_ID);
                    // The matched order line ids are joined with commas and followed by the
                    // literal "{1},{2}" to form the log argument.
                    ShippingOrderOperationNew(shippingorderid, "OutboundInfoService_000178", string.Join(",", line.ToArray()) + "{1},{2}", "VAS_001310,OutboundInfoService_000184", "SHIPPING_ORDER");
                    // The order status is recomputed from the collected results. A non-empty
                    // message is added to the results as a further "N" row, while the rows already
                    // collected are kept.
                    string msg = outboundFunction.UpdateOrderStatus(shippingorderid, OrderOptionStep.Shipping, true, list,wh:_w);
                    if (!string.IsNullOrEmpty(msg))
                    {
                        list.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000274") + "," + C.R("VAS_000273") + ":" + msg });
                    }

                    // The cancellation message goes out last, after the status update. The order
                    // id is split on commas, so a single id gives a one-element list.
                    ScopedTask.Run((wh2) =>
                    {
                        ShippingCancelSendMessage(shippingorderid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(), wh2, _user, _userssid);
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including the signed-row BusinessException,
                // adds one failure row after the rows already collected. The list is returned
                // rather than the exception being rethrown.
                list.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message });
            }
            return list;
        }
    }
}
