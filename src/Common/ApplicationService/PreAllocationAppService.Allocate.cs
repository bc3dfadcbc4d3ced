/*
 * Pre-allocates stock for a shipping order's detail lines, and cancels pre-allocation, by building
 * four delegates and passing them, with a PreAllocationProcessor, to the inherited
 * OrderProcessAsPossible. getPercentData gives the order line IDs to work on. getBatchData groups
 * the candidate rows by order line. batchProcessAction refills the shared
 * CacheShippingOrderRelatedData for one batch of line IDs. processLine runs the processor on one
 * group and returns its TotalAllocatedQty. Each method resolves one cache and one processor and
 * shares them across all four delegates, so processLine and the processor read whatever the latest
 * Fill and Register left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.UnitFork;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logging;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models.Alloction;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Command.OrderOperate;
using SCM.WMS7.DTO.Query.OrderOperate;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Command.Allocation;
using SCM.WMS7.DTO.Command.Dictionary;
using System.Linq.Expressions;
using System.Data;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models.Dictionary;
using Newtonsoft.Json;
using SCM.WMS7.Model.Models.Other;
using MySqlConnector;
using TupleAdapters;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Adds pre-allocation and its cancellation to the shipping-order service, using its Unity,
    /// UnitOfWorkWrap and OrderProcessAsPossible.
    /// </summary>
    public class PreAllocationAppService : ShippingOrderAppService
    {
        private CrudRepositoryBase _repo;

        public PreAllocationAppService(IWmsWorkContext Unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) :
            base(Unity, unitOfWork, unitOfWorkWrap)
        {
            // In this class only the cancel path reads _repo, to query preallocation rows.
            _repo = Unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 自动预分配
        /// </summary>
        public List<SyncResult> AutoProAllocateAsPossible(string shippingOrderId, List<decimal> lineIds = null)
        {
            //预分配处理器
            var preAllocationProc = Unity.Resolve<PreAllocationProcessor>();
            //页面提交的有效订单状态（只有新单才能预分配）
            var validStatus = new int[] { CommonStatus.New };

            //缓存出库单相关数据
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            // This first load keeps only the order's details whose ORDER_STATUS_SC is New.
            // Register then makes them the cache's current data for this order.
            shippingRelatedData.Fill(new List<string> { shippingOrderId }, details: new List<shipping_order_detail>(), detailFilter: n => n.SHIPPING_ORDER_ID == shippingOrderId && validStatus.Contains(n.ORDER_STATUS_SC));
            //注册缓存
            shippingRelatedData.Register(shippingOrderId);

            //描述：根据主SQL得到的ID集合
            //数据处理提供器
            Func<List<decimal>> getPercentData = () =>
            {
                // A line qualifies while it is still short of its order quantity and its
                // preallocation status is New, narrowed to lineIds when given. For example,
                // ORDER_QTY 10 with PREALLOCATED_QTY 4 qualifies, but 10 with 10 does not.
                var percentData = GetDetailProcessLineIds(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ORDER_QTY > n.PREALLOCATED_QTY && validStatus.Contains(n.PREALLOCATED_STATUS_SC), lineIds);

                return percentData;
            };
            //分批处理器
            Func<IEnumerable<IGrouping<decimal, shipping_order_detail>>> getBatchData = () =>
            {
                // Groups whatever details the cache holds when called by LINE_ID, so processLine
                // gets the rows of one line and works from its first row.
                var batchData = shippingRelatedData.GetDetails().GroupBy(n => n.LINE_ID);

                return batchData;
            };
            //批次处理
            Action<BatchProcess<decimal>> batchProcessAction = batchProcess =>
            {
                //数据已提交至存储时，禁止追踪
                shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;

                //获取当前处理批次号下的订单明细（注意：需要根据具体情况决定是否使用新方法防止内存占用大的问题，如果查询的订单明细数超过1000,强烈推荐使用）
                //.ToList()表达式转化不能使用OrderLineId.Contains(n.LINE_ID)
                var orderLineIds = batchProcess.GetProcessData();

                // The refill is keyed only by this batch's line IDs, with no status filter,
                // because the IDs already passed the status check in getPercentData.
                shippingRelatedData.Fill(new List<string> { shippingOrderId }, details: new List<shipping_order_detail>(), detailFilter: n => orderLineIds.Contains(n.LINE_ID));

                //注册缓存
                shippingRelatedData.Register(shippingOrderId);

                //获取货主SKU信息
                var ownerSkuInfos = shippingRelatedData.GetDetails();

                // With no details in the batch, no rule is set, so the processor keeps the rule of
                // the previous batch, if any.
                if (ownerSkuInfos.Count == 0)
                    return;

                //转化订单明细物料ID数组
                var skuIds = ownerSkuInfos.Select(n => n.SKU_ID).Distinct().ToArray();

                // Without a cached order header, owner SKU data is not cached and no rule is set.
                // Otherwise the rule comes from the batch's first detail and falls back to the
                // owner's rule. Other lines in the same batch that carry a different rule are not
                // consulted.
                if (shippingRelatedData.GetOrder() != null)
                {
                    //缓存货主SKU信息
                    var cacheOwnerInfo = Unity.Resolve<CacheOwnerInfo>();
                    // SKU_OWNER_ID takes precedence over OWNER_ID when caching the batch's
                    // distinct SKU infos.
                    cacheOwnerInfo.CacheOutboundSkuInfos(shippingRelatedData.GetOrder().SKU_OWNER_ID ??
                        shippingRelatedData.GetOrder().OWNER_ID, skuIds);

                    //获取预分配规则
                    var ruleId = ownerSkuInfos.FirstOrDefault()?.PREALLOCATE_RULE_ID ?? cacheOwnerInfo.GetOwner(shippingRelatedData.GetOrder().OWNER_ID)?.PREALLOCATE_RULE_ID;

                    //指定分配规则
                    preAllocationProc.SetPreAllocateRuleId(ruleId);
                }
            };
            //执行处理行
            Func<List<shipping_order_detail>, decimal> processLine = data =>
            {
                //Quantum平台锁
                using var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PreAllocate", shippingOrderId, skuId: data.First().SKU_ID);
                // The lock is keyed by operation, order and the group's first SKU. The using
                // declaration disposes it when the delegate returns, including when it throws.
                quantumLockManager.SetExpireTime(3000);
                //设置针对某仓库上锁,在分商品作业情况下,可支持不同仓库商品的并发操作
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                //调用锁
                quantumLockManager.Lock();
                //将出库单明细追踪到当前上下文
                UnitOfWorkWrap.Tracking(data.First());
                //预分配处理
                preAllocationProc.SetOptions(new ShippingOrderOptions { IsNewUpdateOrder = true, ProhibitUpdateOrder = true });
                // The processor instance is shared by all lines, so its options and flags are set
                // again before each Exceute.
                preAllocationProc.DisabledAutoCommit();
                preAllocationProc.IsUsedNewUpdateOrder = true;
                // The processor pre-allocates the lines the cache gives: this group's line only, then all lines again.
                shippingRelatedData.RegisterLines(data.First().LINE_ID);
                preAllocationProc.Exceute(shippingOrderId);
                shippingRelatedData.RegisterLines(null);

                // This group's quantity goes back to OrderProcessAsPossible as the line's result.
                return preAllocationProc.TotalAllocatedQty;
            };

            // The SyncResult list from the shared batch runner is the method's result.
            return OrderProcessAsPossible(shippingOrderId, "自动分配", getPercentData, getBatchData, batchProcessAction, processLine, preAllocationProc, true, false);
        }

        /// <summary>
        /// 取消预分配
        /// </summary>
        public List<SyncResult> CancelAllocateAsPossible(string shippingOrderId, List<decimal> lineIds = null, List<string> guids = null)
        {
            //预分配处理器
            var preallocationProc = Unity.Resolve<PreAllocationProcessor>();

            //缓存出库单相关数据
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            // This load takes the order with the cache's default detail loading, with no detail
            // filter.
            shippingRelatedData.Fill(new List<string> { shippingOrderId });

            // When guids is null or empty, every preallocation row of the order is included.
            // Otherwise only rows whose PREALLOCATE_ID is in guids are included.
            var filter = new DefaultLambdaExpression<shipping_preallocate_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
            if (guids != null && guids.Any())
            {
                filter.Contains("PREALLOCATE_ID", guids);
            }
            // The result is still a query, so the lineIds filter below runs in the store, not in
            // memory.
            var query = _repo.GetQueryableByQuery(filter.GetExpression());



            var preallocateDetails = new List<shipping_preallocate_detail>();
            // With lineIds null, every preallocation row of the query is loaded; with an empty list
            // none is loaded and the check below throws.
            if (lineIds != null)
            {
                preallocateDetails = query.Where(n => lineIds.Contains(n.ORDER_LINE_ID.Value)).ToList();
            }
            else
            {
                preallocateDetails = query.ToList();
            }

            if (preallocateDetails == null || !preallocateDetails.Any())
            {
                // The method stops here, before any delegate or lock exists, when nothing matches.
                throw new BusinessException("没有需要处理的数据");
            }

            //描述：根据主SQL得到的ID集合
            //数据处理提供器
            Func<List<decimal>> getPercentData = () =>
            {
                // Rebuilds the same order and guid filter so the line IDs come from the same rows
                // that were loaded above, narrowed by lineIds.
                var filter2 = new DefaultLambdaExpression<shipping_preallocate_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
                if (guids != null && guids.Any())
                {
                    filter2.Contains("PREALLOCATE_ID", guids);
                }

                var percentData = GetProcessLineIds<shipping_preallocate_detail>(filter2.GetExpression(), x => x.ORDER_LINE_ID.Value, lineIds, null, null);

                return percentData;
            };
            //分批处理器
            Func<IEnumerable<IGrouping<decimal, shipping_preallocate_detail>>> getBatchData = () =>
            {
                // Groups the rows loaded at the start and does not query again, so every batch
                // sees them as they were then.
                var batchData = preallocateDetails.GroupBy(n => n.ORDER_LINE_ID.Value);

                return batchData;
            };
            //批次处理
            Action<BatchProcess<decimal>> batchProcessAction = batchProcess =>
            {
                //数据已提交至存储时，禁止追踪
                shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;

                //获取当前处理批次号下的订单明细（注意：需要根据具体情况决定是否使用新方法防止内存占用大的问题，如果查询的订单明细数超过1000,强烈推荐使用）
                //.ToList()表达式转化不能使用OrderLineId.Contains(n.LINE_ID)
                var orderLineIds = batchProcess.GetProcessData().Cast<decimal>().ToArray();

                // The line IDs were turned into an array so the query can use Contains on them.
                shippingRelatedData.Fill(new List<string> { shippingOrderId }, details: new List<shipping_order_detail>(), detailFilter: n => orderLineIds.Contains(n.LINE_ID));
                //注册缓存
                shippingRelatedData.Register(shippingOrderId);

                // Unlike automatic pre-allocation, no rule is chosen here. Only the SKU infos of
                // the cached details are cached.
                if (shippingRelatedData.GetOrder() != null)
                {
                    //缓存货主SKU信息
                    Unity.Resolve<CacheOwnerInfo>().CacheOutboundSkuInfos(shippingRelatedData.GetOrder().SKU_OWNER_ID ??
                        shippingRelatedData.GetOrder().OWNER_ID, shippingRelatedData.GetDetailSkuIds());
                }
            };
            //执行处理行
            Func<List<shipping_preallocate_detail>, decimal> processLine = data =>
            {
                //将出库单明细追踪到当前上下文
                UnitOfWorkWrap.Tracking(shippingRelatedData.GetDetail(data.First().ORDER_LINE_ID.GetValueOrDefault()));

                // Cancel works on this group's preallocation rows, which all belong to one order
                // line.
                preallocationProc.SetShippingPreallocateDetail(data);
                // The header is updated once for all lines, after them (as the pre-allocation's own run).
                preallocationProc.IsUsedNewUpdateOrder = true;
                preallocationProc.Cancel(shippingOrderId);

                // The total is returned as this line's result, the same as in the allocate path.
                return preallocationProc.TotalAllocatedQty;
            };

            // The label and the processor are passed just as in the allocate path; only the
            // delegates differ.
            return OrderProcessAsPossible(shippingOrderId, "取消分配", getPercentData, getBatchData, batchProcessAction, processLine, preallocationProc, true, false);
        }


    }
}
