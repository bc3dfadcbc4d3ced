// ReSharper disable RedundantUsingDirective
using System;

using System.Linq.Expressions;

using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.Linq;



using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.RabbitMqEx;
using Quantum.FrameWorkCore.RedisEx;
using Quantum.FrameWorkCore.ExceptionEx;

using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Log;
using SCM.WMS7.DTO.Request.Inbound;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OrderStatusProcessor;

using Quantum.Framework;

using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 应用服务类:出库单相关
    /// </summary>
    public partial class ShippingOrderAppService : IAppService
    {
        /// <summary>
        /// 批处理方法
        /// </summary>
        protected object BatchProcess<T>(string shippingOrderId, List<decimal> processLineIds, Func<IEnumerable<IGrouping<decimal, T>>> processGroupFunc, Action<BatchProcess<decimal>> batchProcessFillAction, Func<List<T>, decimal> batchProcessFunc, CacheManagerEx cacheManager, int expireSecondTime)
        {
            // One SyncResult is added per failed group; successful groups add nothing here and
            // only contribute to totalQty.
            var processResult = new List<SyncResult>();
            var shippingOrderCacheData = unity.Resolve<CacheOwnerInfo>();
            decimal totalQty = 0;

            // The "already running" text is built once, from whatever description is cached for
            // the order when the call begins, and is reused for every group's commit.
            var concurrentMessage = GetConcurrencyMsg(shippingOrderId, cacheManager);
            var startTime = DateTime.Now;

            // processLineIds is split into batches of at most 100 ids. Each pass of the while loop
            // fills and processes one batch until BatchProcess reports the end.
            var batchSize = 100;
            var batchProcess = new BatchProcess<decimal>(processLineIds, batchSize);
            while (!batchProcess.IsProcessEnd)
            {
                // Reset on every batch. It is set only when the time budget runs out, and it lets
                // the inner break also leave the outer loop.
                var isExpired = false;
                //完成钻当前时间批次数据填充
                batchProcessFillAction(batchProcess);

                //可设置时间如10S,20S内完成批次数据处理
                foreach (var group in processGroupFunc())
                {
                    // Each group is its own unit of work. A failure in one group rolls back only
                    // that group and is recorded, and the loop moves on to the next group.
                    try
                    {
                        //处于性能，会采用0锁的方式
                        using (var quantumLockProxy =
                            FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.
                            GetQuantumAtomicCacheManager<OrderOperationDesc>(
                                "ShippingOrderManualProcessing",
                                shippingOrderId
                            ))
                        {
                            // The operator description is read from the same cache key that
                            // OrderManualProcess writes. The check then retries once and fails the
                            // group if the manual-processing key for this order is still in use.
                            quantumLockProxy.SetWhId(CommonMethod.GetWhGid(unity));
                            quantumLockProxy.SetOperatorDescr(cacheManager.Get<string>(new[] { "ShippingOrderManualProcessingDescr", shippingOrderId }));
                            quantumLockProxy.MakesureNoUsing(FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        }

                        // Commits are blocked while batchProcessFunc runs, so its changes are
                        // saved only by the explicit Commit below, together with the concurrency
                        // message.
                        UnitOfWorkWrap.ProhibitCommit();
                        var items = group.ToList();
                        var groupTotalQty = batchProcessFunc(items);
                        AppServiceCommon.Commit(this, concurrentMessage);
                        completedProcess?.Exceute();
                        // The quantity is added only after a successful commit, so totalQty never
                        // counts a group that was rolled back.
                        totalQty += groupTotalQty;

                        //如果超时则进行下一批次获取，保证连接时间不要超时
                        if (DateTimeExtensions.IsExpiredSecond(startTime, DateTime.Now, expireSecondTime, 10))
                        {
                            isExpired = true;
                            break;
                        }
                    }
                    catch (Exception eq)
                    {
                        // Discards the pending changes of the failed group so they cannot be
                        // committed with the next group. The group key is reported as the line id.
                        UnitOfWorkWrap.Reset();
                        processResult.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = shippingOrderId,
                            DATA_LINE_ID = group.Key.ToString(),
                            ERROR_MSG = eq.Message
                        });
                    }
                }

                //执行时间超时自动结束，反馈给调用方，调用方重新调用以实现多批次处理功能
                if (isExpired)
                {
                    break;
                }
            }
            // An anonymous object is returned, so callers read processResult and totalQty by
            // member name.
            return new
            {
                processResult,
                totalQty
            };
        }

        /// <summary>
        /// 采用合并更新，减少次数，对新增的临时拆分更新
        /// </summary>
        protected bool UpdateShippingOrder(string shippingOrderId, decimal totalQty, OutboundFlowAbstratorProcessor processor)
        {
            // Any failure is logged and turned into false rather than thrown. ShippedExecute turns
            // that false into a BusinessException for the order.
            try
            {
                UnitOfWorkWrap.ProhibitCommit();
                // The processor is reset with the summed quantity and the refresh flag before
                // UpdateOrder writes the header, so the header reflects totalQty.
                processor.ResetToUpdateOrder(totalQty, _isRefreshOrder);

                processor.UpdateOrder();
                AppServiceCommon.Commit(this, () =>
                {
                });
            }
            catch (Exception eq)
            {
                LogEx.LogError("更新主单[" + shippingOrderId + "]失败:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(eq, false));
                return false;
            }
            return true;
        }

        protected static string GetConcurrencyMsg(string shippingOrderId, CacheManagerEx cacheManager)
        {
            // The cached operation description is read from the manual-processing key, with 手工操作
            // as the fallback when nothing is cached.
            return ("{0}正在执行{1},请重试").FormatWith(shippingOrderId, (cacheManager.Get<string>(new[] { "ShippingOrderManualProcessingDescr", shippingOrderId }) ?? "手工操作").R()).R();
        }

        protected void UpdateWave(shipping_order order)
        {
            // A null order gives a null wave id, which the string overload ignores.
            UpdateWave(order?.WAVE_ID);
        }

        protected void UpdateWave(IEnumerable<string> waveIds)
        {
            // Returns early when the list is null or holds only nulls. The loop still visits null
            // entries, and the string overload skips them. Duplicates are not removed, so a
            // repeated wave id is updated once per occurrence.
            if (waveIds == null || !waveIds.RemoveNull().Any()) return;
            foreach (var waveId in waveIds)
            {
                UpdateWave(waveId);
            }
        }

        protected void UpdateWave(string waveId)
        {
            // Does nothing unless _isUpdateWave is set. The lock uses NoWait, and any failure,
            // including not getting the lock, is only logged, so a wave update never fails the
            // caller.
            if (!_isUpdateWave || string.IsNullOrEmpty(waveId)) return;
            try
            {
                using (var quantumLockProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<WaveOperationDesc>("UpdateWave", waveId,
                    null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait
                    ))
                {
                    quantumLockProxy.SetWhId(CommonMethod.GetWhGid(unity));
                    quantumLockProxy.Lock();
                    unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus("", waveId, CommonMethod.GetWh(unity), unity, true);
                }
            }
            catch (Exception eq)
            {
                LogEx.LogError("更新波次[" + waveId + "]失败:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(eq, false));
            }
        }
        /// <summary>
        /// Hook that receives one order id. ShippedExecute assigns it in lock-by-order mode to load
        /// that single order's related data, excluding cancelled and closed orders.
        /// </summary>
        public Action<string> FillOrderDataFunc
        {
            get;
            set;
        }
        /// <summary>
        /// Ships each order in its own lock and unit of work. One SyncResult is returned per order,
        /// Y or N. Waves are refreshed once after all orders are done.
        /// </summary>
        public List<SyncResult> ShippedExecute(List<string> shippingOrderIds, bool isLockByOrder = false)
        {
            // Switches the unit of work to new tracking before any data is loaded for this run.
            UnitOfWorkWrap.UsingNewTracking();
            var processResult = new List<SyncResult>();


            var crudRepository = Unity.Resolve<CrudRepositoryBase>();

            var shippingProc = Unity.Resolve<ShippingProcessor>();
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            shippingProc.NewWholeShipped();

            var invalidStatus = new[]
            {
                CommonStatus.Cancelled,
                CommonStatus.Closed
            };

            // Decides whether committed entities are detached after each order. This is turned on
            // for large runs to keep the tracked set small.
            var isPagingOrder = false;
            if (isLockByOrder)
            {
                FillOrderDataFunc = shippingOrderId =>
                {
                    shippingRelatedData.Fill(new[] { shippingOrderId }, invalidStatus);
                };
                // In lock-by-order mode data is loaded per order, so only the order count matters.
                // For example, 51 orders turn paging on.
                isPagingOrder = shippingOrderIds.Count > 50;
            }
            else
            {
                var allShippingDetails = new List<shipping_order_detail>();
                // Bulk mode loads all orders at once. The first filter drops cancelled and closed
                // orders. The second filter keeps only rows of open orders that have a picked
                // quantity above zero.
                shippingRelatedData.Fill(shippingOrderIds,
                    new List<shipping_order>(),
                    new List<shipping_process>(),
                    new List<shipping_process_list>(),
                    allShippingDetails,
                    new List<shipping_trade_partner>(),
                    new List<shipping_transport>(),
                    null,
                    null,
                    null,
                    new List<shipping_pick_detail>(),
                    null,
                    n => !(invalidStatus.Contains(n.ORDER_STATUS_SC)),
                    n => n.PICKED_QTY > 0 && !(invalidStatus.Contains(n.ORDER_STATUS_SC)));

                // Bulk mode rejects the whole call when no detail rows are loaded, before any
                // order is processed.
                if (!allShippingDetails.Any())
                {
                    throw new BusinessException("没有需要处理的订单数据");
                }
                // For example, 10 orders with 250 detail rows turn paging on, because 250 is more
                // than 200.
                isPagingOrder = shippingOrderIds.Count > 50 || allShippingDetails.Count > 200;
            }

            // For this flow detail timestamps are skipped, the order header may be updated, and
            // picks are not updated through SQL.
            var options = InitOptions();
            options.IsExecuteDetailTimestamp = false;
            options.ProhibitUpdateOrder = false;
            options.IsNoUsingSqlUpdatePick = true;
            InitProcess(shippingProc, options);
            //启用实体分离，确保订单数据出库后没有任何关联
            UnitOfWorkWrap.SetDetachedCommitted(isPagingOrder);
            shippingProc.BeforeUpdateOrderFunc = () =>
            {
            };

            var waveIds = new List<string>();
            foreach (var shippingOrderId in shippingOrderIds)
            {
                // Blocks automatic commits for this order. UpdateShippingOrder then commits
                // explicitly inside the order lock.
                UnitOfWorkWrap.ProhibitCommit();
                try
                {
                    // The lock and the 自动发货 description are released in the finally block through
                    // ResetOrderProcessLockWrap, whether the order succeeds or fails.
                    OrderProcessLockWrap(shippingOrderId, "自动发货", () =>
                    {
                        shippingProc.NewReInit(shippingOrderId);
                        if (isLockByOrder)
                        {
                            shippingProc.NewProcessData();
                        }
                        else
                        {
                            // Bulk mode passes the preloaded order, details, picks and processes,
                            // with int.MaxValue as the numeric argument, instead of letting the
                            // processor load them.
                            shippingProc.NewProcessData(shippingRelatedData.GetOrder(),
                                shippingRelatedData.GetOrderDetail(),
                                shippingRelatedData.GetPick(),
                                int.MaxValue,
                                shippingRelatedData.GetAllProcess()
                                );
                        }

                        // When the check is enabled and the pick state fails it, the order is
                        // rejected with a re-allocate exception and recorded as N.
                        if (options.IsEnableMaxAllocatePickStatus && shippingProc.IsMaxAllocatePickStatusProxyValidate())
                        {
                            ShippingOrderProcessException.ThrowReAllocateException(shippingOrderId);
                        }

                        if (isLockByOrder)
                        {
                            // In lock-by-order mode the loaded order and process entities are
                            // attached to the unit of work so the header update saves them.
                            TrackingOrder(shippingRelatedData);
                        }

                        if (!UpdateShippingOrder(shippingOrderId, shippingProc.GetTotalQty(), shippingProc))
                        {
                            throw new BusinessException("更新主单[" + shippingOrderId + "]失败");
                        }
                        // Wave ids are only collected here. Each collected id is updated once,
                        // after the loop, through UpdateWave(waveIds).
                        if (shippingProc.IsUpdateWaveId(out string waveId))
                        {
                            waveIds.Add(waveId);
                        }
                        processResult.Add(new SyncResult()
                        {
                            IS_OK = "Y",
                            DATA_ID = shippingOrderId,
                            DATA_LINE_ID = null,
                            ERROR_MSG = null,
                            ShippingOrderId = shippingOrderId
                        });
                    });
                }
                catch (Exception eq)
                {
                    // A failed order gets an N result with the exception message. The loop
                    // continues with the next order.
                    processResult.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ShippingOrderId = shippingOrderId,
                        ERROR_MSG = eq.Message
                    });
                    LogEx.LogInfo("发货出错");
                    LogEx.LogError(eq);
                }
                finally
                {
                    ResetOrderProcessLockWrap();
                }
            }
            UpdateWave(waveIds);
            return processResult;
        }

        protected bool IsOrderNeedDetached(List<OrderDetailAction> processCount)
        {
            // For example, 3 orders with 40 lines each give 120 lines, which is more than 100, so
            // this returns true. 11 orders return true whatever their line counts.
            return processCount.Count > 10 || processCount.Sum(n => n.LineIds.Count) > 100;
        }

        protected List<OrderDetailAction> GetOrderDetailProcess(List<shipping_pick_detail> allPicks)
        {
            // Several picks can point to the same order line, so Distinct keeps one entry per
            // order and line pair. Each pick's ORDER_LINE_ID must be set, because Value is read
            // without a null check.
            return allPicks.Select(n => new
            {
                name = n.SHIPPING_ORDER_ID,
                Id = n.ORDER_LINE_ID
            }).Distinct().GroupBy(n => n.name).Select(n => new OrderDetailAction()
            {
                OrderId = n.Key,
                LineIds = n.Select(m => m.Id.Value).ToList()
            }).ToList();
        }
        protected List<OrderDetailAction> GetOrderDetailProcess(List<shipping_order_detail> allDetails)
        {
            // No Distinct is applied here, so a line id repeated in the input appears twice in
            // LineIds.
            return allDetails.Select(n => new
            {
                name = n.SHIPPING_ORDER_ID,
                Id = n.LINE_ID
            }).GroupBy(n => n.name).Select(n => new OrderDetailAction()
            {
                OrderId = n.Key,
                LineIds = n.Select(m => m.Id).ToList()
            }).ToList();
        }
        protected void TrackingOrder(ShippingOrderRelatedData shippingRelatedData)
        {
            // Attaches the order header, its current process and all process rows to the unit of
            // work so later commits include them.
            UnitOfWorkWrap.Tracking(shippingRelatedData.GetOrder());
            UnitOfWorkWrap.Tracking(shippingRelatedData.GetOrderProcess());
            UnitOfWorkWrap.Trackings(shippingRelatedData.GetAllProcess());
        }
        protected void TrackingOrderPacking(IShippingPackingRelatedData packingRelatedData)
        {
            // Attaches the order header and both detail collections of the packing data to the
            // unit of work.
            UnitOfWorkWrap.Tracking(packingRelatedData.GetOrder());
            UnitOfWorkWrap.Trackings(packingRelatedData.GetDetails());
            UnitOfWorkWrap.Trackings(packingRelatedData.GetDetailList());
        }

        protected void OrderManualProcess(string shippingOrderId, string processDescr, OutboundFlowAbstratorProcessor processor, Action processFunc, string skuId = null, decimal? lineId = null,
            Func<ShippingOrderOptions> initOptionsFunc = null)
        {
            //手工
            using (var quantumLockProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "ShippingOrderManualProcessing",
                shippingOrderId,
                null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes
                ))
            {
                // Lock() is called only in the line and SKU branches. When both lineId and skuId
                // are given, the line lock is taken first and then the SKU lock.
                quantumLockProxy.SetWhId(CommonMethod.GetWhGid(unity));
                if (lineId != null)
                {
                    quantumLockProxy.Init(shippingOrderId, lineId, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                    quantumLockProxy.Lock();
                }
                if (!string.IsNullOrEmpty(skuId))
                {
                    quantumLockProxy.Init(shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId);
                    quantumLockProxy.Lock();
                }

                var cacheManager = unity.Resolve<CacheManagerEx>();
                // The description expires together with the lock. While it lives, BatchProcess and
                // the concurrency messages show it to other callers of the same order.
                cacheManager.Set(new[] { "ShippingOrderManualProcessingDescr", shippingOrderId }, processDescr, quantumLockProxy.ExpireSecondTime);
                // This message reads the ShippingOrderProcessingDescr key, not the description
                // written just above.
                var concurrentMessage = GetConcurrencyMsg(shippingOrderId, cacheManager, "ShippingOrderProcessingDescr");

                using (var quantumLockProxy1 =
                    FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.
                    GetQuantumAtomicCacheManager<OrderOperationDesc>(
                        "ShippingOrderManualAtomicProcessing",
                        shippingOrderId
                    ))
                {
                    quantumLockProxy1.SetWhId(CommonMethod.GetWhGid(unity));
                    // Increments the atomic counter for this order before processing begins,
                    // inside the using block that holds it.
                    quantumLockProxy1.Init(shippingOrderId); quantumLockProxy1.Increment();
                    // The processor is configured with the manual options before processFunc runs.
                    // processFunc is expected to do the work, and the following Commit saves it.
                    InitProcess(processor, InitManualOptions(initOptionsFunc));
                    processFunc();
                    AppServiceCommon.Commit(this, concurrentMessage);
                    AppServiceCommon.SendMessage(this.Unity);
                    // The order's wave is refreshed after commit and messaging, so wave errors
                    // cannot undo the committed order.
                    UpdateWave(processor.Order);
                }
            }
        }

        protected static string GetConcurrencyMsg(string shippingOrderId, CacheManagerEx cacheManager, string msgCacheKey = "ShippingOrderManualProcessingDescr")
        {
            return ("{0}正在执行{1},请重试").FormatWith(shippingOrderId, (cacheManager.Get<string>(new[] { msgCacheKey, shippingOrderId }) ?? "手工操作").R()).R();
        }



        /// <summary>
        /// 复核订单消息提示
        /// </summary>
        /// <param name="dataProvide"></param>
        protected void ManuPackingPreSendMessage(Outbound.Review.ILoadDataProvide dataProvide)
        {
            // Begins the timer before the message tools are resolved, so the logged duration
            // covers resolving, registering and sending.
            var orderInfo = dataProvide.GetOrderIdInfo();
            var dt = DateTime.Now;
            var userModel = Unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();
            var messageTool = Unity.Resolve<Tools.MessageTool>();
            messageTool.RegisterStandardPreEventCode(Tools.StandardPreEventCode.OUT_PRE_CONTAINER_REVIEW_CHECK);
            // Sends the begin event for the review pre-check, keyed by the order id, with the
            // warehouse taken from the resolved config and 30 passed as the last argument.
            messageTool.SendPreStandardBeginEventLog(new Message.DTO.WMSDTO.OutReviewOrderMessageDTO()
            {
                WH_ID = userModel.WH_ID,
                OrderId = orderInfo.OrderId,
                ShippingOrderId = orderInfo.ShippingOrderId,
            }, orderInfo.OrderId, 30);
            LogEx.LogInfo($"调用前[{Tools.StandardPreEventCode.OUT_PRE_CONTAINER_REVIEW_CHECK.GetDescription()}]执行耗时:{(DateTime.Now - dt).TotalSeconds}");
        }

        public void SetShippingAdditionalProcess(IDataProcessor<shipping_pick_detail> additionalProcess)
        {
            // Replaces any earlier value with the given processor, including null.
            shippingAdditionalProcess = additionalProcess;
        }
    }
}
