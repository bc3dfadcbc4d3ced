/*
 * Ships load orders and maintains their load details. The batch methods ship every listed load
 * order, while the per-load methods add or delete details and set or clear load completion. Each
 * public write method first takes a lock. It then resolves its caches, services and processors
 * from the work context, runs the optional preProcess hook on the load order, does the work, runs
 * the optional additionalProcess hook and commits. The hooks and the pick-data generator live in
 * fields assigned through the Set methods, so those must be called before the methods that read
 * them. In the batch methods, errors for each load id are caught and returned as SyncResult
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.Service.Outbound.Picking;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Outbound.ShippingOrder;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Def;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.LoadOrder;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Outbound.LoadOrder;
using SCM.WMS7.Service.Outbound.DeliveryPlan;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 出库装车，应用层。
    /// </summary>
    public class LoadOrderAppService : AppServiceBase
    {
        /// <summary>
        /// Query repository, read only by GetShippingContainerIds and GetShippingOrderIds to filter
        /// out finished shipping orders and containers.
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// Optional hook run on the load order before any work. When it is null, the ?. calls skip
        /// it.
        /// </summary>
        protected ICommandProcessor<load_order> preProcess;
        /// <summary>
        /// Optional hook run on the load order after the work and before the commit. When it is
        /// null, it is skipped.
        /// </summary>
        protected ICommandProcessor<load_order> additionalProcess;
        /// <summary>
        /// Pick-data source read only by BatchShippingByPickIds, which calls it without a null
        /// check. If it is unset, each load order there ends in the catch block and is reported as
        /// failed.
        /// </summary>
        private IGenerateShippingPickDataProcess generate;
        public LoadOrderAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = repo;
        }

        public void SetPreProcess(ICommandProcessor<load_order> preProcess)
        {
            this.preProcess = preProcess;
        }

        public void SetAdditionalProcess(ICommandProcessor<load_order> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public void SetGenerateProcess(IGenerateShippingPickDataProcess generate)
        {
            this.generate = generate;
        }

        /// <summary>
        /// Returns true only when the validation processor reports every listed load order as fully
        /// loaded. It stops at the first order that is not and returns false. An empty list returns
        /// true.
        /// </summary>
        public bool IsLoadedShippedWholeOrder(List<string> orderIds)
        {
            // 缓存预热
            this.PreData(orderIds);

            // One processor instance is reused for every id. Init re-targets it before
            // IsAllOrderLoaded is read.
            var processor = this.Unity.Resolve<IWholeOrderLoadedValidationProcessor>();
            foreach (var orderId in orderIds)
            {
                processor.Init(orderId);
                if (!processor.IsAllOrderLoaded)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fills the load-order cache for the whole id list in one call, with empty seed lists.
        /// Callers run it before their per-order loops, which then Register single ids against that
        /// cache.
        /// </summary>
        private void PreData(List<string> orderIds)
        {
            var cache = this.Unity.Resolve<CacheLoadOrderRelatedData>();
            cache.Fill(orderIds, new List<load_order>(), new List<load_order_detail>());
        }

        /// <summary>
        /// Ships each load order in full and returns one SyncResult per id. A shipping-order
        /// failure is reported as "N" but does not stop this order's container shipping, processor
        /// step or commit. Only an exception skips the rest of that order.
        /// </summary>
        public List<SyncResult> BatchShippingWholeOrder(List<string> orderIds)
        {
            List<SyncResult> results = new List<SyncResult>();

            // Every id is locked inside this one using block before any shipping starts, so the
            // whole batch stays under the LoadShiped lock until the block ends.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(nameof(FunctionStatusProxyService.OutboundCaseConstrain.LoadShiped)))
            {
                lockManager.SetWhId(this.Unity.Warehouse());

                foreach (var orderId in orderIds)
                {
                    lockManager.Init(orderId);
                    lockManager.Lock();
                }

                var cache = this.Unity.Resolve<CacheLoadOrderRelatedData>();
                var processors = this.Unity.Resolve<LoadOrderProcessors>();
                var shippingAppService = this.Unity.Resolve<ShippingAppService>();
                var containerShippingAppService = this.Unity.Resolve<ShippingContainerAppService>();

                this.PreData(orderIds);

                foreach (var orderId in orderIds)
                {
                    try
                    {
                        // Register points the shared cache at this load order. GetOrder and
                        // GetDetails then return that order's data.
                        cache.Register(orderId);
                        this.preProcess?.Exceute(cache.GetOrder());
                        List<load_order_detail> details = cache.GetDetails().ToList();

                        var order = cache.GetOrder();
                        // Only shipping orders with picked quantity above zero that are not
                        // Shipped, Closed or Cancelled are passed on to shipping.
                        List<string> shippingOrderIds = this.GetShippingOrderIds(details);

                        // Failures come back as result entries rather than exceptions. They are
                        // inspected after the load order's own processing has run.
                        List<SyncResult> shippingResult = shippingAppService.ShippingWholeOrderNew(shippingOrderIds);
                        // In container mode, the shipping containers behind the details are
                        // shipped as well.
                        if (order.LOAD_MODE == LoadOrderMode.ShippingContainer)
                        {
                            List<string> containerIds = this.GetShippingContainerIds(details);
                            containerShippingAppService.BatchShipping(containerIds);
                        }

                        processors.Init(orderId);
                        processors.Shipping();

                        this.additionalProcess?.Exceute(cache.GetOrder());

                        // The failure message joins each failed entry as DATA_ID[ERROR_MSG]. For
                        // example, S1 failing with E and S2 failing with F gives "S1[E],S2[F]".
                        if (shippingResult.Any(a => a.IS_OK == "N"))
                        {
                            string msg = string.Join(",", shippingResult.Where(p => p.IS_OK == "N").Select(p => p.DATA_ID + "[" + p.ERROR_MSG + "]").ToArray());
                            results.Add(new SyncResult { IS_OK = "N", DATA_ID = orderId, ERROR_MSG = msg });
                        }
                        else
                        {
                            results.Add(new SyncResult { IS_OK = "Y", DATA_ID = orderId });
                        }

                        // Reset before each commit, so every load order in the loop commits with
                        // the same detached-committed state.
                        this.UnitOfWorkWrap.SetDetachedCommitted(false);
                        this.Commit(() =>
                        {
                            // 数据已存储到DB里面，使用可提交状态变更的上下文
                            var totalShippingOrderIds = details.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                            // Uses every distinct shipping order id in the details, not the
                            // filtered list from GetShippingOrderIds. Orders dropped by that
                            // filter are still passed to CreateShippingIntransit.
                            this.Unity.Resolve<IShippingService>().CreateShippingIntransit(totalShippingOrderIds);
                            // The event log is sent on a separate task context, after the commit
                            // has stored the data.
                            this.Unity.RunAsync(taskUnity =>
                            {
                                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                            });
                        });
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError("LoadOrderAppService-BatchShippingWholeOrder-" + orderId, ex);
                        // The result for this id is added before Commit runs. Removing it first
                        // keeps a commit failure from leaving both a "Y" and an "N" entry for the
                        // same id.
                        results.RemoveAll(r => r.DATA_ID == orderId);
                        results.Add(new SyncResult { IS_OK = "N", DATA_ID = orderId, ERROR_MSG = ex.Message });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns the distinct container ids from the details whose containers are not Shipped,
        /// PartShipped or Closed. The local named orderIds holds container ids.
        /// </summary>
        private List<string> GetShippingContainerIds(List<load_order_detail> details)
        {
            List<string> orderIds = details.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
            int?[] completeStatus = new int?[] { ShippingContainerStatus.Shipped, ShippingContainerStatus.PartShipped, ShippingContainerStatus.Closed };
            return this.repo.GetQueryableByQuery<shipping_container>(w => orderIds.Contains(w.SHIPPING_CONTAINER_ID) && !completeStatus.Contains(w.STATUS), false).Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
        }

        /// <summary>
        /// Returns the distinct shipping order ids from the details that have picked quantity above
        /// zero and are not Shipped, Closed or Cancelled.
        /// </summary>
        private List<string> GetShippingOrderIds(List<load_order_detail> details)
        {
            List<string> orderIds = details.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            int[] completeStatus = new int[] { OrderStatus.Shipped, OrderStatus.Closed, OrderStatus.Cancelled };
            return this.repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.TOTAL_PICKED_QTY > 0 && !completeStatus.Contains(n.ORDER_STATUS_SC), false).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
        }

        /// <summary>
        /// Ships load orders using only the pick ids supplied by the generator. It needs
        /// SetGenerateProcess to have been called. Unlike BatchShippingWholeOrder, any shipping
        /// failure aborts the whole load order.
        /// </summary>
        public List<SyncResult> BatchShippingByPickIds(List<string> orderIds)
        {
            List<SyncResult> results = new List<SyncResult>();

            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(nameof(FunctionStatusProxyService.OutboundCaseConstrain.LoadShiped)))
            {
                lockManager.SetWhId(this.Unity.Warehouse());

                foreach (var orderId in orderIds)
                {
                    lockManager.Init(orderId);
                    lockManager.Lock();
                }

                var cache = this.Unity.Resolve<CacheLoadOrderRelatedData>();
                var processors = this.Unity.Resolve<LoadOrderProcessors>();
                var shippingAppService = this.Unity.Resolve<ShippingAppService>();
                var containerShippingAppService = this.Unity.Resolve<ShippingContainerAppService>();

                this.PreData(orderIds);

                foreach (var orderId in orderIds)
                {
                    try
                    {
                        cache.Register(orderId);
                        var order = cache.GetOrder();
                        this.preProcess?.Exceute(order);
                        List<load_order_detail> details = cache.GetDetails().ToList();

                        foreach (var item in this.GetShippingOrderIds(details))
                        {
                            // The generator's data is filtered to the current shipping order. Only
                            // its PICK_IDs are passed to AutoShippingAsPossible.
                            var data = this.generate.GetProcessData().Where(c => c.SHIPPING_ORDER_ID == item);
                            var shippingResult = shippingAppService.AutoShippingAsPossible(item, null, data.Select(c => c.PICK_ID).ToList());
                            if (shippingResult.Any(a => a.IS_OK == "N"))
                            {
                                string msg = string.Join(",", shippingResult.Where(p => p.IS_OK == "N").Select(p => p.DATA_ID + "[" + p.ERROR_MSG + "]").ToArray());
                                // The exception goes to the catch block. Container shipping, the
                                // processors and the commit are then skipped for this load order,
                                // which is reported as "N" with the joined message.
                                throw new BusinessException(msg);
                            }
                        }

                        if (order.LOAD_MODE == LoadOrderMode.ShippingContainer)
                        {
                            // Only details whose LOAD_ID matches the current load order are used
                            // to choose containers.
                            List<string> containerIds = this.GetShippingContainerIds(details.Where(c => c.LOAD_ID == orderId).ToList());
                            containerShippingAppService.BatchShipping(containerIds);
                        }

                        processors.Init(orderId);
                        // The processors are told which shipping orders belong to this load before
                        // Shipping runs. The list is taken from details with this LOAD_ID,
                        // unfiltered by status.
                        var shippidOrderIds = details.Where(x => x.LOAD_ID == orderId).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        processors.SetShipedShippingOrderIds(shippidOrderIds);
                        processors.Shipping();

                        this.additionalProcess?.Exceute(cache.GetOrder());

                        this.UnitOfWorkWrap.SetDetachedCommitted(false);
                        this.Commit(() =>
                        {
                            // 数据已存储到DB里面，使用可提交状态变更的上下文
                            this.Unity.RunAsync(taskUnity =>
                            {
                                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                            });
                        });

                        // "Y" is added only after Commit returns, so the catch block never has a
                        // success entry to remove.
                        results.Add(new SyncResult { IS_OK = "Y", DATA_ID = orderId });
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError("LoadOrderAppService-BatchShippingWholeOrder-" + orderId, ex);
                        results.Add(new SyncResult { IS_OK = "N", DATA_ID = orderId, ERROR_MSG = ex.Message });
                    }
                }
            }

            return results;
        }
        /// <summary>
        /// 装车(新版)
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="options"></param>
        public void AddDetails(string loadId, LoadOrderOptions options = null)
        {
            // Locked per load id under "LoadOrderProcessor". DeleteDetails, LoadComplete and
            // CancelLoadComplete use the same name and id.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("LoadOrderProcessor", loadId))
            {
                lockManager.SetWhId(this.Unity.Warehouse());

                lockManager.Lock();

                // Set at the start of the locked section, before any service or processor runs.
                // The data is committed once, by the Commit call at the end.
                this.UnitOfWorkWrap.ProhibitCommit();

                //检查出库装车打开
                CheckOrderLoadFlowSetting();

                var cacheLoad = this.Unity.Resolve<ILoadOrderRelatedData>();
                var cache = this.Unity.Resolve<CacheLoadOrderRelatedData>();

                // Unit-work caching is turned on for the shipping-order cache only when that cache
                // implements IUnitWorkCache.
                if (this.Unity.Resolve<CacheShippingOrderRelatedData>() is IUnitWorkCache processUnitWork)
                {
                    processUnitWork.EnableUnitWorkCache();
                }

                var loadService = this.Unity.Resolve<ILoadOrderServiceNew>();

                var processors = this.Unity.Resolve<OrderLoadingProcessor>();

                cacheLoad.Register(loadId);
                this.preProcess?.Exceute(cacheLoad.GetOrder());

                //基础数据初始化
                loadService.Init(loadId);
                //装车参数设置
                loadService.SetOptins(options);
                //装车
                loadService.AddDetail();

                // The order of steps matters: the options are built, IsNewVersion is set and
                // Prepare runs before any per-order data is supplied.
                ShippingOrderOptions processOption = processors.InitOptionNew();
                //新批量更新
                processors.IsNewVersion = true;
                processors.Prepare(processOption);

                var detailResult = loadService.ProcessDetails;
                // The service's processed details are grouped by shipping order. For example, rows
                // for S1, S1 and S2 lead to two SetProcessData/Exceute rounds: S1 with two rows,
                // then S2 with one.
                foreach (var group in detailResult.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    // 存储
                    processors.SetProcessData(group.ToList());

                    // 执行
                    processors.Exceute(group.Key);
                }

                this.additionalProcess?.Exceute(cacheLoad.GetOrder());

                // Commits the unit of work and passes SendEventMessage as the callback.
                this.Commit(this.SendEventMessage);
            }
        }

        /// <summary>
        /// 删除装车信息(新版)
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="options"></param>
        public void DeleteDetails(string loadId, LoadOrderOptions options = null)
        {
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("LoadOrderProcessor", loadId))
            {
                lockManager.SetWhId(this.Unity.Warehouse());

                lockManager.Lock();

                this.UnitOfWorkWrap.ProhibitCommit();

                //检查出库装车打开
                CheckOrderLoadFlowSetting();

                var cache = this.Unity.Resolve<CacheLoadOrderRelatedData>();
                // Here unit-work caching is enabled on the load-order cache, not the
                // shipping-order cache used in AddDetails.
                if (cache is IUnitWorkCache cache_)
                {
                    cache_.EnableUnitWorkCache();
               }

                var loadService = this.Unity.Resolve<ILoadOrderServiceNew>();

                var processors = this.Unity.Resolve<OrderLoadingProcessor>();

                cache.Register(loadId);
                this.preProcess?.Exceute(cache.GetOrder());

                //基础数据初始化
                loadService.Init(loadId);
                //装车参数设置
                loadService.SetOptins(options);
                //删除装车
                loadService.DeleteDetail();

                ShippingOrderOptions processOption = processors.InitOptionNew();
                //新批量更新
                processors.IsNewVersion = true;
                processors.Prepare(processOption);

                var detailResult = loadService.ProcessDetails;
                foreach (var group in detailResult.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    // 存储
                    processors.SetProcessData(group.ToList());

                    // 执行
                    processors.Cancel(group.Key);
                }

                this.additionalProcess?.Exceute(cache.GetOrder());

                this.Commit(this.SendEventMessage);

            }
        }

        /// <summary>
        /// Throws a BusinessException when system setting SYS-10096 is switched on, so none of the
        /// four per-load methods run with it enabled.
        /// </summary>
        private void CheckOrderLoadFlowSetting()
        {
            if (CacheSysSetting.IsSettingSwitchOn(this.Unity, "SYS-10096", null, false))
            {
                throw new BusinessException(C.R("系统设置[SYS-10096]目前不支持开启"));
            }
        }

        /// <summary>
        /// 装车完成接口，按单完成(新版)
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="options"></param>
        public void LoadComplete(string loadId, LoadOrderOptions options = null)
        {
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("LoadOrderProcessor", loadId))
            {
                lockManager.SetWhId(this.Unity.Warehouse());

                lockManager.Lock();

                this.UnitOfWorkWrap.ProhibitCommit();

                //检查出库装车打开
                CheckOrderLoadFlowSetting();

                var cache = this.Unity.Resolve<CacheLoadOrderRelatedData>();
                if (cache is IUnitWorkCache processUnitWork)
                {
                    processUnitWork.EnableUnitWorkCache();
                }

                var loadService = this.Unity.Resolve<ILoadOrderServiceNew>();

                cache.Register(loadId);
                this.preProcess?.Exceute(cache.GetOrder());

                //基础数据初始化
                loadService.Init(loadId);
                //装车参数设置
                loadService.SetOptins(options);
                //装车
                loadService.LoadComplete();
                
                this.additionalProcess?.Exceute(cache.GetOrder());

                this.Commit(this.SendEventMessage);
            }
        }

        /// <summary>
        /// 取消装车完成接口，按单取消装车完成(新版)
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="options"></param>
        public void CancelLoadComplete(string loadId, LoadOrderOptions options = null)
        {
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("LoadOrderProcessor", loadId))
            {
                lockManager.SetWhId(this.Unity.Warehouse());

                lockManager.Lock();

                this.UnitOfWorkWrap.ProhibitCommit();

                //检查出库装车打开
                CheckOrderLoadFlowSetting();

                var cache = this.Unity.Resolve<CacheLoadOrderRelatedData>();
                if (cache is IUnitWorkCache processUnitWork)
                {
                    processUnitWork.EnableUnitWorkCache();
                }

                var loadService = this.Unity.Resolve<ILoadOrderServiceNew>();

                cache.Register(loadId);
                this.preProcess?.Exceute(cache.GetOrder());

                //基础数据初始化
                loadService.Init(loadId);
                //装车参数设置
                loadService.SetOptins(options);
                //取消装车完成
                loadService.CancelLoadComplete();
               
                this.additionalProcess?.Exceute(cache.GetOrder());

                this.Commit(this.SendEventMessage);
            }
        }
        private void SubmitTask()
        {

            Action<IWmsWorkContext> asyncAction = (work) =>
            {
                var ts = new TaskContextWithWh(this.Unity);
            };

            TaskContextExtensions.RunAsync(new TaskContextWithWh(this.Unity), asyncAction);

        }
    }
}
