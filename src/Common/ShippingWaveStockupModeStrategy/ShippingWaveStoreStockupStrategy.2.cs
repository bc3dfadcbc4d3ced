/*
 * Finds other stockup detail rows that could meet the current demand, then reduces their stockup
 * quantities by stock already allocated, picked or shipped against them. GetOtherStockupDetail
 * returns a deferred query limited to the current owner, the given SKUs, status 10 or 20 and a
 * quantity above zero, optionally narrowed by lot attributes. CalcValidOtherStockupDetails then
 * changes the loaded rows in place.
 */
using SCM.WMS7.Contract.Services;
using SCM.WMS7.Contract.Services.IService;
using SCM.WMS7.Model.Dtos;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Unility;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public partial class ShippingWaveStoreStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        public IQueryable<shipping_stockup_detail> GetOtherStockupDetail(List<string> skuIds, List<v_shipping_detail_list> shipping_detail_list = null, List<string> stockupLotAttr = null)
        {
            IQueryable<shipping_stockup_detail> osd = null;
            if (stockupLotAttr != null && stockupLotAttr.Count > 0)
            {
                // The shared filter is built as an expression object so SetLambdaQuery can add
                // lot-attribute conditions before GetExpression reads it.
                var query = new DefaultLambdaExpression<shipping_stockup_detail>(q =>
                    //需求单货主
                    (q.OWNER_ID == Owner.OWNER_ID)
                    //出库单SKU
                    && skuIds.Contains(q.SKU_ID) && (new[] { 10, 20 }).Contains(q.STOCKUP_STATUS_SC)
                    && q.STOCKUP_QTY > (decimal?)0);
                SetLambdaQuery(shipping_detail_list, stockupLotAttr, query);
                osd = repo.GetQueryableByQuery<shipping_stockup_detail>(query.GetExpression(), false);
            }
            else
            {
                // Without lot attributes, the same filter is applied directly and
                // shipping_detail_list is not used.
                osd = repo.GetQueryableByQuery<shipping_stockup_detail>(n =>
                    //需求单货主
                    (n.OWNER_ID == Owner.OWNER_ID)
                    //出库单SKU
                    && skuIds.Contains(n.SKU_ID) && (new[] { 10, 20 }).Contains(n.STOCKUP_STATUS_SC)
                    && n.STOCKUP_QTY > (decimal?)0, false);
            }


            return osd;
        }

        /// <summary>
        /// 计算匹配需求的有效数量
        /// </summary>
        public void CalcValidOtherStockupDetails(List<shipping_stockup_detail> otherStockupInfo)
        {
            if (otherStockupInfo.Count > 0)
            {
                var osiids = otherStockupInfo.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var osilineids = otherStockupInfo.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                // Pick details are loaded in one call for every order and line ID in the list, so
                // some order-line pairs fetched may not exist; the loop matches exactly.
                var pick_detail = repo.GetByQuery<shipping_pick_detail>(q => osiids.Contains(q.SHIPPING_ORDER_ID) && osilineids.Contains(q.ORDER_LINE_ID), true, false);
                // With no pick details, every row keeps its quantity.
                if (pick_detail.Count > 0)
                {
                    foreach (var osiitem in otherStockupInfo)
                    {
                        // A null quantity in a row counts as zero, and no match gives 0, leaving
                        // the record unchanged.
                        var validQty = pick_detail.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID && w.LOC == osiitem.LOC).Sum(n => (n.ALLOCATED_QTY ?? 0) + (n.PICKED_QTY ?? 0) + (n.SHIPPED_QTY ?? 0));
                        if (validQty != null)
                        {
                            // Stockup 10 with valid 4 becomes 6; valid 12 becomes 0; valid 10
                            // takes the else branch and also gives 0, so the quantity never goes
                            // negative.
                            if (validQty > osiitem.STOCKUP_QTY)
                            {
                                osiitem.STOCKUP_QTY = 0;
                            }
                            else
                            {
                                osiitem.STOCKUP_QTY = osiitem.STOCKUP_QTY - validQty;
                            }
                        }
                    }
                }
            }
        }
    }
}
