/*
 * Spreads a picked quantity over an order's pick lines in their listed order, capping each line at
 * its allocated quantity. Init records the SKU and the quantity and registers the order ID with
 * the shared CacheShippingOrderRelatedData, and this must happen before anything reads picks from
 * the cache. CalcPickedQty fills the lines greedily and throws when the allocated total cannot
 * absorb the quantity.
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
    public class DefaultPickGenerateDataProcess : IGenerateShippingPickDetailProcess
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
        private decimal pickedQty;
        public DefaultPickGenerateDataProcess(
            IWmsWorkContext unity,
            CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;
        }
        public void Init(string shippingOrderId, string skuId, decimal pickedQty  , QueryModel filter = null)
        {
            this.skuId = skuId;
            this.filter = filter;
            this.pickedQty = pickedQty;

            relatedData.Register(shippingOrderId);
        }
        /// <summary>
        /// 计算拣货实际发货量
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> CalcPickedQty()
        {
            Dictionary<shipping_pick_detail, decimal> pickedDic = new Dictionary<shipping_pick_detail, decimal> { };
            CheckHasPickDetails();
            // Only lines with a positive allocation take part. Lines are not filtered by skuId,
            // which appears only in the error message.
            var picks = relatedData.GetPicks()
                .Where(n => n.ALLOCATED_QTY > 0).ToList();
            decimal surplusQty = pickedQty;

            // Greedy fill in which each line takes min(allocation, remainder). Example: pickedQty
            // 15 over allocations of 10 and 8 gives 10 and then 5, and the loop stops. A pickedQty
            // of 0 or less skips the loop and returns an empty map.
            if (surplusQty > 0)
            {
                foreach (shipping_pick_detail detail in picks)
                {
                    decimal temp = Math.Min(detail.ALLOCATED_QTY.GetValueOrDefault(), surplusQty);
                    if (temp <= 0) continue;
                    pickedDic.Add(detail, temp);
                    surplusQty -= temp;
                    if (surplusQty == 0) break;
                }
            }

            if (surplusQty > 0)
            {
                // Reached only when the allocations run out first; for example, 20 against 10 + 8
                // reports 20 over 18.
                throw new BusinessException(string.Format("拣货量[{0}]超过可拣货量[{1}]", pickedQty, picks.Sum(n => n.ALLOCATED_QTY)));
            }
            return pickedDic;
        }

        //检查是否存在拣货明细
        private void CheckHasPickDetails()
        {
            // Counts every cached pick line, including lines with zero allocation, so this check
            // can pass while the positive-allocation list is still empty.
            if (relatedData.GetPicks().Count == 0)
            {
                throw new BusinessException(string.Format(C.R("该物料[{0}]没有满足条件的拣货明细"), skuId));
            }
        }

    }
}
