/*
 * Spreads one picked quantity of a SKU over the open stock-up lines of the cached shipping orders,
 * filling lines in query order and putting any excess on the last one. Init stores the cache, SKU
 * and quantity. InitProcessData, or the first GetProcessData call, loads the New and PartStockup
 * stock-up lines of those orders for the SKU, checks that some exist and computes the split, which
 * is kept in processData. GetProcessData then returns the share of one order, and OrderIds lists
 * the orders that received any quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration.SYVITIX.Outbound
{
    public class SYVITIXGenerateShippingStockupDetail : IGenerateShippingStockupDetailByOrder
    {
        /// <summary>
        /// Maps each stock-up line to the quantity assigned from this pick; null until the split is
        /// computed.
        /// </summary>
        private Dictionary<shipping_stockup_detail, decimal> processData;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Remaining quantity to place; CalcProcessData lowers it as lines take their share.
        /// </summary>
        private decimal pickQty;
        private CacheOwnerInfo ownerInfo;
        private CacheShippingOrderRelatedData shippingRelatedData;
        private string skuId;
        private string ownerId;
        private InvKey fromInvKey;
        private IWmsWorkContext unity;
        /// <summary>
        /// Only stock-up lines in these statuses are searched.
        /// </summary>
        private int[] uncompletedStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

        private List<stockup_rule_detail> stockupRuleDetails;

        public SYVITIXGenerateShippingStockupDetail(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo ownerInfo)
        {
            this.unity = unity;
            this.ownerInfo = ownerInfo;
            this.repo = repo;
        }

        public void Init(CacheShippingOrderRelatedData shippingRelatedData, InvKey fromInvKey, string ownerId, string skuId, decimal pickedQty)
        {
            pickQty = pickedQty;
            this.shippingRelatedData = shippingRelatedData;
            // The owner comes from the first cached order, so the cache needs at least one order
            // when Init runs.
            this.ownerId = shippingRelatedData.VOrders.First().OWNER_ID;
            this.skuId = skuId;
            this.fromInvKey = fromInvKey;
        }

        public void InitProcessData()
        {
            processData = GenerateProcessData();
        }

        private Dictionary<shipping_stockup_detail, decimal> GenerateProcessData()
        {
            if (shippingRelatedData.VOrders == null || !shippingRelatedData.VOrders.Any())
            {
                return new Dictionary<shipping_stockup_detail, decimal>();
            }

            var stockups = SearchShippingDetailStockUp();

            CheckHasStockups(stockups);
            return CalcProcessData(stockups);
        }

        public List<string> OrderIds
        {
            get
            {
                // Null before the split is computed.
                return processData?.Keys.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            }
        }

        private List<shipping_stockup_detail> SearchShippingDetailStockUp()
        {
            var orderIds = shippingRelatedData.VOrders.Select(s => s.SHIPPING_ORDER_ID).ToList();
            // Lines of all cached orders are fetched together, filtered by status and by the SKU
            // from Init.
            return repo.GetQueryableByQuery<shipping_stockup_detail>(o => orderIds.Contains(o.SHIPPING_ORDER_ID) && uncompletedStatus.Contains((int)o.STOCKUP_STATUS_SC)
            && o.SKU_ID == skuId).ToList();
        }

        /// <summary>
        /// 检查是否存在备货明细
        /// </summary>
        /// <param name="stockups"></param>
        private void CheckHasStockups(List<shipping_stockup_detail> stockups)
        {
            if (!stockups.Any())
            {
                var orderIds = shippingRelatedData.VOrders.Select(s => s.SHIPPING_ORDER_ID).ToList();
                throw new BusinessException("出库单" + string.Join(",", orderIds.ToArray()) + "货品" + skuId + ":无可拣货的备货数据");
            }
        }

        /// <summary>
        /// 检查明细数据是否还有可用库存
        /// </summary>
        /// <param name="availQty"></param>
        private void CheckInventoryHasQty(decimal availQty)
        {
            if (availQty <= 0)
            {
                var orderIds = shippingRelatedData.VOrders.Select(s => s.SHIPPING_ORDER_ID).ToList();
                throw new BusinessException("出库单" + string.Join(",", orderIds.ToArray()) + "货品" + skuId + ":无可用库存");
            }
        }

        /// <summary>
        /// 按备货明细顺序分摊拣货数量,剩余未分摊的数量追加到最后一笔
        /// </summary>
        /// <returns></returns>
        private Dictionary<shipping_stockup_detail, decimal> CalcProcessData(List<shipping_stockup_detail> stockups)
        {
            Dictionary<shipping_stockup_detail, decimal> processData = new Dictionary<shipping_stockup_detail, decimal>();

            foreach (shipping_stockup_detail sitem in stockups)
            {
                // Open quantity is stock-up minus picked minus what earlier entries in this loop
                // already gave to the same order and line, so duplicate rows for one line are not
                // filled twice.
                decimal availQty = sitem.STOCKUP_QTY.GetValueOrDefault() - sitem.PICKED_QTY.GetValueOrDefault() -
                    processData.Where(w => w.Key.SHIPPING_ORDER_ID == sitem.SHIPPING_ORDER_ID && w.Key.LINE_ID == sitem.LINE_ID).Sum(s => s.Value);

                if (availQty <= 0)
                {
                    continue;
                }

                // Example: pickQty 10, lines A (stockup 6, picked 2) and B (stockup 5): A takes 4,
                // B takes 5, and the leftover 1 is added to B below, so B ends at 6. A pickQty of
                // 0 still adds the first open line with 0 and stops.
                decimal detailQty = Math.Min(availQty, pickQty);
                processData.Add(sitem, detailQty);

                pickQty -= detailQty;
                if (pickQty <= 0)
                {
                    break;
                }
            }

            if (pickQty > 0)
            {
                // If every line had no open quantity the dictionary is empty; CheckInventoryHasQty
                // reports the missing inventory before Last() is reached.
                if (!processData.Any())
                {
                    CheckInventoryHasQty(0);
                }
                // Quantity beyond every line's open quantity is not rejected; it is added to the
                // last entry.
                processData[processData.Last().Key] += pickQty;
            }

            return processData;
        }

        public List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData(string shippingOrderId)
        {
            if (processData == null)
            {
                // Because the split is computed lazily, the first call for any order computes it
                // for all cached orders.
                InitProcessData();
            }

            return processData.Where(w => w.Key.SHIPPING_ORDER_ID == shippingOrderId).Select(s => new RepeatKeyValuePair<shipping_stockup_detail, decimal>(s.Key, s.Value)).ToList();
        }
    }
}
