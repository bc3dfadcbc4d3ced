/*
 * Packs shipping-order goods into shipping containers, cancels that packing, and answers read
 * queries on packed quantities and inventory by SKU. The scan-and-seal path works in a set order:
 * validate the input, lock the order and SKU, load the order into the cache, resolve the load id,
 * then open one transaction. Inside it, each container is created, picked, weighed and reviewed,
 * and all of them are attached to the load order. The review message is sent only after the
 * commit. Cancelling takes a per-container lock and runs its steps in one transaction as well;
 * every method works through the repo, unitofWork and unity members it inherits.
 */
using FluentFTP;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework.Log;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Validate;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryList;
using SCM.WMS7.DTO.Req;
using SCM.WMS7.DTO.Res;
using SCM.WMS7.DTO.Res.CustomsDeclaration;
using SCM.WMS7.DTO.Res.ShippingRelated;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ExportType;
using SCM.WMS7.Service.Common.ShippingRelated;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Lpn;
using SCM.WMS7.Service.Shipping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Model;
using Quantum.FrameWorkCore.Ioc;
using Quantum.Applications.Interface.Mongo;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Concurrent;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.Infrastructure.Service;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 查询已复核的发货订单下的商品汇总信息
        /// </summary>
        /// <returns></returns>
        public List<object> SearchReviewedSummaryInfo(string shippingOrderId)
        {
            // Selects the container detail rows that belong to the given shipping order.
            var query = repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId,false);
            // Collapses the rows into one entry per container and sums the quantity, so rows of 3
            // and 2 for container C1 become one entry, C1 with 5.
            var containerIdAndQtyList = query.Select(n => new { n.SHIPPING_CONTAINER_ID, n.SCONTAINER_QTY }).GroupBy(n => n.SHIPPING_CONTAINER_ID).Select(n => new { SHIPPING_CONTAINER_ID = n.Key, SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY) }).ToList();

            // With no containers there is nothing to look up, so an empty list is returned before
            // the status query runs.
            if (containerIdAndQtyList.Count == 0)
            {
                return new List<object>();
            }

            var shippingContainerIds = containerIdAndQtyList.Select(n => n.SHIPPING_CONTAINER_ID).ToList();

            // Loads the statuses of all the containers in one query instead of one query per
            // container.
            var containerInfoList = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), false).Select(n => new { n.SHIPPING_CONTAINER_ID, n.STATUS }).ToList();

            return containerIdAndQtyList.Select(n =>
            {
                // A container with no matching status row gets a null STATUS rather than being
                // dropped from the result.
                var statusInfo = containerInfoList.FirstOrDefault(m => m.SHIPPING_CONTAINER_ID == n.SHIPPING_CONTAINER_ID);
                return new
                {
                    n.SHIPPING_CONTAINER_ID,
                    n.SCONTAINER_QTY,
                    STATUS = statusInfo?.STATUS
                };
            }).Cast<object>().ToList();
        }

        /// <summary>
        /// Sets the detail's total gross weight to the SKU's unit gross weight in kilograms times
        /// the packed quantity, rounded to 6 decimals away from zero; for example 250 G per unit
        /// and a quantity of 4 gives 0.25 × 4 = 1.0. When the SKU has no gross weight, or a weight
        /// of zero or less, the total is left unchanged.
        /// </summary>
        private void UpdateShippingContainerDetailDimension(shipping_container_detail detail, string packId)
        {
            var sku = unity.Resolve<CacheOwnerInfo>().GetSku(detail.OWNER_ID, detail.SKU_ID, false);
            if (sku.GROSS_WGT > 0)
                detail.TOTAL_GROSS_WGT = Math.Round(GetWeight(sku.GROSS_WGT.Value, sku.GROSS_WGT_UOM).GetValueOrDefault() * detail.SCONTAINER_QTY.GetValueOrDefault(), 6, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Multiplies the value by a fixed factor for each known unit code; a null or unrecognised
        /// code is treated as kilograms and returned unchanged. For example, 2 LB gives 2 ×
        /// 0.45359237 = 0.90718474.
        /// </summary>
        private decimal? GetWeight(decimal value, string uom)
        {
            switch (uom)
            {
                case "KG":
                    return value * 1;
                case "TO":
                    return value * 1000;
                case "KT":
                    return value * 1000 * 1000;
                case "MG":
                    return value * (decimal)0.000001;
                case "OZ":
                    return value * (decimal)0.028;
                case "G":
                    return value * (decimal)0.001;
                case "LB":
                    return value * (decimal)0.45359237;
                case "TON":
                    return value * (decimal)0.907184740;
                default:
                    return value * 1;
            }
        }

        /// <summary>
        /// Writes the container flag and weight onto the service's current container and commits
        /// the unit of work at once. It returns quietly when the service holds no container.
        /// </summary>
        private void UpdatePackingInfo(IShippingContainerService shippingContainerService, string containerFlag, decimal? containerWgt)
        {
            var container = shippingContainerService.Order;

            if (container == null)
            {
                return;
            }

            container.CONTAINER_FLAG = containerFlag;
            container.CONTAINER_WGT = containerWgt;

            // A null weight counts as zero here, so the weight then falls back to the gross weight
            // of the carton whose id equals containerFlag, or to 0 when no such carton exists.
            if (containerWgt.GetValueOrDefault() == 0)
            {
                container.CONTAINER_WGT = repo.GetQueryableByQuery<carton>(n => n.CARTON_ID == containerFlag, false).Select(n => (decimal?)n.GROSS_WGT).FirstOrDefault() ?? 0;
            }
            repo.Update(container);
            unitofWork.Commit();
        }

        /// <summary>
        /// Does the same as UpdatePackingInfo but only marks the container as updated, so the
        /// caller's commit saves it.
        /// </summary>
        private void UpdatePackingInfoExt(IShippingContainerService shippingContainerService, string containerFlag, decimal? containerWgt)
        {
            var container = shippingContainerService.Order;

            if (container == null)
            {
                return;
            }

            container.CONTAINER_FLAG = containerFlag;
            container.CONTAINER_WGT = containerWgt;

            if (containerWgt.GetValueOrDefault() == 0)
            {
                container.CONTAINER_WGT = repo.GetQueryableByQuery<carton>(n => n.CARTON_ID == containerFlag, false).Select(n => (decimal?)n.GROSS_WGT).FirstOrDefault() ?? 0;
            }
            repo.Update(container);
        }

        /// <summary>
        /// 取消集单箱
        /// </summary>
        /// <param name="shippingContainerId"></param>
        public void CancelSealingPacking(string shippingContainerId)
        {
            // Passing false keeps the container's contents, and because hasReviewed then stays
            // true, the review is always cancelled whatever the container's status.
            CancelPacking(shippingContainerId, false);
        }

        /// <summary>
        /// 取消装箱
        /// </summary>
        /// <param name="shippingContainerId"></param>
        public void CancelPacking(string shippingContainerId, bool isClearSContainer = true)
        {
            // An empty id is rejected before any service is resolved or any lock is taken.
            if (string.IsNullOrEmpty(shippingContainerId))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000260"), C.R("SHIPPING_CONTAINER_ID"))));
            }

            var loadOrderService = unity.Resolve<ILoadOrderService>();
            var shippingContainerService = unity.Resolve<IShippingContainerService>();

            // The container must exist before the lock is acquired.
            if (shippingContainerService.GetContainer2(shippingContainerId) == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000001"), C.R("SHIPPING_CONTAINER_ID"), shippingContainerId)));
            }
            // Locks this container id under the ShippingContainerAllReview key, with one retry;
            // the using declaration releases the lock when the method exits, including when it
            // throws.
            using var few = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerAllReview", shippingContainerId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            few.SetWhId(CommonMethod.GetWhGid(unity));
            few.Lock();
            // Review cancellation, deletion and removal from the load transfer either all apply or
            // all roll back together.
            using var transaction = unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                shippingContainerService.Init(shippingContainerId);
                // The load order is initialised from the container's own LOAD_ID so that the
                // matching transfer detail can be removed afterwards.
                loadOrderService.Init(shippingContainerService.Order.LOAD_ID);
                bool hasReviewed = true;
                if (isClearSContainer)
                {
                    // In a full cancel, the review is undone only when the status has reached
                    // Review or beyond; a null status counts as the default value.
                    hasReviewed = shippingContainerService.Order.STATUS.GetValueOrDefault() >= SCM.WMS7.DTO.Enum.ShippingContainerStatus.Review;
                }
                if (hasReviewed)
                {
                    shippingContainerService.CancelReview(null, false);
                }
                if (isClearSContainer)
                {
                    shippingContainerService.DeleteAll();
                }
                // Removes this container from the load order's transfer details in both modes.
                loadOrderService.DeleteLoadLoadTransferDetail(new List<string> { shippingContainerId });
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // If the rollback itself fails, that error is only logged, and the original
                // exception is thrown again to the caller.
                try
                {
                    transaction.Rollback();
                }
                catch (Exception exRollback)
                {
                    LogEx.LogDebug(exRollback.Message);
                }
                throw ex;
            }
        }

        /// <summary>
        /// 按货主ID和发货单号、商品ID快速扫描单箱装箱并集箱
        /// </summary>
        /// <param name="customerId">货主ID</param>
        /// <param name="shippingOrderId">发货单ID</param>
        /// <param name="skuId">商品ID</param>
        /// <param name="containerFlag">箱标记(外箱条码，内包装箱条码)</param>
        /// <param name="containerWgt">包装重量(以略)</param>
        /// <param name="scontainerQty">使用的库存总量</param>
        /// <param name="scontainerCount">装箱数</param>
        /// <param name="serial">序列号</param>
        /// <returns>装箱ID</returns>
        public List<string> ScanAndSealingPacking(string customerId, string shippingOrderId, string skuId, string containerFlag, decimal? containerWgt, decimal scontainerQty, decimal scontainerCount, string serial = "")
        {
            // All required keys and both quantities must be present and positive before anything
            // is locked.
            if (string.IsNullOrEmpty(customerId))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000260"), C.R("CUSTOMER_ID"))));
            }
            if (string.IsNullOrEmpty(shippingOrderId))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000260"), C.R("SHIPPING_ORDER_ID"))));
            }
            if (string.IsNullOrEmpty(skuId))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000260"), C.R("SKU_ID"))));
            }
            if (scontainerQty <= 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000268"))));
            }
            if (scontainerCount <= 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000269"))));
            }
            CheckContainerCount(scontainerQty, scontainerCount);

            // Every container receives an equal share of the stock, so a total of 12 packed into 3
            // containers picks 4 in each.
            decimal pickQty = scontainerQty / scontainerCount;

            List<string> scontainerIdList = new List<string>();
            var loadOrderService = unity.Resolve<ILoadOrderService>();
            var shippingContainerService = unity.Resolve<IShippingContainerService>();
            var cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            // Locks on the shipping order together with the SKU, so two scans of the same SKU on
            // one order cannot pick at the same time.
            using var few = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerPick", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId);
            few.SetWhId(CommonMethod.GetWhGid(unity));
            few.Lock();
            // The order has to be registered in the cache first, because the existence check, the
            // load lookup and the UDF and partner reads all read from that cache.
            cacheShippingOrderRelatedData.Register(shippingOrderId);
            CheckOrderExist(cacheShippingOrderRelatedData);
            // SetLoadId fills the loadId used as the key of the next lock, so it must run before
            // that lock is created.
            SetLoadId(loadOrderService, cacheShippingOrderRelatedData);
            using (var fewLoadIdNew = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerCreate", loadId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                fewLoadIdNew.SetWhId(CommonMethod.GetWhGid(unity));
                // The ShippingContainerCreate lock is taken only when no load id was resolved; an
                // order that already has a load skips it.
                if (string.IsNullOrEmpty(loadId))
                {
                    fewLoadIdNew.Lock();
                }

                using (var transaction = unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        var udf = cacheShippingOrderRelatedData.GetUdf();
                        var partner = cacheShippingOrderRelatedData.GetParter();

                        List<SCM.WMS7.Model.Models.shipping_container> scontainerModelList = new List<SCM.WMS7.Model.Models.shipping_container>();

                        CheckLoadIdMatchOrder(loadOrderService, cacheShippingOrderRelatedData);
                        var loadOrder = GetOrCreateLoadOrder(loadOrderService, cacheShippingOrderRelatedData);

                        // 需要生成多少个装箱
                        var containerIds = shippingContainerService.GenerateIds(Convert.ToInt32(scontainerCount));
                        // All container ids are generated in one batch up front and then handed
                        // out one per loop pass in the order they were generated.
                        var scontainerIdQueue = new Queue<string>();
                        containerIds.ForEach(p => scontainerIdQueue.Enqueue(p));

                        for (int i = 0; i < scontainerCount; i++)
                        {
                            // The next pre-generated id is set on the service before
                            // CreateShippingContainer runs for this pass.
                            shippingContainerService.SetShippingContainerId(scontainerIdQueue.Dequeue());
                            // 创建装箱
                            var scontainerId = CreateShippingContainer(customerId, containerFlag, containerWgt, shippingContainerService, udf, partner, loadOrder);

                            // Re-initialises the service on the new container, attaching only the
                            // container and turning off automatic creation, before the pick.
                            shippingContainerService.Init(scontainerId, customerId)
                                .OnlyAttachContainer()
                                .SetAutoCreate(false);

                            // 拣货并集箱
                            shippingContainerService.SetPickShippingOrderIds(new List<string>() { shippingOrderId });
                            // The serial number is added before the pick, so it applies to this
                            // container's pick.
                            shippingContainerService.AddInvSerialNo(serial);
                            // Picks the per-container quantity of the SKU for the order's owner,
                            // limited to this one shipping order.
                            shippingContainerService.Pick(new ShippingContainerPickSkuDTO()
                            {
                                OwnerID = cacheShippingOrderRelatedData.GetOrder().OWNER_ID,
                                SkuId = skuId,
                                Qty = pickQty
                            }, false);

                            // 更新包装信息
                            UpdatePackingInfo(shippingContainerService, containerFlag, containerWgt);

                            // 复核
                            shippingContainerService.AllPcReview("N");

                            // The ids and models are collected for the return value, the load
                            // transfer and the review message.
                            scontainerIdList.Add(scontainerId);
                            scontainerModelList.Add(shippingContainerService.Order);
                        }

                        // After the loop, all the new containers are added to the load order as
                        // transfer details in a single call.
                        loadOrderService.Init(loadOrder.LOAD_ID);
                        loadOrderService.AddLoadLoadTransferDetail(scontainerModelList);
                        RecordContainerShippingOrderInfoToLoadOrder(loadOrderService, new List<string>() { shippingOrderId });

                        // Pending changes are saved before the database transaction is committed.
                        unitofWork.Commit();
                        transaction.Commit();
                        // The review message is sent only after a successful commit, so a
                        // rolled-back scan never announces its containers.
                        shippingContainerService.SendReviewMessage(scontainerModelList);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception exRollback)
                        {
                            LogEx.LogDebug(exRollback.Message);
                        }
                        throw ex;
                    }
                }
            }
            // Returns the container ids in the order they were created, one per container.
            return scontainerIdList;
        }

        /// <summary>
        /// 查询出出库单所属的货主ID，和所有的库存商品ID列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public object SearchInventorySkuIds(QueryModel search)
        {
            // First() throws when the search matches no inventory, and the owner is taken from the
            // first row alone.
            var invService = unity.Resolve<IInvService>();
            var queryable = invService.Search(new SearchParameters
            {
                QueryModel = search,
                PageInfo = new PageInfo
                {
                    IsPaging = false,
                },
            });

            return new
            {
                OWNER_ID = queryable.First().OWNER_ID,
                SKU_IDS = queryable.Select(n => n.SKU_ID).Distinct().ToList()
            };
        }


        /// <summary>
        /// 按库存商品ID分组查询库存商品ID和批次数量和可用量
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<object> SearchInventoryQtyGroupSku(QueryModel search)
        {
            // Groups the unpaged inventory view by SKU and sums the available and inventory
            // quantities across the SKU's lots. For example, two lots of one SKU with available
            // quantities 5 and 7 give 12; the owner is read from the first row of each group.
            var invService = unity.Resolve<IInvService>();
            var vinventorys = invService.VSearch(new SearchParameters
            {
                QueryModel = search,
                PageInfo = new PageInfo
                {
                    IsPaging = false,
                },
            });

            return vinventorys.GroupBy(n => n.SKU_ID).Select(n => new
            {
                OWNER_ID = n.First().OWNER_ID,
                SKU_ID = n.Key,
                AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY),
                INV_QTY = n.Sum(m => m.INV_QTY),
            }).Cast<object>().ToList();
        }
    }
}
