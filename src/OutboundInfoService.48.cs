/*
 * Cancels the shipping of a comma-separated batch of shipping orders and returns one SyncResult
 * list covering both rejected orders and processed stock lines. Orders with in-transit rows are
 * rejected first. Each remaining order is then locked and checked on its own, and any order that
 * fails a check is recorded and skipped. For the orders that pass, the shipped history lines are
 * grouped by SKU and reversed by parallel save tasks, split by whether the SKU is serial-tracked.
 * The order status is then updated, and the operation log, receipt-result push, container check
 * and cancel messages follow. NotityALL writes the per-order operation log.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using FunctionStatusProxyService;
using NLog;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Tools.Context;
using SCM.Contract.Message.Config;
using SCM.WMS7.DTO.BaseData;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Processes;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Consts;
using SCM.WMS7.Service.Common.Logger;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Serial;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 取消发货
        /// </summary>
        public List<SyncResult> CancelShipping(string shippingorderids, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {

            var res = new List<SyncResult>();
            // wh is passed by ref, so this call may replace it. The status update, receipt notice,
            // container check and messages below all use the value wh holds after this call.
            Quantum.Framework.IWmsWorkContext blobalWorkContext = UnityTool.GetUnityContainer(ref wh);
            var orderRespository = blobalWorkContext.Resolve<CrudRepository<shipping_order>>();
            var orderinfoRespository = blobalWorkContext.Resolve<CrudRepository<shipping_intransit>>();
            var shippingOrderPickRespository = blobalWorkContext.Resolve<CrudRepository<shipping_order_detail>>();
            var pickrespository = blobalWorkContext.Resolve<CrudRepository<shipping_pick_detail>>();
            var shippinghistoryRespository = blobalWorkContext.Resolve<CrudRepository<shipping_detail_history>>();
            var waverespository = blobalWorkContext.Resolve<CrudRepository<wave>>();
            var outboundcommon = blobalWorkContext.Resolve<OutboundCommonMethod>();
            var unitOfWork = blobalWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
            var ofn = blobalWorkContext.Resolve<OutboundFunction>();

            // Debug.WriteLine is compiled only into DEBUG builds, so these timing marks cost
            // nothing in release.
            Debug.WriteLine("#CA1 - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // User and session id are captured here and passed explicitly to the background notice
            // and the cancel messages further down.
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(); //当前用户
            var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();   
            // Empty entries are dropped, so an input like "A,,B," yields ["A","B"].
            var listKey = shippingorderids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var orderlist = new List<string>();
            var rejected = new List<SyncResult>();
            try
            {

                // An order with any shipping_intransit row cannot be cancelled. It gets one
                // rejection per distinct order id and is removed from the ids handled below,
                // without ever being locked.
                var pickIntransits = orderinfoRespository.GetByQuery(q => listKey.Contains(q.SHIPPING_ORDER_ID)).ToList();
                var pickIntransitScs = pickIntransits.Select(s => s.SHIPPING_ORDER_ID).ToList().Distinct().ToList();
                foreach (var temp in pickIntransitScs)
                {
                    res.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = temp,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = string.Format("{0}," + C.R("OutboundInfoService_000180"), temp)
                    });
                    listKey.Remove(temp);
                }
                var orderidstring = string.Empty;
                // When every id was rejected as in transit, nothing below runs and the result
                // holds only those rejections.
                if (listKey.Count > 0)
                {
                    Debug.WriteLine("#CA2 - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    // A single lock manager is created in NoWait mode and re-initialised per order
                    // inside the loop. Disposing it at the end of the using block closes the whole
                    // main flow.
                    using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
                    {
                        var proxy = blobalWorkContext.Resolve<CacheManagerEx>();

                        // The orders are fetched once for all remaining ids. Each one is then
                        // matched by id inside the loop.
                        var list = orderRespository.GetByQuery(q => listKey.Contains(q.SHIPPING_ORDER_ID));

                        // 按照订单遍历，检查状态校验是否可取消
                        foreach (var orderId in listKey)
                        {
                            SendBeginEventLog(blobalWorkContext, orderId, C.R("WMS订单取消发货"));
                            // The cache entry keyed by ("ShippingOrderProcessingDescr", orderId)
                            // is written with the value "CancelShipping" before locking, and it
                            // expires with the lock's ExpireSecondTime.
                            proxy.Set(new string[] { "ShippingOrderProcessingDescr", orderId }, "CancelShipping", quantumLockManager.ExpireSecondTime);
                            quantumLockManager.Init(orderId, null, QuantumLockManagerProxy.LockCondition.NoWait);
                            // Any exception from locking or from the checks is caught at the
                            // bottom of this try and recorded against this order id. The loop then
                            // continues with the next order.
                            try
                            {
                                quantumLockManager.Lock();
                                var order = list.FirstOrDefault(f => f.SHIPPING_ORDER_ID == orderId);
                                if (order != null)
                                {
                                    // The order is reloaded after the lock is taken, so the status
                                    // checks below read current values rather than the state from
                                    // the earlier query.
                                    orderRespository.Reload(order);
                                    var now = waverespository.GetByID(order.WAVE_ID);
                                    // A closed wave rejects the order, but the rejection's DATA_ID
                                    // is the wave id, not the order id.
                                    if (now != null && now.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                                    {
                                        res.Add(new SyncResult
                                        {
                                            WH_ID = "",
                                            DATA_ID = now.WAVE_ID,
                                            DATA_LINE_ID = "",
                                            IS_OK = "N",
                                            ERROR_MSG = C.R("OutboundInfoService_000133")
                                        });
                                        continue;
                                    }
                                    if (order.ORDER_STATUS_SC == CommonStatus.Cancelled || order.ORDER_STATUS_SC == CommonStatus.Closed)
                                    {
                                        res.Add(new SyncResult
                                        {
                                            WH_ID = "",
                                            DATA_ID = order.SHIPPING_ORDER_ID,
                                            DATA_LINE_ID = "",
                                            IS_OK = "N",
                                            ERROR_MSG = C.R("OutboundInfoService_000181")
                                        });
                                        continue;
                                    }
                                    // An order already synced upstream (IS_EDI_SYNC equal to
                                    // SerialInterceptStatus.Enable) is rejected.
                                    if (order.IS_EDI_SYNC.Equals(SerialInterceptStatus.Enable))
                                    {
                                        res.Add(new SyncResult
                                        {
                                            WH_ID = "",
                                            DATA_ID = order.SHIPPING_ORDER_ID,
                                            DATA_LINE_ID = "",
                                            IS_OK = "N",
                                            ERROR_MSG = C.R("数据已同步上游系统，禁止取消发货")
                                        });
                                        continue;
                                    }

                                    try
                                    {
                                        // Any exception raised by this status check becomes the
                                        // rejection message for the order, and the order is
                                        // skipped.
                                        ofn.CheckShippingOrderStatus(blobalWorkContext, order.SHIPPING_ORDER_ID, OrderOptionStep.Shipping, true, true);
                                    }
                                    catch (Exception orderEx)
                                    {
                                        res.Add(new SyncResult
                                        {
                                            WH_ID = "",
                                            DATA_ID = order.SHIPPING_ORDER_ID,
                                            DATA_LINE_ID = "",
                                            IS_OK = "N",
                                            ERROR_MSG = orderEx.Message
                                        });
                                        continue;
                                    }

                                    // 记录所有可取消发货的订单
                                    orderlist.Add(order.SHIPPING_ORDER_ID);
                                    // Builds the id list for UpdateOrderStatus with a trailing
                                    // comma, for example "SO1,SO2,". The comma is trimmed at the
                                    // update.
                                    orderidstring += order.SHIPPING_ORDER_ID + ",";

                                }
                                else
                                {
                                    res.Add(new SyncResult
                                    {
                                        IS_OK = "N",
                                        DATA_ID = orderId,
                                        ERROR_MSG = C.R("SHIPPING_ORDER") + C.R("NO_DATA")
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                res.Add(new SyncResult { IS_OK = "N", DATA_ID = orderId, ERROR_MSG = ex.Message });
                            }
                        }

                        // 没有可取消发货的订单，直接返回
                        if (!orderlist.Any())
                        {
                            // Returning here keeps the earlier rejections, because rejected is
                            // still empty at this point.
                            return res;
                        }

                        #region 主业务流程
                        // 货品层数据确认
                        if (orderlist.Count > 0)
                        {
                            // Only history lines that actually shipped a quantity (SHIPPED_QTY >
                            // 0) are reversed.
                            var details = shippinghistoryRespository.GetByQuery(q => orderlist.Contains(q.SHIPPING_ORDER_ID) && q.SHIPPED_QTY > (int)0).ToList();
                            // A single signed or part-signed line throws out of the lock block to
                            // the outer catch. No order of the batch is then cancelled, and the
                            // result gets one failure entry keyed by the whole input string.
                            details.ForEach(x =>
                            {
                                if (x.SIGN_STATUS == OrderSignStatus.PartSigned || x.SIGN_STATUS == OrderSignStatus.Signed)
                                {
                                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R($"发货明细:{x.SHIPPING_HISTORY_ID}签收状态不是未签收，不允许进行取消发货"));
                                }
                            });

                            var isSnSkuIdList = GetIsSerialSku(blobalWorkContext, details);
                            var skuIdList = details.Select(s => s.SKU_ID).ToList().Distinct().ToList();

                            List<SaveDelegate> delist = new List<SaveDelegate>();
                            List<object> dellist = new List<object>();
                            List<IAsyncResult> asyncResults = new List<IAsyncResult>();
                            foreach (var item in skuIdList)
                            {
                                if (!isSnSkuIdList.Contains(item))
                                {
                                    // Lines are grouped per SKU and ordered descending by the
                                    // string concatenation of order id and line id, e.g. "SO1"+"2"
                                    // gives "SO12". Serial-tracked SKUs are paired with
                                    // SaveSerialCancelShipping and the others with
                                    // SaveCancelShipping.
                                    var temptfir = details.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID).ToList();

                                    SaveDelegate a1 = new SaveDelegate(SaveCancelShipping);
                                    dellist.Add(temptfir);
                                    delist.Add(a1);
                                }
                                else
                                {
                                    var temptfir = details.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID).ToList();

                                    SaveDelegate a1 = new SaveDelegate(SaveSerialCancelShipping);
                                    dellist.Add(temptfir);
                                    delist.Add(a1);
                                }
                            }

                            // From here the result list holds only what the per-SKU save tasks
                            // return. The rejection entries gathered above are kept aside and
                            // added back to the returned results.
                            rejected = res;
                            res = new List<SyncResult>();
                            // Each per-SKU group in dellist runs through
                            // CommonMethod.ThreadExecLimit. Each task's result is cast to a
                            // SyncResult sequence and collected into res.
                            res = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_detail_history>(dellist, true), (cur, index) =>
                            {
                                return (IEnumerable<SyncResult>)cur;
                            });

                            // One inventory-change message of type "ShippingCancel" is sent for
                            // all SKUs touched, carrying the reversed history lines.
                            CommonMethod.SendInvChangeMessage(skuIdList, "ShippingCancel", details.Select(d => (object)d).ToList());
                        }
                        #endregion
                    }

                    // When the save tasks returned no results, one failure entry is added and the
                    // method returns early. The order status update and all notifications are
                    // skipped.
                    if (res.Count == 0)
                    {
                        res.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = shippingorderids,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000182")
                        });
                        return rejected.Concat(res).ToList();
                    }

                    #region 更新orderstatus表
                    // The trailing comma is removed, e.g. "SO1,SO2," becomes "SO1,SO2". The task
                    // results in res are passed along, and a non-empty return string is reported
                    // as one extra failure entry.
                    var abc = ofn.UpdateOrderStatus(orderidstring.Substring(0, orderidstring.Length - 1), OrderOptionStep.Shipping, true, res, wh);
                    if (!string.IsNullOrEmpty(abc))
                    {
                        res.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + abc });
                    }
                    #endregion

                    //通知改变的订单
                    NotityALL(orderlist, C.R("OutboundInfoService_000183"), "SHIPPING_ORDER", true, true);

                    // The receipt-result notice uses the CANCELDELIVERY request type and the
                    // warehouse STORE_ID as seller unit code. It is built inside ScopedTask.Run
                    // and handed to BackgroundWorkBase.CreateNewTask for the push.
                    ScopedTask.Run(_ =>
                    {
                        #region 收货接口出库单推送状态
                        var ReceiptResult = new SCM.WMS7.Service.Outbound.ReceiptResultNotice();
                        ReceiptResult.SellerUnitCode = wh.STORE_ID;
                        ReceiptResult.ReqType = ReceiptNoticeEnum.ReceiptResultNoticeEnum.CANCELDELIVERY.ToString();
                        var ReceiptResultData = ReceiptResult.CreateOutboundDataToAS(wh, user, userssid, null, orderlist);
                        //生成任务进行推送ERP回传出库单状态
                        SCM.WMS7.Service.Tools.BackgroundWorkBase.CreateNewTask<object>(ReceiptResultData, false);
                        #endregion
                    });
                    // The container status check runs only when system setting SYS-10068 is off.
                    if (!Common.Cache.CacheSysSetting.IsSettingSwitchOn(blobalWorkContext, "SYS-10068", null, false))
                    {
                        ofn.CheckUpdateContainerStatus(orderlist, user.UserID, wh);
                    }
                    ShippingCancelSendMessage(orderlist, wh, user, userssid);
                }
            }
            catch (Exception ex)
            {
                // This catches failures outside the per-order try, such as the sign-status check,
                // the save tasks, the status update or the notifications. Each adds one failure
                // entry keyed by the whole input string.
                res.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message });
            }
            // Rejections gathered before the save tasks come first, followed by the task results
            // and any later failure entries.
            return rejected.Concat(res).ToList();
        }

        /// <summary>
        /// Records the change of the given orders (通知改变的订单) as their operation log, as the siblings of the
        /// same signature do (LoadOrderService.OperationLog, WaveStockupService.OperationLog): one operation row per
        /// order of the table's type (tableName) with the message, marked failed unless isSuccess, saved at once
        /// with isCommit. A logging failure never fails the cancel.
        /// </summary>
        private void NotityALL(List<string> orderIds, string message, string tableName, bool isCommit, bool isSuccess)
        {
            try
            {
                // The operation service is resolved from _unity rather than from the work context
                // used by CancelShipping.
                var service = _unity.Resolve<SCM.WMS7.Service.IService.IShippingOperationService>();
                // A success passes an empty failure code, while a failure passes
                // "BaseInfoService_000216". The operation code "Outbound_000488" and the warehouse
                // id from _unity are fixed for every row.
                service.AddOperationInfoNew(orderIds, isSuccess ? string.Empty : "BaseInfoService_000216", "Outbound_000488", string.Empty, message, tableName, CommonMethod.GetWhGid(_unity));
                // InsertOperation always runs, but the rows are persisted here only when isCommit
                // is set.
                service.InsertOperation();
                if (isCommit)
                {
                    service.Save();
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged at debug level with its message only.
                Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
            }
        }
    }
}
