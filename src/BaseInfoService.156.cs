/*
 * Ships a list of order ids one order at a time and returns a SyncResult for each. The order ids
 * are checked against a configured limit, then each is locked. The data for the locked orders is
 * loaded into shared lists and a cache, and the ids are reordered into groups balanced by detail
 * count. Each order is then handed to the multi-data handler, which runs the per-order shipping
 * service. After that come wave status updates, a commit, in-transit records and an async event
 * log, and the lock proxy is disposed in a finally block.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.InternalModel.Common;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Setting;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BaseInfo;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.MultiDataHandler;
using SCM.WMS7.Service.Common.NextNumGen;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
    public List<SyncResult> ShippingAccordingWithOrder(List<string> orderIds)
    {
            // The upper bound comes from GetSubModuleThreadsCount under the key
            // "MaxProcessOrderCount", with 1000 passed as the fallback argument.
            int processOrderCount =  CommonMethod.GetSubModuleThreadsCount(unity, "MaxProcessOrderCount",1000);
            // A null list, an empty list or one longer than the limit skips all work and falls to
            // the else branch, which returns a single failure with no DATA_ID.
            if (orderIds != null && orderIds.Count > 0 && orderIds.Count <= processOrderCount)
            {
                List<SyncResult> rtnMsg = new List<SyncResult>();
                // Only ids whose Lock call succeeded go in here, and from the check below onward
                // the method works only on these ids.
                List<string> lockedOrderIds = new List<string>();
                //订单加上限制
                FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping");
                try
                {
                    quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(unity));
                    // 1000 * 60 * 60 gives 3,600,000. The warehouse id and expiry are set once,
                    // before the loop calls Init for each order.
                    quantumLockManagerProxy.SetExpireTime(1000 * 60 * 60);
                    foreach (var orderId in orderIds)
                    {
                        quantumLockManagerProxy.Init(orderId);
                        try
                        {
                            // A failing Lock does not abort the batch: that order gets an "N"
                            // result carrying the exception message, and the loop moves on to the
                            // next id.
                            quantumLockManagerProxy.Lock();
                            lockedOrderIds.Add(orderId);
                        }
                        catch (Exception ex)
                        {
                            rtnMsg.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA_ID = orderId,
                                ERROR_MSG = ex.Message
                            });
                        }
                    }


                    // If every lock failed there is nothing to ship, so only the lock failures are
                    // returned; the finally block still runs.
                    if (lockedOrderIds.Count == 0)
                    {
                        return rtnMsg;
                    }
                    orderIds = lockedOrderIds;

                    OutboundFunction _outboundFunction = unity.Resolve<OutboundFunction>();
                    // This runs on the locked ids before any data is prepared, under the same
                    // "Shipping" function key used for the lock.
                    _outboundFunction.InterceptOrderByCancelOrderRecord(unity, orderIds, "Shipping", true);


                    IMultiDataHandler multiDataHandler = new MultiThreadMultiDataHandler(unity);
                    int mulitThreadCount = CommonMethod.GetSubModuleThreadsCount(unity, nameof(IShippingPickService.ShippingAccordingWithOrder), 5);
                    multiDataHandler.SetThreadCount(mulitThreadCount);
                    List<shipping_order> shippingOrders = new List<shipping_order>();
                    List<shipping_order_detail> shippingOrderDetails = new List<shipping_order_detail>();
                    List<shipping_pick_detail> shippingPickDetails = new List<shipping_pick_detail>();
                    List<shipping_process> shippingProcess = new List<shipping_process>();
                    List<shipping_process_list> shippingProcessLists = new List<shipping_process_list>();
                    List<shipping_trade_partner> shippingTradePartners = new List<shipping_trade_partner>();
                    List<shipping_transport> shippingTransports = new List<shipping_transport>();
                    List<shipping_udf> shippingUdfs = new List<shipping_udf>();
                    List<lot_attribute> lotAttributes = new List<lot_attribute>();
                    OutboundDataPrepare outboundDataPrepare =unity.Resolve<OutboundDataPrepare>();
                    CacheShippingOrderRelatedData cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
                    if (multiDataHandler.IsMulitThread)
                    {
                        // In multi-thread mode the preparer is told not to prepare inventory
                        // transaction ids; instead a block of ids is drawn up front further down
                        // and shared through a concurrent queue.
                        outboundDataPrepare.IsPrepareInvTranId = false;

                    }


                    outboundDataPrepare.SetPickStatus(OrderStatus.Picked);
                    // The lists are passed in empty and read afterwards (pick details for the id
                    // count, order details for grouping, orders for waves), so the rest of the
                    // method relies on Init and InitData having filled them.
                    outboundDataPrepare.Init(orderIds, shippingOrders, shippingProcess, shippingProcessLists, shippingTradePartners,
                        shippingTransports, shippingUdfs, shippingPickDetails, null, null, null, lotAttributes, shippingOrderDetails);
                    cacheShippingOrderRelatedData.InitData(shippingOrders, shippingProcess, shippingProcessLists, shippingTradePartners,
                        shippingTransports, shippingUdfs, shippingOrderDetails, shippingPickDetails, lotAttributes);

                    ConcurrentQueue<string> invIds = null;
                    if (multiDataHandler.IsMulitThread)
                    {
                        NextNumGenProvide nextNumGen = unity.Resolve<NextNumGenProvide>();
                        // One INV_TRANS number is requested per pick detail in Picked status. The
                        // ConcurrentQueue lets parallel workers dequeue them without sharing a
                        // generator.
                        invIds = new ConcurrentQueue<string>(nextNumGen.GetNextNum(NextNumGenService.INV_TRANS, shippingPickDetails.Where(n => n.ORDER_STATUS_SC == OrderStatus.Picked).Count()));
                    }

                    // Details are grouped by order id, so an order with no loaded detail has no
                    // key here.
                    var batchOrders = shippingOrderDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
                    List<string> lastOrderIds = null;
                    if (batchOrders.Count != orderIds.Count)
                    {
                        // Locked orders missing from the grouping are kept apart and reported
                        // later as failures with message VAS_000007; they are not passed to the
                        // handler.
                        lastOrderIds = orderIds.Except(batchOrders.Select(n => n.Key)).ToList();
                    }
                    // The orders are interleaved only when there are several groups and more
                    // orders than groups; otherwise the dictionary's key order is used as is.
                    if (multiDataHandler.GroupCount > 1 && batchOrders.Count > multiDataHandler.GroupCount)
                    {
                        ///按照批次计算
                        List<string> sameBatchOrderIds = new List<string>();
                        List<string> sortCountByOrderIds = batchOrders.OrderBy(n => n.Value.Count).Select(n => n.Key).ToList();
                        int totalOrderCount = sortCountByOrderIds.Count;
                        // Despite its name, groupCount is the number of orders per group, and left
                        // is the remainder that does not divide evenly.
                        int groupCount = totalOrderCount / multiDataHandler.GroupCount;
                        var left = totalOrderCount % multiDataHandler.GroupCount;
                        Queue<string> prefixOrderIds = new Queue<string>();
                        if (left > 0)
                        {
                            for (int i = 0; i < left; i++)
                            {
                                // The remainder is taken from the end of the ascending sort, so
                                // these are the orders with the most details; one is appended to
                                // each of the first left groups.
                                prefixOrderIds.Enqueue(sortCountByOrderIds[totalOrderCount - left + i]);
                            }
                        }

                        for (int i = 0; i < multiDataHandler.GroupCount; i++)
                        {
                            for (int j = 0; j < groupCount; j++)
                            {
                                // Example: 7 orders s0..s6 sorted by detail count with GroupCount
                                // 3 gives groupCount 2, left 1 and prefix [s6]. The result is
                                // [s0,s3,s6, s1,s4, s2,s5]. Indexes i + j*GroupCount cover
                                // 0..totalOrderCount-left-1 exactly once, so every order is placed
                                // once.
                                sameBatchOrderIds.Add(sortCountByOrderIds[i + j * multiDataHandler.GroupCount]);
                            }

                            if (prefixOrderIds.Count > 0)
                            {
                                sameBatchOrderIds.Add(prefixOrderIds.Dequeue());
                            }
                        }

                        orderIds = sameBatchOrderIds;
                    }
                    else
                    {
                        orderIds = batchOrders.Select(n => n.Key).ToList();
                    }



                    // The handler takes a per-order action and a batch-preparation action and
                    // returns the results that are later extended and returned.
                    var rtId=multiDataHandler.Handler(orderIds, orderId =>
                    {
                        CacheShippingOrderRelatedData cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
                        // Register scopes the resolved cache to this order before it is given to
                        // the pick service.
                        cacheShippingOrderRelatedData.Register(orderId);
                        IShippingPickService shippingPickService = unity.Resolve<IShippingPickService>();
                        shippingPickService.SetRelatedData(cacheShippingOrderRelatedData);
                        if (multiDataHandler.IsMulitThread)
                        {
                            // In multi-thread mode the owner data already loaded by the outer
                            // preparer and the shared id queue are passed in.
                            shippingPickService.SetOwnerData(outboundDataPrepare.OwnerData);
                            shippingPickService.SetOrderInvIds(invIds);
                        }
                        // 放置此处，使得个别失败的订单不会导致整个按单发货失败
                        LogEx.LogInfo("按单发货[" + orderId + "]开始执行");
                        shippingPickService.ShippingAccordingWithOrder(orderId);
                        LogEx.LogInfo("按单发货[" + orderId + "]执行结束");
                        // SendMessage runs after each order's shipping call, inside the per-order
                        // action.
                        SendMessage(unity);
                    }, batchOrderIds =>
                    {
                        CacheShippingOrderRelatedData cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
                        OutboundDataPrepare outboundDataPrepare = unity.Resolve<OutboundDataPrepare>();
                        // When the resolved preparer reports it is already prepared, the batch
                        // action loads nothing.
                        if (outboundDataPrepare.IsPrepared)
                        {
                            return;
                        }

                        List<shipping_order> shippingOrders = new List<shipping_order>();
                        List<shipping_order_detail> shippingOrderDetails = new List<shipping_order_detail>();
                        List<shipping_pick_detail> shippingPickDetails = new List<shipping_pick_detail>();
                        List<shipping_process> shippingProcess = new List<shipping_process>();
                        List<shipping_process_list> shippingProcessLists = new List<shipping_process_list>();
                        List<shipping_trade_partner> shippingTradePartners = new List<shipping_trade_partner>();
                        List<shipping_transport> shippingTransports = new List<shipping_transport>();
                        List<shipping_udf> shippingUdfs = new List<shipping_udf>();
                        List<lot_attribute> lotAttributes = new List<lot_attribute>();
                        outboundDataPrepare.SetPickStatus(OrderStatus.Picked);
                        // Unlike the outer load, this call loads only the ids of the batch it was
                        // given, into fresh lists.
                        outboundDataPrepare.Init(batchOrderIds, shippingOrders, shippingProcess, shippingProcessLists, shippingTradePartners,
                            shippingTransports, shippingUdfs, shippingPickDetails, null, null, null, lotAttributes, shippingOrderDetails);
                        cacheShippingOrderRelatedData.InitData(shippingOrders, shippingProcess, shippingProcessLists, shippingTradePartners,
                            shippingTransports, shippingUdfs, shippingOrderDetails, shippingPickDetails, lotAttributes);
                    });
                    if (lastOrderIds!=null)
                    {
                            // The orders that had no details are added as failures to the
                            // handler's results.
                            rtId.AddRange(lastOrderIds.Select(n => new SyncResult()
                            {
                                IS_OK = "N",
                                ERROR_MSG =C.R("VAS_000007"),
                                DATA_ID = n
                            }));
                    }
                    // Wave updates, in-transit creation and the event log run only when at least
                    // one order returned "Y".
                    if(rtId.Any(n => n.IS_OK == "Y"))
                    {
                        // The waves come from the outer shippingOrders list, so they may include
                        // orders that failed; each wave is updated once, through its first order's
                        // id.
                        var waveIds = shippingOrders.Where(n => !String.IsNullOrEmpty(n.WAVE_ID)).GroupBy(n => n.WAVE_ID);
                        OutboundCommonMethod outboundCommonMethod = new OutboundCommonMethod(unity);
                        try
                        {
                            foreach (var waveId in waveIds)
                            {
                                outboundCommonMethod.UpdateWaveStatus(waveId.First().SHIPPING_ORDER_ID, "", null, null, true);
                            }

                            // An exception in the wave update or commit is logged and not
                            // rethrown, so it does not change any order's result.
                            _unitofWork.Commit(true);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(C.R("WebApiService_000361:") + ex.Message);
                        }
                        // In-transit records are created only for the ids with "Y" results.
                        unity.Resolve<IShippingService>().CreateShippingIntransit(rtId.Where(w => w.IS_OK == "Y").Select(s => s.DATA_ID).ToList());
                        new TaskContextWithWh(unity).RunAsync(taskUnity => {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        });
                    }
                    // Lock failures are appended after the handler results and the no-detail
                    // failures.
                    rtId.AddRange(rtnMsg);
                    // At this point orderIds holds the reordered ids that had details, not the
                    // original input.
                    _outboundFunction.CancelFlagOrderSendPersonalMessage(unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_order>(s => orderIds.Contains(s.SHIPPING_ORDER_ID)));
                    return rtId;
                }
                finally
                {
                    // Dispose sits in finally, so it runs on the early return, on success and when
                    // an exception escapes.
                    quantumLockManagerProxy.Dispose();
                }
            }
            else
            {
                // This failure has no DATA_ID because it covers the whole request, not one order.
                return new List<SyncResult>
        {
          new SyncResult()
          {
            IS_OK = "N",
            ERROR_MSG = C.R("SHIPPING_ORDER_ID") + C.R("WebApiService_000360")
          }
        };
            }
        }
    }
}
