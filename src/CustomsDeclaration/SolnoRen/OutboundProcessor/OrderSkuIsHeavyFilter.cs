/*
 * Decides per shipping order whether the allocation rule keeps its WholeOrderQtyStrategy entries.
 * Init registers the order with the related-data cache and clears the detail list, then Exceute
 * asks IsAssignStrategy. That check allows the strategy only when no SKU of the order has a
 * sku_udf row for its owner marked other than heavy, and all lines have quantity 1 or all have
 * quantity 2. When allowed, the strategy's CONDITION_SQL is rewritten to demand free stock
 * covering the order quantity; otherwise those rule details are removed.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.OutboundProcessor
{
    /// <summary>
    /// 订单商品均为重货且数量均为1或均为2时启用全量分配策略，否则过滤掉全量分配策略
    /// </summary>
    public class OrderSkuIsHeavyFilter : IDataFilter<allocate_rule_detail>
    {
        /// <summary>
        /// 全量分配策略
        /// </summary>
        private const string strategyId = "WholeOrderQtyStrategy";

        private CacheShippingOrderRelatedData relatedData;

        private CrudRepositoryBase repo;

        private List<shipping_order_detail> details;

        private CacheRuleInfo cacheRuleInfo;

        public OrderSkuIsHeavyFilter(CacheShippingOrderRelatedData relatedData, CrudRepositoryBase repo, CacheRuleInfo cacheRuleInfo)
        {
            this.repo = repo;
            this.relatedData = relatedData;
            this.cacheRuleInfo = cacheRuleInfo;
            orderIsIsAssignStrategyDic = new Dictionary<string, bool>();   
        }

        /// <summary>
        /// Details are loaded on first access after each Init and then reused, so they reflect
        /// the order most recently registered.
        /// </summary>
        private List<shipping_order_detail> Details
        {
            get
            {
                if (details == null)
                {
                    details = relatedData.GetAllDetails();
                }
                return details;
            }
        }

        public void Init(string shippingOrderId)
        {
            relatedData.Register(shippingOrderId, null);
            // Clearing here forces the next Details read to load the newly registered order.
            details = null;
        }

        public List<allocate_rule_detail> Exceute(List<allocate_rule_detail> data)
        {
            if (IsAssignStrategy())
            {
                ReplaceWholeOrderQtyAllocateStrategySql();
                return data;
            }
            return data.Where(w => w.ALLOCATE_STRATEGY_ID != strategyId).ToList();
        }

        private void ReplaceWholeOrderQtyAllocateStrategySql()
        {
            var strategy = cacheRuleInfo.GetAllocateStagegy(strategyId);
            if (strategy is null)
            {
                return;
            }
            // The first line's quantity stands for all lines, because the strategy is only kept
            // when every line has the same quantity, 1 or 2.
            var orderQty = Details.FirstOrDefault()?.ORDER_QTY;
            // Free stock is INV_QTY minus allocated, picked, putaway, takeup and hold, so with
            // every line at quantity 2 the condition requires at least 2.
            strategy.CONDITION_SQL = $"AND(INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY) >= {orderQty}";
        }

        /// <summary>
        /// Results are cached by order id for the life of the filter, across Init calls, so each
        /// order is queried once.
        /// </summary>
        Dictionary<string, bool> orderIsIsAssignStrategyDic;

        private bool IsAssignStrategy()
        {
            var orderId = relatedData.OrderId;
            if (orderIsIsAssignStrategyDic.ContainsKey(orderId))
            {
                return orderIsIsAssignStrategyDic[orderId];
            }
            // False is stored first, so the early return on a non-heavy SKU leaves false cached.
            orderIsIsAssignStrategyDic.Add(orderId, false);
            var skuIds = Details.Select(s => s.SKU_ID).Distinct().ToList();
            // A SKU with no sku_udf row for the owner does not count as non-heavy here.
            var check = repo.GetQueryableByQuery<sku_udf>(n => n.OWNER_ID == relatedData.GetOrder().OWNER_ID
            && skuIds.Contains(n.SKU_ID)
            && n.SKU_UDF9 != "重", false).Any();
            if (check)
            {
                return orderIsIsAssignStrategyDic[orderId];
            }
            // Mixed quantities such as 1 and 2 match neither test and stay false.
            if (Details.All(a => a.ORDER_QTY == 1))
            {
                orderIsIsAssignStrategyDic[orderId] = true;
            }
            if (Details.All(a => a.ORDER_QTY == 2))
            {
                orderIsIsAssignStrategyDic[orderId] = true;
            }
            return orderIsIsAssignStrategyDic[orderId];
        }
    }
}
