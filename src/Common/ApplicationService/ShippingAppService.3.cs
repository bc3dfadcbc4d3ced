/*
 * Creates outbound orders or order details and runs them straight through allocation, and
 * optionally picking, shipping and closing. It also creates or deletes orders one at a time with a
 * result for each, and ships whole orders from generated pick data. Most entry points follow the
 * same sequence: take a lock scoped to the warehouse, call UnitOfWorkWrap.ProhibitCommit so inner
 * services do not commit, set up processors through InitOptions and InitProcess, then call Commit,
 * whose callback sends event logs on a background unity. The strategy fields set by the setters
 * (preProcess, orderGenerateProcess, batchOrderGenerateProcess) are shared instance state that the
 * create methods read.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OutboundOptions;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ShippingAppService : ShippingOrderAppService
    {
        /// <summary>
        /// Keeps only the order details that some pick points at. A detail survives when its
        /// SHIPPING_ORDER_ID equals the pick's order and its LINE_ID is among that order's pick
        /// ORDER_LINE_IDs.
        /// </summary>
        private List<shipping_order_detail> FilterDetailsByPicks(List<shipping_order_detail> details, List<shipping_pick_detail> picks)
        {
            // When there are no picks, the input list is returned unfiltered rather than emptied.
            if (picks == null || !picks.Any())
            {
                return details;
            }
            QueryModel model = new QueryModel();
            // Picks are grouped by order, and line ids are de-duplicated. For example, picks
            // (A,1), (A,1), (A,2), (B,5) give A→[1,2] and B→[5].
            foreach (var item in picks.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.Select(p => p.ORDER_LINE_ID).Distinct().ToList()))
            {
                // Both conditions of one order share the OrGroup "ORDER,<orderId>", so each
                // order's equality test and line test belong together.
                model.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo, Value = item.Key, OrGroup = "ORDER," + item.Key });
                model.Items.Add(new ConditionItem { Field = "LINE_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.ExistIn, Value = item.Value.ToArray(), OrGroup = "ORDER," + item.Key });
            }
            // The dynamic query runs in memory over the list through AsQueryable, not against the
            // database.
            details = details.AsQueryable().Where(model).ToList();
            return details;
        }

        /// <summary>
        /// This step is run at the start of each create method when it is not null.
        /// </summary>
        public void SetAdditionalProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }
        /// <summary>
        /// 设置拆单策略
        /// </summary>
        /// <param name="orderDetailGenerateProcess"></param>
        public void SetGenerateProcess(IGenerateShippingOrderProcess orderDetailGenerateProcess)
        {
            this.orderGenerateProcess = orderDetailGenerateProcess;
        }

        /// <summary>
        /// This overload sets the batch strategy, which only BacthCreateOrderAndOneKeyProcess
        /// reads.
        /// </summary>
        public void SetGenerateProcess(IGenerateBatchShippingOrderProcess batchOrderGenerateProcess)
        {
            this.batchOrderGenerateProcess = batchOrderGenerateProcess;
        }


        /// <summary>
        /// 创建明细自动执行流程
        /// </summary>
        /// <param name="orderId"></param>
        public void CreateDetailAutoProcess(string orderId)
        {
            // The lock is scoped to this order id and to the warehouse. The using declaration
            // disposes it when the method returns.
            using var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ShippingOperationDesc>("CreateDetailAutoProcess");
            manager.Init(orderId);
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            manager.Lock();
            var allocationProcessor = Unity.Resolve<AllocationProcessor>();
            var orderService = Unity.Resolve<IShippingOrderService>();
            // Commits are held back here, so detail creation and allocation are saved together by
            // the single Commit at the end.
            UnitOfWorkWrap.ProhibitCommit();
            preProcess?.Exceute();
            // orderGenerateProcess is dereferenced without a null check, so SetGenerateProcess
            // must be called before this method.
            var detailDTOs = orderGenerateProcess.GetDetailProcessData();
            orderService.SetOrderDetailOperation(new OrderDetailCreateOperation { IsCheckOrderFlow = true });
            orderService.Init(orderId);
            // Details are created first. ShippingOrderDetails, which they fill, is then passed
            // back to the strategy to build the allocation input.
            orderService.CreateOrderDetailsNew(detailDTOs);
            var outboundOptions = InitOptions();
            outboundOptions.IsExecuteDetailTimestamp = false;
            outboundOptions.ProhibitUpdateOrder = false;
            InitProcess(allocationProcessor, outboundOptions);

            allocationProcessor.SetProcessData(orderGenerateProcess.GetProcessData(orderService.ShippingOrderDetails));
            allocationProcessor.Exceute(orderId);
            // Commit runs the callback, which sends the event log asynchronously with a separate
            // task unity.
            Commit(() =>
            {
                Unity.RunAsync((taskUnity) =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            });
        }

        /// <summary>
        /// 创建自动执行流程
        /// </summary>
        public void CreateAutoProcess()
        {
            // The order does not exist yet, so the lock is not initialised with an id and is
            // scoped only by warehouse.
            using var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ShippingOperationDesc>("CreateAutoProcess");
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            manager.Lock();
            var allocationProcessor = Unity.Resolve<AllocationProcessor>();
            var orderService = Unity.Resolve<IShippingOrderService>();
            UnitOfWorkWrap.ProhibitCommit();
            preProcess?.Exceute();
            var editDTO = orderGenerateProcess.GetProcessData();
            // Auto-commit is turned off so CreateOrder does not save on its own before allocation
            // finishes.
            orderService.SetIsAutoCommit(false);
            // CreateOrder returns the new order id, which allocation then uses.
            var orderId = orderService.CreateOrder(editDTO);

            var outboundOptions = InitOptions();
            outboundOptions.IsExecuteDetailTimestamp = false;
            outboundOptions.ProhibitUpdateOrder = false;
            InitProcess(allocationProcessor, outboundOptions);
            allocationProcessor.SetProcessData(orderGenerateProcess.GetProcessData(orderService.ShippingOrderDetails));//处理顺序
            allocationProcessor.Exceute(orderId);
            Commit(() =>
            {
                Unity.RunAsync((taskUnity) =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            });
        }
        /// <summary>
        /// 出库单被处理成发货后发送SendOmsMessageAfterOrderShipped
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="isSendOmsMsg"></param>
        public void SendOmsMessageAfterOrderShipped(string orderId, bool isSendOmsMsg)
        {
            // When isSendOmsMsg is false, nothing is sent or committed.
            if (!isSendOmsMsg)
                return;
            var shippingProcessor = Unity.Resolve<Processor.ShippingProcessor>();
            shippingProcessor.SetOrderData(orderId, null, true, true);
            shippingProcessor.SendOMSStatusMessage(shippingProcessor.Order);
            // This commits through UnitOfWork directly, not through the Commit wrapper, so no
            // event-log callback runs.
            UnitOfWork.Commit(true);
        }

        private void MarkOrderCancelFlagByCencelRecord(List<string> orderIds)
        {
            // A child container is built from the current warehouse configuration. The scope is
            // disposed once interception finishes.
            using (var scope = SCM.WMS7.Service.Tools.UnityTool.GetCreateChildContainer(Unity.Resolve<WHConfigQueryDTO>()))
            {
                var currentUnity = scope.WorkContext as IWmsWorkContext;
                // Intercepts the given orders according to cancel-order records, with "Shipping"
                // as the operation name.
                currentUnity.Resolve<OutboundFunction>().InterceptOrderByCancelOrderRecord(currentUnity, orderIds, "Shipping", true);
            }
        }

        /// <summary>
        /// 批量创建出库单
        /// </summary>
        /// <param name="processMaxStatus"></param>
        public void BacthCreateOrderAndOneKeyProcess(int processMaxStatus)
        {
            // Uses the same lock name, "CreateAutoProcess", as CreateAutoProcess.
            using var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ShippingOperationDesc>("CreateAutoProcess");
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            manager.Lock();
            UnitOfWorkWrap.ProhibitCommit();
            var orderService = Unity.Resolve<IShippingOrderService>();
            var allocationProcessor = Unity.Resolve<AllocationProcessor>();
            var pickProcessor = Unity.Resolve<PickProcessor>();
            var shippingProcessor = Unity.Resolve<Processor.OrderProcessor.ShippingProcessor>();
            var closeProcessor = Unity.Resolve<ShippingOrderCloseProcessor>();
            preProcess?.Exceute();
            orderService.SetIsAutoCommit(false);
            var outboundOptions = InitOptions();
            outboundOptions.IsExecuteDetailTimestamp = false;
            outboundOptions.ProhibitUpdateOrder = false;
            // Order-status checks are off because each order moves through several stages in one
            // transaction, before any status is saved.
            outboundOptions.IsCheckOrderStatus = false;
            InitProcess(allocationProcessor, outboundOptions);
            InitProcess(pickProcessor, outboundOptions);
            InitProcess(shippingProcessor, outboundOptions);
            InitProcess(closeProcessor, outboundOptions);
            // Each processor is given its own SkipStep value.
            allocationProcessor.SkipStep = OrderOptionStep.Pick;
            pickProcessor.SkipStep = OrderOptionStep.Pick;
            shippingProcessor.SkipStep = OrderOptionStep.Shipping;
            closeProcessor.SkipStep = OrderOptionStep.Closed;
            shippingProcessor.SetIsProcessIgnoreStatus(true);
            var editDTOs = batchOrderGenerateProcess.GetProcessData();
            // The same processor instances are reused for every order. Each iteration resets their
            // input with SetProcessData before calling Exceute.
            foreach (var editDTO in editDTOs)
            {
                var orderId = orderService.CreateOrder(editDTO);
                allocationProcessor.SetProcessData(batchOrderGenerateProcess.GetProcessData(orderService.ShippingOrderDetails));
                allocationProcessor.Exceute(orderId);
                // A stage runs when processMaxStatus is at least that stage's OrderStatus value.
                // The stages feed each other: picking takes allocation's PickDetails, and shipping
                // and closing take picking's. A later stage therefore depends on the earlier ones
                // having run.
                if (processMaxStatus >= OrderStatus.Picked)
                {
                    pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                    pickProcessor.Exceute(orderId);
                }
                if (processMaxStatus >= OrderStatus.Shipped)
                {
                    shippingProcessor.SetProcessData(pickProcessor.PickDetails);
                    shippingProcessor.Exceute(orderId);
                }
                if (processMaxStatus >= OrderStatus.Closed)
                {
                    // Closing receives both the order details and the pick details produced for
                    // this order.
                    closeProcessor.SetProcessDetails(orderService.ShippingOrderDetails);
                    closeProcessor.SetProcessPickDetails(pickProcessor.PickDetails);
                    closeProcessor.Exceute(orderId);
                }
            }
            // One Commit covers every order in the batch. An exception in any order ends the
            // method before this point.
            Commit(() =>
            {
                Unity.RunAsync((taskUnity) =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            });
        }

        /// <summary>
        /// 尽可能的创建出库单
        /// </summary>
        /// <param name="editDTOs"></param>
        /// <returns></returns>
        public List<SyncResult> CreateShippinOrderAsPossible(List<ShippingOrderEditDTO> editDTOs)
        {
            var result = new List<SyncResult>();
            // An empty input returns an empty result without resolving the service.
            if (editDTOs.Count == 0)
            {
                return result;
            }
            var service = Unity.Resolve<IShippingOrderService>();
            service.SetIsAutoCommit(false);
            foreach (var editDTO in editDTOs)
            {
                // DATA_ID starts as the external order id. It is replaced by the created order id
                // only on success.
                var item = new SyncResult { IS_OK = "Y", DATA_ID = editDTO.EXTERNAL_ORDER_ID, DATA = editDTO };
                try
                {
                    // Commits are blocked and then committed for each order separately. A failure
                    // only marks its own item "N", and earlier orders stay saved.
                    UnitOfWorkWrap.ProhibitCommit();
                    var orderId = service.CreateOrder(editDTO);
                    Commit(() =>
                    {
                        Unity.RunAsync((taskUnity) =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        });
                    });
                    item.DATA_ID = orderId;
                }
                catch (Exception ex)
                {
                    // The exception message is recorded and the loop moves on to the next order.
                    item.IS_OK = "N";
                    item.ERROR_MSG = ex.Message;
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// 批量删除出库单
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<SyncResult> BatchDeleteOrder(List<string> orderIds, ShippingOrderOptions options = null)
        {
            var results = new List<SyncResult>();
            // An empty list returns no results and takes no locks.
            if (orderIds.IsEmpty())
            {
                return results;
            }
            using var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("DeleteShippingOrder");
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            // Every order id is locked before any deletion begins.
            foreach (var id in orderIds)
            {
                manager.Init(id);
                manager.Lock();
            }
            UnitOfWorkWrap.ProhibitCommit();
            var service = Unity.Resolve<IShippingOrderService>();
            service.SetIsAutoCommit(false);
            // Order data for all ids is loaded into the cache up front, before the per-order
            // deletes.
            Unity.Resolve<CacheShippingOrderRelatedData>().Fill(orderIds, new List<shipping_order>());
            foreach (var orderId in orderIds)
            {
                var result = new SyncResult { IS_OK = "Y", DATA_ID = orderId };
                try
                {
                    // Each delete is wrapped in its own try block, so one failure is recorded
                    // without stopping the rest. A single Commit then saves the results.
                    service.Init(orderId);
                    service.Detele();
                }
                catch (Exception ex)
                {
                    result.IS_OK = "N";
                    result.ERROR_MSG = ex.Message;
                }
                results.Add(result);
            }
            Commit(() =>
            {
                Unity.RunAsync((taskUnity) =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            });
            return results;
        }

        /// <summary>
        /// Ships whole orders from the pick data that shippingPickGenerateProcess produces. Each
        /// order id is locked first.
        /// </summary>
        public void Shipping(List<string> shippingOrderIds)
        {
            // Orders are intercepted by cancel records before any lock is taken.
            MarkOrderCancelFlagByCencelRecord(shippingOrderIds);
            using var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing");
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            manager.SetExpireTime(1800000);
            manager.RecordExpired();    //过期锁定
            foreach (var id in shippingOrderIds)
            {
                manager.Init(id);
                manager.Lock();
            }
            // The stopwatch times the whole run for the final log line.
            var timer = new Stopwatch();
            timer.Start();
            LogEx.LogInfo("出库单" + shippingOrderIds.First() + "ShippingWholeOrder发货开始");
            var repository = Unity.Resolve<CrudRepositoryBase>();
            var shippingProcessor = Unity.Resolve<Processor.OrderProcessor.ShippingProcessor>();
            var cacher = Unity.Resolve<CacheShippingOrderRelatedData>();
            shippingProcessor.NewLastestWholeShipped();
            // Each entry's Key is a pick record and its Value is that pick's data for shipping.
            // The entries are grouped later by owner and by order.
            var picks = shippingPickGenerateProcess.GetProcessData();
            // Related order, process, detail, partner, transport and user-defined data for all ids
            // is cached before processing.
            cacher.Fill(shippingOrderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_order_detail>(), new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>());
            // When the generator yields no picks, a BusinessException is thrown before any options
            // are set up or commits blocked.
            if (!picks.Any())
            {
                throw new BusinessException("没有需要处理的订单数据");
            }
            // Cache data is prepared per owner, using SKU_OWNER_ID or falling back to OWNER_ID,
            // with that owner's distinct SKU ids.
            foreach (var om in picks.GroupBy(p => p.Key.SKU_OWNER_ID ?? p.Key.OWNER_ID))
            {
                PrepareCacheData(repository, cacher, string.Empty, om.Key, om.Select(p => p.Key.SKU_ID).Distinct().ToArray());
            }
            var options = InitOptions();
            // Whole-detail handling is on, and pick and order updates avoid direct SQL, as the
            // option names say.
            options.IsDealWhloleDetail = true;
            options.IsNoUsingSqlUpdatePick = true;
            options.IsUpdateOrderNotBySql = true;
            options.IsExecuteDetailTimestamp = false;
            options.ProhibitUpdateOrder = false;
            InitProcess(shippingProcessor, options);
            UnitOfWorkWrap.ProhibitCommit();
            var additionalHistories = new List<shipping_detail_history>();
            // For each order, the order is registered with the cache, its picks are shipped, its
            // histories are gathered and its wave id is recorded.
            foreach (var om in picks.GroupBy(p => p.Key.SHIPPING_ORDER_ID))
            {
                var orderId = om.Key;
                cacher.Register(orderId);
                shippingProcessor.SetProcessData(om.ToDictionary(n => n.Key, n => n.Value));
                shippingProcessor.Exceute(orderId);
                additionalHistories.AddRange(shippingProcessor.Histories);
                AddWaveId(shippingProcessor.Order.WAVE_ID);
            }
            // The optional additional step receives the histories of all orders at once.
            additionalProcess?.Exceute(additionalHistories);
            // Here the event log is sent after Commit returns, not from a Commit callback.
            Commit();
            Unity.RunAsync((taskUnity) =>
            {
                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
            });
            // Waves recorded by AddWaveId during the loop are updated after the commit.
            UpdateWave(WaveIds);
            LogEx.LogInfo($"出库单{shippingOrderIds.First()}ShippingWholeOrder发货耗时【{timer.ElapsedMilliseconds}】");
        }
    }
}
