/*
 * Carries out application-level operations on shipping containers: picking and packing, refreshing
 * the container type, cancelling a pick back to a location, shipping, cancelling shipping and bulk
 * deletion. Each method resolves its worker services from the work context. Picked and
 * RefreshContainerType wrap their steps in an explicit database transaction. The other write paths
 * take a named warehouse lock, call ProhibitCommit and save everything through one
 * AppServiceCommon.Commit, which then queues an asynchronous event-log send. SetContainerInfo must
 * be called before Picked or RefreshContainerType if edit data should be applied, and
 * SetPreProcess must be called before OneKeyDelete if a pre-step should run.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingSkuAllocationStrategy.Store;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess;
using Quantum.FrameWorkCore.WebUI;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Passes the context and both units of work to the base class and also keeps its own
    /// references to them for use in these methods.
    /// </summary>
    public class ShippingContainerAppService : ShippingOrderAppService
    {
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// Extension data passed to ShippingContainerService.SetExtendInfo by Picked and
        /// RefreshContainerType; it stays null unless SetContainerInfo was called on this instance
        /// first.
        /// </summary>
        private ShippingContainerEditDTO containerInfo;

        private IDataProcessor<shipping_detail_history> additionalProcess;
        /// <summary>
        /// Optional command run once by OneKeyDelete after all locks are taken and before any
        /// container is touched; when it is not set, that step is skipped through the
        /// null-conditional call.
        /// </summary>
        private ICommandProcessor preProcess;
        public ShippingContainerAppService(IWmsWorkContext unity,
                                           UnitOfWork<scmwmsContext> unitOfWork,
                                           UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public void SetAdditionalProcess(IDataProcessor<shipping_detail_history> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public void SetPreProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }

        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        /// <summary>
        /// 拣货包装
        /// </summary>
        /// <param name="shippingContainerId">装箱ID</param>
        public void Picked(string shippingContainerId,
                           List<SkuLpnSettingUsedInfoDTO> skuLpnSettingUsedInfos,
                           bool isDeleteContainerType = false, bool isAllowPicked = false)
        {
            // The service is resolved before the transaction starts, so a resolve failure never
            // reaches the rollback path.
            var shippingContainerService = unity.Resolve<ShippingContainerService>();
            // Init, edit, pick and container-type refresh all share this ReadCommitted
            // transaction, so they commit or roll back as one unit.
            using (var transaction = unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    shippingContainerService.Init(shippingContainerId);
                    shippingContainerService.SetExtendInfo(containerInfo);
                    shippingContainerService.Edit();
                    // Picked is skipped only when isAllowPicked is true and the container is
                    // already picked; with isAllowPicked false it is always called, and an
                    // already-picked container is left for the service to handle.
                    if (!isAllowPicked || !shippingContainerService.IsPicked)
                        shippingContainerService.Picked();
                    // A null list skips the container-type refresh, but an empty list still calls
                    // it.
                    if (skuLpnSettingUsedInfos != null)
                    {
                        shippingContainerService.RefreshContainerType(skuLpnSettingUsedInfos, isDeleteContainerType);
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // A failing rollback is only logged at debug level so that the original
                    // exception is the one logged and rethrown; the bare throw keeps its stack
                    // trace.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch(Exception a)
                    {
                        LogEx.LogDebug(a.Message);
                    }
                    LogExExt.LogError(ex);
                    throw;
                }
            }
        }


        public void RefreshContainerType(string shippingContainerId,
                             List<SkuLpnSettingUsedInfoDTO> skuLpnSettingUsedInfos)
        {
            // Uses the provider's default isolation level, unlike the explicit ReadCommitted in
            // Picked.
            using (var transaction = unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var shippingContainerService = unity.Resolve<ShippingContainerService>();
                    shippingContainerService.Init(shippingContainerId);
                    shippingContainerService.SetExtendInfo(containerInfo);
                    shippingContainerService.Edit();
                    // The container-type delete flag is always false on this path; only Picked can
                    // pass true.
                    shippingContainerService.RefreshContainerType(skuLpnSettingUsedInfos, false);

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        transaction.Rollback();
                    }catch(Exception a)
                    {
                        LogEx.LogDebug(a.Message);
                    }
                    LogExExt.LogError(ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Returns this so the call can be chained, for example SetContainerInfo(info).Picked(id,
        /// infos).
        /// </summary>
        public ShippingContainerAppService SetContainerInfo(ShippingContainerEditDTO containerInfo)
        {
            this.containerInfo = containerInfo;
            return this;
        }


        /// <summary>
        /// 回滚拣货到指定库位
        /// </summary>
        /// <param name="id">装箱id</param>
        /// <param name="lineId">装箱行号</param>
        /// <param name="pickId">拣货单号</param>
        /// <param name="toLoc">目标库位</param>
        public void CancelPickToLoc(string id,
                                    decimal lineId,
                                    string pickId,
                                    string toLoc,
                                    decimal? pickedQty)
        {
            // Finds the container detail line matching container id, pick id and line id, reading
            // only the order and SKU that CancelPickToNew needs.
            var pickedDetail = unity.Resolve<CrudRepositoryBase>()
                    .GetQueryableByQuery<shipping_container_detail>(
                        n => n.SHIPPING_CONTAINER_ID == id
                        && n.PICK_ID == pickId
                        && n.LINE_ID == lineId)
                    .Select(n => new { n.SHIPPING_ORDER_ID, n.SKU_ID })
                    .FirstOrDefault();
            // 正常情况不可能为空
            if (pickedDetail == null)
                throw new BusinessException(string.Format(C.R("Outbound_001249"),
                                                   id,
                                                   lineId,
                                                   pickId));

            // These locals shadow the class fields of the same names and configure PickAppService
            // only, not this instance.
            var pickAppService = unity.Resolve<PickAppService>();
            var preProcess = unity.Resolve<ShippingContainerDetailPickGenerateDataProcess>();
            var additionalProcess = unity.Resolve<InvMovePickAdditionalProcess>();
            // Init runs before the processors are handed over. The same
            // ShippingContainerDetailPickGenerateDataProcess instance serves as both pre-process
            // and generate-process. The move process carries the target location.
            preProcess.Init(id, lineId, pickId, pickedQty);
            additionalProcess.Init(toLoc);
            pickAppService.SetPreProcess(preProcess);
            pickAppService.SetGenerateProcess(preProcess);
            pickAppService.SetAdditionalProcess(additionalProcess);
            pickAppService.CancelPickToNew(pickedDetail.SHIPPING_ORDER_ID, pickedDetail.SKU_ID);
        }


        /// <summary>
        /// 取消出库
        /// </summary>
        /// <param name="id">装箱Id</param>
        public void CancelShipping(string id)
        {
            // Cancels shipping for one container under a lock named CancelShipping, keyed by
            // container id and warehouse; using var holds the lock until the method returns.
            var shippingContainerCache = unity.Resolve<CacheShippingContainerRelatedData>();
            var shippingOrderCache = unity.Resolve<CacheShippingOrderRelatedData>();
            var cancelShippingProcessor = unity.Resolve<ShippingProcessor>();
            var shippingContainer = unity.Resolve<ShippingContainerServiceNew>();
            var loadOrderService = unity.Resolve<LoadOrderService>();

            using var manager =
                QuantumLockManagerProxy
                    .GetQuantumLockManager("CancelShipping", id);
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            manager.Lock();

            // Register loads this container's details into the cache, and GetDetails below reads
            // them back.
            shippingContainerCache.Register(id);

            // Blocks commits by the services called below, so every change is saved only by
            // AppServiceCommon.Commit at the end.
            this.UnitOfWorkWrap.ProhibitCommit();

            var containers = shippingContainerCache.GetDetails();

            // Each shipping order in the container is cancelled separately, using only the history
            // rows whose PICK_ID appears in that order's container lines.
            foreach (var item in containers.GroupBy(a => a.SHIPPING_ORDER_ID)
                                            .ToDictionary(n => n.Key, n => n.ToList()))
            {
                //获取需要取消出库的出库单集合
                shippingOrderCache.Register(item.Key, null);

                // A new filter is built for each order, so PICK_ID lists from one order never
                // carry over to the next.
                DefaultLambdaExpression<shipping_detail_history> containerExpression =
                    new DefaultLambdaExpression<shipping_detail_history>();

                if (!StringHelper.IsEmpty(item.Value))
                {
                    // 要抵扣的信息
                    containerExpression.Contains("PICK_ID", item.Value.Select(n => n.PICK_ID).ToList());
                }

                var expression = containerExpression.GetExpression();
                var shippingHistorys = shippingOrderCache.GetShippingHistoryDetails(expression);

                // An order with no matching history rows throws here, before the commit, so no
                // cancellation from earlier orders is saved.
                if (!shippingHistorys.Any())
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]对应出库单[{2}]没有需要取消发货的数据"),
                                                       C.R("SHIPPING_CONTAINER_ID"),
                                                       id,
                                                       item.Key));
                }

                // The same processor instance is reused for every order, so its settings are
                // applied again on each pass before Cancel.
                cancelShippingProcessor.SetLoadShip(true);

                cancelShippingProcessor.SetCancelProcessData(shippingHistorys);

                cancelShippingProcessor.DisabledAutoCommit();

                cancelShippingProcessor.Cancel(item.Key);
            }

            // Only load rows already in Shipped status are reversed, with one CancelShipping call
            // per load id carrying that load's rows.
            var loadList = loadOrderService.GetLoadDetailsByContainerId(id)
                                           .Where(a => a.LOAD_STATUS == LoadOrderStatus.Shipped.ToString())
                                           .ToList();

            foreach (var load in loadList.GroupBy(a => a.LOAD_ID).ToDictionary(n => n.Key, n => n.ToList()))
            {
                loadOrderService.CancelShipping(load.Key, load.Value.ToList());


            }


            shippingContainer.Init(id);

            // The container falls back to Load if any shipped load rows were found, otherwise to
            // Review; for example, two shipped load rows give Load.
            shippingContainer.SetPrestatus(loadList.Count() > 0 ? ShippingContainerStatus.Load : ShippingContainerStatus.Review);

            shippingContainer.CancelShipping();

            // The event log is sent only after a successful commit and runs asynchronously in a
            // task context scoped to the warehouse.
            AppServiceCommon.Commit(this, () =>
            {
                TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),
            taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));
            });
        }

        /// <summary>
        /// Ships containers for the given orders. It first collects the pick ids of pick lines
        /// already in Shipped order status, then the containers whose detail lines match both those
        /// orders and those picks.
        /// </summary>
        public void ShippingByOrderId(List<string> orderIds)
        {
            var main = unity.Resolve<CrudRepositoryBase>();
            var pickIds = main.GetQueryableByQuery<shipping_pick_detail>(c => orderIds.Contains(c.SHIPPING_ORDER_ID) &&
            c.ORDER_STATUS_SC == OrderStatus.Shipped).Select(c => c.PICK_ID).Distinct().ToList();
            var containerIds = main.GetQueryableByQuery<shipping_container_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) &&
            pickIds.Contains(n.PICK_ID)).Select(m => m.SHIPPING_CONTAINER_ID).Distinct().ToList();

            // With no matching container it returns before taking any lock or changing anything.
            if(containerIds.Count == 0)
            {
                return;
            }

            var shippingContainerServiceNew = unity.Resolve<ShippingContainerServiceNew>();
            using var manager = QuantumLockManagerProxy
                .GetQuantumLockManager("ShippingContainerShipping");
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            // One manager locks every container before any change is made; all the locks are held
            // until the manager is disposed at method exit.
            foreach (var containerId in containerIds)
            {
                manager.Init(containerId);
                manager.Lock();
            }

            UnitOfWorkWrap.ProhibitCommit();

            // The loop variable holds container ids despite its name.
            foreach (var orderId in containerIds)
            {
                shippingContainerServiceNew.Init(orderId);

                //出库状态小于装箱状态才允许进行出库
                if (!shippingContainerServiceNew.IsShipped)
                    shippingContainerServiceNew.Shipping();
            }


            AppServiceCommon.Commit(this, () =>
            {
                TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),
                    taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));

            });

        }
        /// <summary>
        /// 批量出库
        /// </summary>
        /// <param name="orderIds"></param>
        public void BatchShipping(List<string> orderIds)
        {
            // The ids passed in are used directly as container ids for both locking and Init.
            var main = unity.Resolve<CrudRepositoryBase>();

            var shippingContainerServiceNew = unity.Resolve<ShippingContainerServiceNew>();
            using var manager = QuantumLockManagerProxy
                .GetQuantumLockManager("ShippingContainerShipping");
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            foreach (var containerId in orderIds)
            {
                manager.Init(containerId);
                manager.Lock();
            }

            UnitOfWorkWrap.ProhibitCommit();

            // Unlike ShippingByOrderId, there is no IsShipped check, so Shipping is called on
            // every container in the list.
            foreach (var orderId in orderIds)
            {
                shippingContainerServiceNew.Init(orderId);

                shippingContainerServiceNew.Shipping();
            }


            AppServiceCommon.Commit(this, () =>
            {
                TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),
                    taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));

            });

        }

        /// <summary>
        /// 批量取消完成
        /// </summary>
        /// <param name="containerIds"></param>
        public void CancelShipping(List<string> containerIds)
        {
            // An empty list throws before any lock is taken.
            CheckHasData(containerIds);

            // This overload resolves the service through its interface and cancels each container
            // fully inside the single deferred commit.
            var shippingContainerServiceNew = unity.Resolve<IShippingContainerServiceNew>();

            using var manager = QuantumLockManagerProxy
                .GetQuantumLockManager("ShippingContainerCancelShipping");
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            foreach (var containerId in containerIds)
            {
                manager.Init(containerId);
                manager.Lock();
            }

            UnitOfWorkWrap.ProhibitCommit();

            foreach (var containerId in containerIds)
            {
                shippingContainerServiceNew.Init(containerId);

                shippingContainerServiceNew.CancelShipping();
            }


            AppServiceCommon.Commit(this, () =>
            {
                TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),
                                  taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));

            });
        }


        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="containerIds"></param>
        public void OneKeyDelete(List<string> containerIds, int? allowMaxStatus = null)
        {
            // Deletes each container after optionally undoing its shipping and review, all inside
            // one deferred commit.
            CheckHasData(containerIds);
            var shippingContainerServiceNew =
                unity.Resolve<IShippingContainerServiceNew>();
            using var manager = QuantumLockManagerProxy
                .GetQuantumLockManager("ShippingContainerDeleteAll");
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            foreach (var containerId in containerIds)
            {
                manager.Init(containerId);
                manager.Lock();
            }

            UnitOfWorkWrap.ProhibitCommit();

            preProcess?.Exceute();

            // The steps for each container run in order: cancel shipping, cancel review, delete.
            // IsReviewed is read after CancelShipping may have changed the container's state.
            foreach (var containerId in containerIds)
            {
                shippingContainerServiceNew.Init(containerId);
                // With allowMaxStatus null, neither cancel runs and DeleteAll is called directly
                // whatever the status. Otherwise each cancel runs only when allowMaxStatus reaches
                // that status and the container is in it.
                if (allowMaxStatus != null &&
                     allowMaxStatus >= ShippingContainerStatus.Shipped &&
                     shippingContainerServiceNew.IsShipped)
                    shippingContainerServiceNew.CancelShipping();
                if (allowMaxStatus != null &&
                    allowMaxStatus >= ShippingContainerStatus.Review &&
                     shippingContainerServiceNew.IsReviewed)
                    shippingContainerServiceNew.CancelReview();

                shippingContainerServiceNew.DeleteAll();
            }

            AppServiceCommon.Commit(this, () =>
            {
                TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),
                                  taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));

            });
        }

        /// <summary>
        /// An empty list raises a BusinessException; a null list fails on Count with a
        /// NullReferenceException.
        /// </summary>
        private void CheckHasData(List<string> shippingContainerIds)
        {
            if (shippingContainerIds.Count == 0)
            {
                throw new BusinessException("没有可处理的容器");
            }
        }
    }
}
