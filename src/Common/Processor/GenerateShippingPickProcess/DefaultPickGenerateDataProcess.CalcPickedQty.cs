/*
 * Turns a requested pick quantity for one SKU on one shipping order into per-detail quantities,
 * spreading it greedily over that order's pick details. Init must run first: it stores the SKU,
 * quantity and optional filter and registers the order with the shared
 * CacheShippingOrderRelatedData, whose OrderId the query then reads. GetProcessData loads the
 * matching details into that cache and CalcPickedQty reads them back from it. The order lines of
 * the chosen details are registered with the cache before the result is returned.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    /// <summary>
    /// 默认拣货数据生成处理
    /// </summary>
    public class DefaultPickGenerateDataProcess : IGenerateShippingPickDetailProcess
    {
        private IWmsWorkContext unity;
        private CacheShippingOrderRelatedData relatedData;
        private string skuId;
        private QueryModel filter;
        private decimal pickedQty;

        public DefaultPickGenerateDataProcess(IWmsWorkContext unity,
            CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;
        }

        public void Init(string shippingOrderId, string skuId, decimal pickedQty, QueryModel filter = null)
        {
            this.skuId = skuId;
            this.filter = filter;
            this.pickedQty = pickedQty;
            relatedData.Register(shippingOrderId, null);
        }


        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            // Only details whose order status is New, PartPicked or PartShipped are candidates.
            var vaildStatus = new[] { OrderStatus.New, OrderStatus.PartPicked, OrderStatus.PartShipped };

            var queryData = repo.GetQueryableByQuery<shipping_pick_detail>(n =>
            n.SHIPPING_ORDER_ID == relatedData.OrderId && n.SKU_ID == skuId && vaildStatus.Contains(n.ORDER_STATUS_SC)
            );

            //高级筛选
            if (filter != null)
            {
                queryData = queryData.Where(filter);
            }

            var data = queryData.ToList();
            // CalcPickedQty and CheckHasPickDetails read the picks back from the cache, so they
            // must be stored here before that call.
            relatedData.SetData(picks: data);
            var pickDic = CalcPickedQty();
            // ORDER_LINE_ID.Value throws if a chosen detail has no order line id; lines of details
            // that got no quantity are not registered.
            relatedData.RegisterLines(pickDic.Select(n => n.Key.ORDER_LINE_ID.Value).Distinct().ToArray());
            return pickDic;
        }

        private Dictionary<shipping_pick_detail, decimal> CalcPickedQty()
        {
            Dictionary<shipping_pick_detail, decimal> vaildPickLine = new Dictionary<shipping_pick_detail, decimal>();
            // The empty check counts all loaded details, before those with no allocated quantity
            // are dropped, so a SKU whose details all have zero allocation fails later with the
            // over-quantity message instead.
            CheckHasPickDetails();
            var picks = relatedData.GetPicks().Where(n => n.ALLOCATED_QTY > 0).ToList();
            var surplusQty = pickedQty;
            if (surplusQty > 0)
            {
                foreach (var pick in picks)
                {
                    // Greedy fill in the order GetPicks returns: a request of 10 over allocations
                    // 4, 3, 5 yields 4, 3, 3, and the loop stops once nothing is left.
                    var vaildPickQty = Math.Min(pick.ALLOCATED_QTY.GetValueOrDefault(), surplusQty);
                    //这里绝对不会小于0，但出于安全考虑，所以在这里做-0操作,由于pickedQty = 0时，不会进入循环，故不会填0数据
                    if (vaildPickQty <= 0)
                    {
                        continue;
                    }

                    vaildPickLine.Add(pick, vaildPickQty);
                    surplusQty -= vaildPickQty;
                    if (surplusQty == 0)
                    {
                        break;
                    }
                }
            }

            // A positive remainder means allocations ran out; a zero or negative request skips the
            // loop and returns an empty dictionary without error.
            if (surplusQty > 0)
            {
                throw new BusinessException($"拣货量[{pickedQty}]超过可拣货量[{picks.Sum(n => n.ALLOCATED_QTY)}]");
            }
            return vaildPickLine;
        }

        private void CheckHasPickDetails()
        {
            if (relatedData.GetPicks().Count == 0)
            {
                throw new BusinessException(string.Format(C.R("该物料[{0}]没有满足条件的拣货明细"), skuId));
            }
        }
    }
}
