/*
 * Splits wave preview rows into groups of orders whose SKU sets are similar, and reports which
 * rows in a group reach the similarity threshold. Execute loads each order's distinct SKU ids from
 * its detail lines and passes them to IOrderSkuSimilarity. It turns each similarity group into a
 * result holding that group's rows, and records the group against the result in resultMap.
 * GetInvalidDatas reads resultMap, so it only works on results from the latest Execute. The
 * per-order SKU cache lasts for the whole instance, so repeated calls only query orders not seen
 * before.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

using System;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateFunction
{
    /// <summary>
    /// 订单内相似度
    /// </summary>
    public class SkuSimilarityFunction : IWaveTemplateFunction
    {
        /// <summary>
        /// GetInvalidDatas compares SimilarityRate against this value inclusively, so a rate of
        /// exactly 80 is selected.
        /// </summary>
        private readonly static decimal invalidDatasThreshold = new decimal(80);

        private CrudRepositoryBase repo;

        private IOrderSkuSimilarity orderSkuSimilarity;

        private wave_template template;

        /// <summary>
        /// Keys are compared by reference, because WaveTemplateFunctionResult does not override
        /// equality; only the exact objects returned by Execute will match.
        /// </summary>
        private Dictionary<WaveTemplateFunctionResult, OrderSkuSimilarityGroupResult> resultMap;

        // key:订单id,value:sku id明细
        private Dictionary<string, List<string>> allOrderSkuDetails;

        public void Init(wave_template template)
        {
            this.template = template;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="orderSkuSimilarity">订单相似度计算</param>
        /// <param name="repo">基础仓储</param>
        public SkuSimilarityFunction(IOrderSkuSimilarity orderSkuSimilarity, CrudRepositoryBase repo)
        {
            this.orderSkuSimilarity = orderSkuSimilarity;

            this.repo = repo;

            this.allOrderSkuDetails = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// The waves grouped by the SKU similarity of their orders (IOrderSkuSimilarity over each order's SKUs, read once per order
        /// from its lines, in the order the waves come): one result per similarity group, holding the rows of its orders in group order.
        /// </summary>
        public List<WaveTemplateFunctionResult> Execute(List<WavePreViewDTO> waves)
        {
            var orderIds = waves.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // The SKU cache is never cleared, so an order loaded in an earlier call keeps its
            // earlier SKU list.
            var missing = orderIds.Where(n => !allOrderSkuDetails.ContainsKey(n)).ToList();
            if (missing.Count > 0)
            {
                // One query covers all uncached orders, and the rows are then split per order in
                // memory.
                var details = repo.GetQueryableByQuery<shipping_order_detail>(n => missing.Contains(n.SHIPPING_ORDER_ID), false)
                    .Select(n => new { n.SHIPPING_ORDER_ID, n.SKU_ID }).ToList();
                // An order with no detail lines is cached as an empty list, so it is not queried
                // again. For example, lines SKU1, SKU2, SKU1 for order A give A → [SKU1, SKU2].
                missing.ForEach(id => allOrderSkuDetails[id] = details.Where(n => n.SHIPPING_ORDER_ID == id).Select(n => n.SKU_ID).Distinct().ToList());
            }
            var index = 0;
            // Orders with no SKUs are dropped here, so their rows appear in no group. Index
            // numbers only the kept orders, in first-seen order, while ToList enumerates them; the
            // owner is taken from the order's first wave row.
            var datas = orderIds.Where(id => allOrderSkuDetails[id].Count > 0).Select(id => new OrderSkuSimilarityData
            {
                OrderId = id,
                SkuOwnerId = waves.First(n => n.SHIPPING_ORDER_ID == id).OWNER_ID,
                Index = index++,
                SkuIds = allOrderSkuDetails[id]
            }).ToList();
            // The map is rebuilt on every call, so results from earlier calls stop being
            // recognised by GetInvalidDatas.
            resultMap = new Dictionary<WaveTemplateFunctionResult, OrderSkuSimilarityGroupResult>();
            if (datas.Count == 0)
            {
                return new List<WaveTemplateFunctionResult>();
            }
            foreach (var group in orderSkuSimilarity.Calculate(datas, new OrderSkuSimilarityOptions()))
            {
                // Rows are gathered in the group's order; within one order they keep their order
                // from waves.
                var result = new WaveTemplateFunctionResult
                {
                    Data = group.Results.SelectMany(r => waves.Where(n => n.SHIPPING_ORDER_ID == r.OrderId)).ToList()
                };
                resultMap.Add(result, group);
            }
            return resultMap.Keys.ToList();
        }

        /// <summary>
        /// Execute must run first, because resultMap is null until then. If the result is unknown,
        /// the caller's list is returned unchanged. Otherwise that list is ignored, and the rows of
        /// orders at or above the threshold are returned.
        /// </summary>
        public List<WavePreViewDTO> GetInvalidDatas(WaveTemplateFunctionResult result, List<WavePreViewDTO> resultInvalidDatas)
        {
            if (!resultMap.ContainsKey(result))
            {
                return resultInvalidDatas;
            }
            var orderIds = resultMap[result].Results.Where(n => n.SimilarityRate >= invalidDatasThreshold).Select(n => n.OrderId).ToHashSet();

            return result.Data.Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
        }
    }
}
