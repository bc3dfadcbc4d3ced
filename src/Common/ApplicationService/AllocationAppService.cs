/*
 * Allocates stock to the lines of shipping orders in two ways. WholeOrderAllocate loads the open
 * order lines into a shared order-data cache, locks every SKU for the owner, and hands each order
 * to OrderProcessAsPossible, which works through the lines in batches.
 * ChildThreadWholeOrderAllocate creates a child container, processor and unit of work for each
 * order. It commits that order only when none of its results failed. Both paths preload owner SKU
 * and allocation-rule caches from the first line's owner before any order is processed. The
 * setters inject strategy objects that are kept in fields for allocation, pick generation and
 * cancellation.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.DTO.Resquest;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService.Shipping;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Consts;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Allocate;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.Utilities;
using SCM.WMS7.Service.Common.Validate;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SWIFT.Quantum.Dto;
using Quantum.FrameWork.FactoryInterface;
using SCM.WMS7.Service.Common.ShippingWaveGeneratePickDetailStrategy.Interface;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Inerface;
using Dapper;
using Quantum.Framework;
using SCM.WMS7.Service.Tools;
namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 分配
    /// </summary>
    public partial class AllocationAppService : ShippingOrderAppService
    {
        /// <summary>
        /// Repository used for the read-only queries that load detail lots and the current highest
        /// pick-detail sequence number of each order.
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>
        /// Custom cancel-pick step, supplied from outside through SetCustomizeCanCelPickProcess.
        /// </summary>
        ICustomizeCanCelPickProcess customizeCanCelPickProcess;

        public void SetCustomizeCanCelPickProcess(ICustomizeCanCelPickProcess customizeCanCelPickProcess)
        {
            this.customizeCanCelPickProcess = customizeCanCelPickProcess;
        }

        /// <summary>
        /// 整单分配
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="detailFilter">过滤订单明细</param>
        public List<SyncResult> WholeOrderAllocate(List<string> orderIds, ShippingOrderAllocationOptions allocationOptions = null, DefaultLambdaExpression<shipping_order_detail> detailFilter = null)
        {

            // Collects the SyncResult entries of every order; each order's results are appended in
            // the order the orders are processed.
            List<SyncResult> result = new List<SyncResult>();

            var allocationProc = Unity.Resolve<AllocationProcessor>();
            var cacheRuleInfo = Unity.Resolve<CacheRuleInfo>();
            allocationProc.SetRuleData(cacheRuleInfo);//载入缓存中的规则数据
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            List<shipping_order_detail> shippingDetails = new List<shipping_order_detail>();
            // True only when the default filter below is built. It is passed on to
            // OrderProcessAsPossible, so a filter given by the caller is reported as false.
            var needFilter = false;
            //设置默认的订单行过来条件 如果有没有完全关闭
            if (detailFilter == null)
            {
                var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
                //分配时判断下剩余分配量 如果剩余分配量为0 不用进行分配处理
                detailFilter = new DefaultLambdaExpression<shipping_order_detail>(n => n.ORDER_QTY > n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY && !invalidStatus.Contains(n.ORDER_STATUS_SC));
                needFilter = true;
            }
            // Loads the cache without change tracking, unlike ChildThreadWholeOrderAllocate, which
            // turns tracking on.
            shippingRelatedData.IsNoTracking = true;
            shippingRelatedData.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), shippingDetails, new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>(), null, null, null, null, detailFilter.GetExpression(), null, null, null, null, null, null);
            if (!shippingDetails.Any())
                throw new BusinessException("没有需要处理的订单");
            var detailLots = _repo.GetByQuery<shipping_detail_lot>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), disableTracking: true);
            //找出每个订单的下一个拣货单明细序号，给捡货档创见使用
            var pickMaxSeqNoMap = _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false).GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => new
            {
                SHIPPING_ORDER_ID = n.Key,
                SEQ_NO = n.Max(m => m.SEQ_NO)
            }).ToList().ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());

            // Groups the filtered line IDs by order, so each order is processed with only its own
            // open lines.
            var processes = shippingDetails.Select(n => new { n.SHIPPING_ORDER_ID, n.LINE_ID }).ToList().GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => new
            {
                SHIPPING_ORDER_ID = n.Key,
                PROCESS_LINE_ID_LIST = n.Select(m => m.LINE_ID).ToList()
            });
            // Counts batches of up to 100 lines per order: 250 lines give (249)/100+1 = 3 batches.
            // The flag turns true only when the total over all orders exceeds 100; for example,
            // 101 single-line orders give 101.
            var hasManyBatches = processes.Sum(n => (n.PROCESS_LINE_ID_LIST.Count - 1) / 100 + 1) > 100;

            // SendOrderMessage runs as the processor's before-update hook for every order in this
            // call.
            allocationProc.BeforeUpdateOrderFunc = SendOrderMessage;
            SetIsRefreshOrder(false);

            var skus = shippingDetails.Select(n => n.SKU_ID).Distinct().ToArray();
            // The owner is taken from the first line only and is used for the caches and for every
            // SKU lock. Lines of other owners in the same call still use this owner.
            var skuOwnerId = shippingDetails.First().SKU_OWNER_ID ?? shippingDetails.First().OWNER_ID;
            //预缓存货主sku以及相关规则
            if (!string.IsNullOrEmpty(skuOwnerId))
            {
                var CacheOwnerInfo = Unity.Resolve<CacheOwnerInfo>();
                CacheOwnerInfo.CacheOutboundSkuInfos(skuOwnerId, skus);
                CacheOwnerInfo.CacheAllocateRuleInfo(cacheRuleInfo, skuOwnerId, skus);
            }

            // The grouping is built each time the delegate is called, so it reflects the cache's
            // details at that moment and not a snapshot taken here.
            Func<IEnumerable<IGrouping<decimal, shipping_order_detail>>> getLineGroups = () => shippingRelatedData.GetDetails().GroupBy(n => n.LINE_ID);
            foreach (var process in processes)
            {
                // Copied into a local so that the three delegates below each carry this order's ID
                // into the batch callbacks.
                var shippingOrderId = process.SHIPPING_ORDER_ID;
                Func<List<decimal>> getLineIds = () => process.PROCESS_LINE_ID_LIST;
                Action<BatchProcess<decimal>> allocateBatch = batch => AllocateOrderBatch(shippingOrderId, batch, allocationProc, allocationOptions, shippingRelatedData, detailLots, pickMaxSeqNoMap);
                Func<List<shipping_order_detail>, decimal> getBatchQty = details => GetOrderBatchQty(shippingOrderId, details);
                // NoWait lock scope named AutoAllocate. It is disposed when this order's
                // processing ends, even if allocation throws.
                using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", (string)null, (decimal?)null, QuantumLockManagerProxy.LockCondition.NoWait, (string)null, (string)null, (string)null))
                {
                    lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    // Takes one lock for each distinct SKU in the cached details, all under the
                    // single skuOwnerId, before any batch of the order runs.
                    foreach (var skuId in shippingRelatedData.GetDetailSkuIds())
                    {
                        lockManager.Init(skuOwnerId, null, QuantumLockManagerProxy.LockCondition.NoWait, skuId, null);
                        lockManager.Lock();
                    }
                    result.AddRange(OrderProcessAsPossible<shipping_order_detail>(shippingOrderId, "自动分配", getLineIds, getLineGroups, allocateBatch, getBatchQty, allocationProc, needFilter, hasManyBatches));
                }
            }
            return result;
        }

        /// <summary>
        /// Stores the strategy that generates allocation details; it is kept in the generateProcess
        /// field.
        /// </summary>
        public void SetGenerateProcess(IGenerateShippingAllocateDetailProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }
        public void SetCancelGenerateProcess(IGenerateShippingPickDetailProcess generateCancelProcess)
        {
            this.generateCancelProcess = generateCancelProcess;
        }

        /// <summary>
        /// Stores the command processor kept in preProcess.
        /// </summary>
        public void SetPreProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }
        public void SetCancelAdditionalProcess(IPickAdditionProcess additionalProcess)
        {
            cancelAdditionalProcess = additionalProcess;
        }


        /// <summary>
        /// Guard that throws a BusinessException when the query found no detail rows to allocate.
        /// </summary>
        void CheckHasDetails(List<ShippingPickDetailQueryDTO> details)
        {
            if (!details.Any())
                throw new BusinessException("没有需要分配的订单明细数据,请检查!");
        }

        /// <summary>
        /// Guard that throws a BusinessException when the map of pick details to cancel quantities
        /// is empty.
        /// </summary>
        void CheckHasCancelDetails(Dictionary<shipping_pick_detail, decimal> details)
        {
            if (!details.Any())
                throw new BusinessException("没有需要取消分配的订单明细数据!");
        }


        IGenerateShippingAllocateDetailProcess generateProcess;

        IGenerateShippingPickDetailProcess generateCancelProcess;

        IPickAdditionProcess cancelAdditionalProcess;

        ICommandProcessor preProcess;

        AllocationProcessor allocationProcessor;


        /// <summary>
        /// 大批量订单分配服务
        /// </summary>
        /// <param name="orderIds"></param>
        public List<SyncResult> ChildThreadWholeOrderAllocate(List<string> orderIds, ShippingOrderAllocationOptions allocationOptions = null)
        {

            List<SyncResult> result = new List<SyncResult>();
            var cacheRuleInfo = Unity.Resolve<CacheRuleInfo>();
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            // Tracking stays on here because the order rows are later attached to each order's own
            // unit of work and committed from it.
            shippingRelatedData.IsNoTracking = false;
            List<shipping_order_detail> shippingDetails = new List<shipping_order_detail>();
            var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
            shippingRelatedData.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), shippingDetails, new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>(), null, null, null, null, n => n.ORDER_QTY > (n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY) && !invalidStatus.Contains(n.ORDER_STATUS_SC), null, null, null, null, null, null);
            if (!shippingDetails.Any())
                throw new BusinessException("没有需要处理的订单");
            var detailLots = _repo.GetByQuery<shipping_detail_lot>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), disableTracking: true);
            //找出每个订单的下一个拣货单明细序号，给捡货档创见使用
            var pickMaxSeqNoMap = _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false).GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => new
            {
                SHIPPING_ORDER_ID = n.Key,
                SEQ_NO = n.Max(m => m.SEQ_NO)
            }).ToList().ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());

            var skus = shippingDetails.Select(n => n.SKU_ID).Distinct().ToArray();
            // As in WholeOrderAllocate, the first line decides the owner for the caches of all
            // orders in this call.
            var skuOwnerId = shippingDetails.First().SKU_OWNER_ID ?? shippingDetails.First().OWNER_ID;
            //预缓存货主sku以及相关规则
            var CacheOwnerInfo = Unity.Resolve<CacheOwnerInfo>();
            if (!string.IsNullOrEmpty(skuOwnerId))
            {
                CacheOwnerInfo.CacheOutboundSkuInfos(skuOwnerId, skus);
                //未直接在CacheOwnerInfo内部Resolve CacheRuleInfo，防止循环引用
                CacheOwnerInfo.CacheAllocateRuleInfo(cacheRuleInfo, skuOwnerId, skus);
            }

            var orderWH = CommonMethod.GetWh(Unity);
            // Defaults that apply only when the caller passes no options: part allocation is off,
            // and details are not reloaded.
            allocationOptions = allocationOptions ?? new ShippingOrderAllocationOptions() { AllowPartAllocation = false, IsNotReloadDetail = true, IsNewUpdateOrder = true, IsAutoCalcHasStockup = true, IsRecordAlreadyAllocateInvs = true };
            // Groups the originally loaded lines by order. The quantities set for processing below
            // come from these rows, not from the registered cache.
            foreach (var l in shippingDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
            {

                var shippingOrderId = l.Key;
                // Each order gets a fresh child container, so its processor and unit of work are
                // not shared with other orders.
                using (var ukt = SCM.WMS7.Service.Tools.UnityTool.GetCreateChildContainer(orderWH))
                {
                    AllocationProcessor allocationProc = ukt.Resolve<AllocationProcessor>();
                    try
                    {
                        var _unitofWork = ukt.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                        allocationProc.SetOptions(allocationOptions);
                        allocationProc.SetRuleData(cacheRuleInfo);
                        // Points the shared cache at this order, so the GetDetails and GetOrder
                        // calls that follow return this order's data.
                        shippingRelatedData.Register(shippingOrderId);
                        var orderDetails = shippingRelatedData.GetDetails();
                        // continue exits the using block, which disposes the child container, and
                        // adds no result for this order.
                        if (orderDetails.Count == 0)
                            continue;//没有订单明细的订单会引起普遍问题 尽量优化来保证不出现
                        // Supplies only this order's detail lots, together with the pick sequence
                        // map shared by all orders.
                        shippingRelatedData.InitData(null, null, null, null, null, null, null, null, null, detailLots.Where(n => n.SHIPPING_ORDER_ID == shippingOrderId).ToList(),
                           null, pickMaxSeqNoMap, null, null);
                        // Turns off the processor's own commit, so the outcome is decided below by
                        // the result check.
                        allocationProc.DisabledAutoCommit();
                        allocationProc.SetRelatedData(shippingRelatedData);//返点相关数据

                        allocationProc.SetOwnerData(CacheOwnerInfo);//返点货主数据
                        allocationProc.BeforeUpdateOrderFunc = () =>
                        {
                            _unitofWork.Tracking(shippingRelatedData.GetOrder());//强制追踪更新初始会被重置的单据和process状态
                            _unitofWork.Tracking(shippingRelatedData.GetOrderProcess());
                            _unitofWork.Trackings(shippingRelatedData.GetAllProcess());
                        };
                        _unitofWork.Trackings(orderDetails);
                        _unitofWork.ProhibitCommit();//因为返点数据中始终保留了订单详情，这样就必须保证此处的操作被忽略

                        // Maps each LINE_ID to its remaining quantity. Example: ORDER_QTY 10,
                        // allocated 3, picked 2 and shipped 0 give 5 for that line.
                        allocationProc.SetProcessData(
                            l.GroupBy(n => n.LINE_ID).ToDictionary(n => n.Key, n => n.Sum(p =>
                            p.ORDER_QTY - p.ALLOCATED_QTY - p.PICKED_QTY - p.SHIPPED_QTY)));

                        allocationProc.Exceute(shippingOrderId);
                        var processResult = allocationProc.GetProcessResult();
                        result.AddRange(processResult);
                        // Commits only if no result for this order is marked "N". ResetCommit
                        // comes first to undo the ProhibitCommit set before execution.
                        if (!processResult.Any(n => n.IS_OK == "N"))
                        {
                            _unitofWork.ResetCommit();
                            _unitofWork.Commit();
                            result.Add(new SyncResult { IS_OK = "Y", DATA_ID = shippingOrderId, ERROR_MSG = C.R("WebApiService_000224") });
                        }
                        else
                            _unitofWork.Reset();
                    }
                    catch (Exception ex)
                    {
                        // The exception message is recorded, and any results the
                        // processor produced before the exception are still appended.
                        result.Add(new SyncResult { IS_OK = "N", DATA_ID = shippingOrderId, ERROR_MSG = ex.Message ?? "" });
                        var processResult = allocationProc.GetProcessResult();
                        result.AddRange(processResult);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Before-update hook for WholeOrderAllocate; it passes this service's container to
        /// AppServiceCommon.SendMessage.
        /// </summary>
        void SendOrderMessage()
        {
            AppServiceCommon.SendMessage(this.Unity);
        }
    }
}
