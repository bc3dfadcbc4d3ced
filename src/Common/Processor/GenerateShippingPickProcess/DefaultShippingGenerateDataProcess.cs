/*
 * Works out which picked lines of an order ship, and how much each one ships. Init records the
 * SKU, the quantity and an optional QueryModel filter, and registers the order ID with the shared
 * cache. GetProcessData then narrows the cached pick lines by SKU and filter and fills them
 * greedily up to the shipped quantity, capping each line at its PICKED_QTY. A shipped quantity of
 * zero means ship everything picked, and a quantity above the picked total throws.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.DynamicSearch.Helpers;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    /// <summary>
    /// 默认配货方法(业务单据必须先发起拣货动作之后)
    /// 常规订单,跟据发货量生成拣货明细(如果有)
    /// 配货会明细取消的拣货数据,必须由后台的取消拣货创建而来
    /// </summary>
    public class DefaultShippingGenerateDataProcess : IGenerateShippingHistoryDetailProcess
    {
        private IWmsWorkContext unity;
        private CacheShippingOrderRelatedData relatedData;
        /// <summary>
        /// 发货物料
        /// </summary>
        private string skuId;
        private QueryModel filter;
        /// <summary>
        /// 发货量
        /// </summary>
        private decimal shippedQty;
        public DefaultShippingGenerateDataProcess(
            IWmsWorkContext unity,
            CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;
        }
        public void Init(string shippingOrderId, string skuId, decimal shippedQty  , QueryModel filter = null)
        {
            this.skuId = skuId;
            this.filter = filter;
            this.shippedQty = shippedQty;

            relatedData.Register(shippingOrderId);
        }
        /// <summary>
        /// 拣货明细与发货量: each pick line of the SKU (and filter) with the quantity it ships.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            return CalcShippedQty();
        }

        /// <summary>
        /// The order's pick lines of the SKU that match the filter.
        /// </summary>
        private List<shipping_pick_detail> Picks => Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(
            relatedData.GetPicks().Where(n => string.IsNullOrEmpty(skuId) || n.SKU_ID == skuId).AsQueryable(), filter ?? new QueryModel()).ToList();

        /// <summary>
        /// 计算拣货实际发货量
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> CalcShippedQty()
        {
            Dictionary<shipping_pick_detail, decimal> shippedDic = new Dictionary<shipping_pick_detail, decimal> { };
            // Both this check and the next line read Picks, which re-runs the SKU and filter
            // selection over the cache on every access.
            CheckHasPickDetails();
            var picks = Picks;
            // Lines with nothing picked are left out of the fill and the error total. They still
            // enter the zero-quantity default below, but their null or zero PICKED_QTY adds
            // nothing to the sum.
            var sort = picks
                .Where(n => n.PICKED_QTY > 0).ToList();
            // Example: shippedQty 0 with 4 and 6 picked gives surplusQty 10, so both lines ship in
            // full; shippedQty 7 gives 4 and then 3.
            decimal surplusQty = shippedQty == decimal.Zero ? picks.Sum(n => n.PICKED_QTY).GetValueOrDefault() : shippedQty;

            // A negative shippedQty skips both the fill and the check below, so an empty map is
            // returned.
            if (surplusQty > 0)
            {
                foreach (shipping_pick_detail detail in sort)
                {
                    decimal temp = Math.Min(detail.PICKED_QTY.GetValueOrDefault(), surplusQty);
                    if (temp <= 0) continue;
                    shippedDic.Add(detail, temp);
                    surplusQty -= temp;
                    if (surplusQty == 0) break;
                }
            }

            if (surplusQty > 0)
            {
                // Example: shippedQty 12 against 4 + 6 picked reports 12 over 10. With shippedQty
                // 0 this line cannot be reached, because the remainder starts at the picked total.
                throw new BusinessException(string.Format("发货量[{0}]超过可发货量[{1}]", shippedQty, sort.Sum(n => n.PICKED_QTY)));
            }
            return shippedDic;
        }
        //检查是否存在拣货明细
        private void CheckHasPickDetails()
        {
            // An empty skuId skips the SKU test in Picks, so in that case only the filter decides
            // which lines count.
            if (Picks.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("该物料[{0}]没有满足条件的拣货明细,请检查!"), skuId));
            }
        }

    }
}
