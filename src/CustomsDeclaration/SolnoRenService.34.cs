/*
 * Seals a shipping container's packing and records it on a load order. Each public method runs
 * under a lock on the container id and inside one database transaction. In that order, they
 * initialise the container and load-order services, run AllPcReview, add the container as a load
 * transfer detail and copy order data onto the load order. They then commit the unit of work and
 * the transaction, and send the review message only after both commits.
 * MatchLoadOrderAndSealingPacking first checks the container's orders and gets or creates a load,
 * while SealingPacking uses the order's existing LOAD_ID and updates packing info. On any failure
 * the transaction is rolled back and the exception rethrown.
 */
using Quantum.FrameWorkCore;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.WebUI;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.IModels;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO;
using Quantum.SCM.Ext;
using SCM.WMS7.DTO.Panda;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Processor.Validation.Customized.SolnoRen;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// Unlike SealingPacking, an empty shippingContainerId is not rejected before the container
        /// lookup.
        /// </summary>
        public void MatchLoadOrderAndSealingPacking(string shippingContainerId, string loadId)
        {
            var loadorderService = unity.Resolve<ILoadOrderService>();
            var shippingContainerService = unity.Resolve<IShippingContainerService>();

            var container = shippingContainerService.GetContainer2(shippingContainerId);

            // SetCurrentLoadId runs before the container existence check, so it runs even when the
            // method then throws.
            SetCurrentLoadId(loadId);
            //loadId为空，每次都新建Load
            if (string.IsNullOrEmpty(loadId))
            {
                // options is not declared in this method; the flag is set on that object before
                // the load order is resolved inside the transaction.
                options.ForceNewload = true;
            }

            if (container == null)
            {
                throw new BusinessException((string.Format("{0}[{1}]不存在或已删除", C.R("SHIPPING_CONTAINER_ID"), shippingContainerId).R()));
            }

            //并行处理加锁
            using (var tr = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerAllReview", shippingContainerId))
            {
                // The lock is keyed by the lock name, the container id and the warehouse id, which
                // must be set before Lock is called.
                tr.SetWhId(CommonMethod.GetWhGid(unity));

                // SealingPacking uses the same lock name, so the two methods cannot run at the
                // same time for one container.
                tr.Lock();

                //检查订单必控
                var orderIds = shippingContainerService.GetShippingOrderIds(shippingContainerId);
                // Only the first order id is used after this check; orderIds.First() throws
                // InvalidOperationException if the list is empty.
                CheckShippingContainerHasMultiOrder(shippingContainerId, orderIds);

                //订单相关信息注册到缓存
                var orderId = orderIds.First();

                var orderRelatedCache = unity.Resolve<CacheShippingOrderRelatedData>();
                // The cache is registered for that single order before the transaction opens, and
                // CheckOrderExist reads from it.
                orderRelatedCache.Register(orderId);

                //检查订单是否已删除
                CheckOrderExist(orderRelatedCache);

                // Everything from Init to the unit-of-work commit shares this transaction, so one
                // failing step undoes all of them.
                using (var transaction = unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        //初始化
                        shippingContainerService.Init(shippingContainerId);

                        //变更状态必控复核状态
                        shippingContainerService.CheckCanReview();

                        // SetLoadId runs before GetOrCreateLoadOrder, and loadorderService.Init is
                        // then given the returned load's LOAD_ID.
                        SetLoadId(loadorderService, orderRelatedCache);

                        var loadOrder = GetOrCreateLoadOrder(loadorderService, orderRelatedCache);

                        //关联载单
                        shippingContainerService.RelatedLoadOrder = loadOrder;

                        //围绕载单，初始化载单相关
                        loadorderService.Init(loadOrder.LOAD_ID);

                        shippingContainerService.AllPcReview("N", "N", "Y", true, true);

                        loadorderService.AddLoadLoadTransferDetail(new List<shipping_container> { container });

                        //复核中记录列装载Cn
                        RecordContainerShippingOrderInfoToLoadOrder(loadorderService, shippingContainerService);

                        // The unit of work is committed inside the open transaction, which is
                        // committed next; SendReviewMessage runs only if both succeed.
                        unitofWork.Commit(true);

                        transaction.Commit();

                        shippingContainerService.SendReviewMessage(new List<shipping_container> { container });

                        return;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception rollbackex)
                        {
                            // A rollback failure is only logged at debug level, so the original
                            // exception still reaches the caller.
                            Quantum.FrameWorkCore.Log.LogEx.LogDebug(rollbackex.Message);
                        }

                        // throw ex rethrows the caught exception but resets its stack trace to
                        // this line; leaving the using blocks disposes the transaction and lock
                        // objects.
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// 普通模式下的集装箱封箱
        /// </summary>
        public void SealingPacking(string shippingContainerId, string containerFlag, decimal? containerWgt)
        {
            // The empty id is rejected here, before any service is resolved or any lock is taken.
            if (string.IsNullOrEmpty(shippingContainerId))
            {
                throw new BusinessException(string.Format("CustomsDeclaration_000260".R(), "SHIPPING_CONTAINER_ID".R()).R());
            }
            var loadorderService = unity.Resolve<ILoadOrderService>();
            var shippingContainerService = unity.Resolve<IShippingContainerService>();

            var container = shippingContainerService.GetContainer2(shippingContainerId);
            if (container == null)
            {
                throw new BusinessException(string.Format("ShippingWaveStockupModeStrategy_Store_000001".R(), "SHIPPING_CONTAINER_ID".R(), shippingContainerId).R());
            }

            //并行处理加锁
            using (var tr = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerAllReview", shippingContainerId))
            {
                tr.SetWhId(CommonMethod.GetWhGid(unity));

                tr.Lock();

                using (var transaction = unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        shippingContainerService.Init(shippingContainerId);

                        //初始化
                        loadorderService.Init(shippingContainerService.Order.LOAD_ID);

                        // Packing info is updated before AllPcReview, inside the same transaction
                        // as the review.
                        UpdatePackingInfo(shippingContainerService, containerFlag, containerWgt);
                        shippingContainerService.AllPcReview("N", "N", "Y", true, true);

                        loadorderService.AddLoadLoadTransferDetail(new List<shipping_container> { container });

                        //复核中记录列装载Cn
                        RecordContainerShippingOrderInfoToLoadOrder(loadorderService, shippingContainerService);

                        unitofWork.Commit(true);
                        transaction.Commit();

                        shippingContainerService.SendReviewMessage(new List<shipping_container> { container });
                        return;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception rollbackex)
                        {
                            Quantum.FrameWorkCore.Log.LogEx.LogDebug(rollbackex.Message);
                        }

                        throw ex;
                    }
                }
            }
        }

        private void RecordContainerShippingOrderInfoToLoadOrder(ILoadOrderService loadOrderService, IShippingContainerService shippingContainerService)
        {
            // Derives the order ids from the container of the already initialised Order.
            RecordContainerShippingOrderInfoToLoadOrder(loadOrderService, shippingContainerService.GetShippingOrderIds(shippingContainerService.Order.SHIPPING_CONTAINER_ID));
        }

        private void RecordContainerShippingOrderInfoToLoadOrder(ILoadOrderService loadOrderService, List<string> orderIds)
        {
            var checkTool = unity.Resolve<LoadOrderSealingPackingCompletedValidation>();
            try
            {
                // Any exception from Valid is swallowed and the method returns, leaving the load
                // order unchanged.
                checkTool.Valid(loadOrderService.LoadOrder);
            }
            catch
            {
                return;
            }

            // Groups the view rows by external order id and takes the minimum carrier id and the
            // minimum carrier name separately, so the two values in one group may come from
            // different rows.
            var orders = repo.GetQueryableByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false)
                .GroupBy(n => n.EXTERNAL_ORDER_ID)
                .Select(n => new { EXTERNAL_ORDER_ID = n.Key, CARRIER_ID = n.Min(m => m.CARRIER_ID), CARRIER_NAME = n.Min(m => m.CARRIER_NAME) })
                .ToList();

            if (orders.Count == 0) { return; }

            // Empty external ids are left out of the list, but their group can still supply the
            // carrier below.
            var sns = orders.Where(n => !string.IsNullOrEmpty(n.EXTERNAL_ORDER_ID)).Select(n => n.EXTERNAL_ORDER_ID).ToList();

            var loadOrder = loadOrderService.LoadOrder;
            // The carrier is filled only when the load has none, taking the first grouped result.
            if (string.IsNullOrEmpty(loadOrder.CARRIER_ID))
            {
                var first = orders.First();
                loadOrder.CARRIER_ID = first.CARRIER_ID;
                loadOrder.CARRIER_NAME = first.CARRIER_NAME;
            }

            // Merges the new ids with the comma-split existing ones, removing duplicates, then
            // sorts them; for example, existing "B,A" with new A and C gives A, B, C, which is
            // then passed to Plain(500).
            loadOrder.ORDER_EXTERNAL_ID = sns.Union(string.IsNullOrEmpty(loadOrder.ORDER_EXTERNAL_ID) ? new string[0] : loadOrder.ORDER_EXTERNAL_ID.Split(',')).OrderBy(n => n).ToList().Plain(500);
        }
    }
}
