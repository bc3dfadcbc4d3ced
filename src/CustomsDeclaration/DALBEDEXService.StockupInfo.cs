/*
 * Looks up shipping, stock-up and lot data through the shared `_repo` and raises exceptions whose
 * messages are localised with `C.R`. Three lookups chain queries: a SKU to its lot template to its
 * attribute codes; a waybill and trailer to the stock-up lines that exceed picked quantity; and a
 * location to pending quantities on other waybills. `CheckInvIsEnable` compares inventory rows
 * against stock-up lines and throws a message naming the first attribute that differs. Most
 * methods throw when a query comes back empty rather than returning an empty list.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using System.Linq;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
        /// Resolves the lot attribute codes for a SKU in three dependent queries. It throws at each
        /// step that yields nothing, so a non-empty list is the only normal return.
        /// </summary>
        public List<lot_attribute_code> GetlotCodeByLot(string skuID)
        {
            var skuInfo = _repo.Get<sku>(p => p.SKU_ID == skuID);

            if (skuInfo == null)
            {
                throw new Exception(C.R("货品信息不存在"));
            }

            var lotTemplate = _repo.GetByQuery<lot_template_detail>(p => p.LOT_TEMPLATE_ID == skuInfo.LOT_TEMPLATE_ID);

            if (lotTemplate == null || !lotTemplate.Any())
            {
                throw new Exception(C.R("未获取到批次属性模板"));
            }
            // Each template detail's LOT_ATTR_VALUE is matched against GROUP_ID on the code table.
            // A template with three details can therefore return codes from up to three groups.
            var lots = lotTemplate.Select(d => d.LOT_ATTR_VALUE);
            var lotCode = _repo.GetByQuery<lot_attribute_code>(p => lots.Contains(p.GROUP_ID));

            if (lotCode == null || !lotCode.Any())
            {
                throw new Exception(C.R("未获取到批次属性模板代码"));
            }

            return lotCode;
        }

        public List<shipping_order> GetNewShippingOrder(SearchParameters searchParameters)
        {
            // Paged query with an empty sort argument. An empty page is treated as a bad scan and
            // raises an error, not an empty result.
            var shippingOrders = _repo.GetByPage<shipping_order>(searchParameters, "", false).ToList();
            if (shippingOrders == null || shippingOrders.Count == 0)
            {
                throw new Exception(C.R("扫描的发运号查询不到对应的拣货任务或者扫描的发运号有误，请核查。"));
            }

            return shippingOrders;

        }

        /// <summary>
        /// Returns stock-up lines for one waybill and trailer whose stocked quantity exceeds
        /// allocated plus picked quantity. Rows whose bar code matches `sord` come first.
        /// </summary>
        public object GetShippingOrderStockupQty(string waybillNo, string tnNo, string sord)
        {
            var shippingOrders = _repo.GetByQuery<shipping_order>(p => p.WAYBILL_NO == waybillNo);
            // The trailer filter runs in memory over the navigation property, after the waybill
            // query has loaded.
            shippingOrders = shippingOrders.FindAll(d => d.shipping_transport.TRAILER_NUMBER == tnNo);
            var shippingIds = shippingOrders.Select(d => d.SHIPPING_ORDER_ID);

            var pikings = _repo.GetByQuery<v_shipping_pick_list>(p =>
                                shippingIds.Contains(p.SHIPPING_ORDER_ID));

            // Only stock-up lines with status 10 or 20 are compared.
            var stockups = _repo.GetByQuery<shipping_stockup_detail>(
                p => shippingIds.Contains(p.SHIPPING_ORDER_ID)
                && new int[] { 10, 20 }.Contains(p.STOCKUP_STATUS_SC));

            var overInfo = new List<AllcationDetailByWayNo>();

            var skuIDs = stockups.Select(d => d.SKU_ID);
            var skus = _repo.GetByQuery<sku>(d => skuIDs.Contains(d.SKU_ID));
            //换算揽件箱数
            var packService = _unity.Resolve<SkuPackService>();

            // Formats PRODUCE_DATE to a date string and parses it back to drop the time part. The
            // later grouping and matching then compare whole days only.
            stockups.ForEach(d => d.PRODUCE_DATE = Convert.ToDateTime(d.PRODUCE_DATE.Value.ToString("yyyy-MM-dd")));

            // One group per location, lot attributes 02 and 03, production day and SKU. Picking
            // rows must match on the same five values.
            foreach (var stock in stockups.GroupBy(d => new { d.LOC, d.LOT_ATTR02, d.LOT_ATTR03, produce = d.PRODUCE_DATE.Value.Date, d.SKU_ID, d.SKU_NAME }))
            {
                var pickingInfo = pikings.FindAll(d => d.LOT_ATTR02 == stock.Key.LOT_ATTR02
                                                && d.LOT_ATTR03 == stock.Key.LOT_ATTR03
                                                && d.LOC == stock.Key.LOC
                                                && d.SKU_ID == stock.Key.SKU_ID
                                                && d.PRODUCE_DATE.Value.Date == stock.Key.produce);


                var sku = skus.FirstOrDefault(d => d.SKU_ID == stock.Key.SKU_ID);


                // FindAll never returns null, and Sum over nullable decimals returns 0 for no
                // rows. A group with no picking therefore reports any positive stocked quantity.
                decimal? allocateQty = pickingInfo?.Sum(d => d.ALLOCATED_QTY + d.PICKED_QTY);
                packService.Init(sku.PACK_ID);
                var packQty = packService.GetPack("4", true).PACK_QTY.GetValueOrDefault();      //箱规格数量
                var shippingOrder = shippingOrders.FirstOrDefault();
                // The stocked quantity here is the total of STOCKUP_QTY across every line in the
                // group.
                decimal stockupQty = stock.Sum(d => d.STOCKUP_QTY).Value;
                if (stockupQty > allocateQty)
                {
                    overInfo.Add(new AllcationDetailByWayNo
                    {
                        SKU_ID = stock.Key.SKU_ID,
                        SKU_NAME = stock.Key.SKU_NAME,
                        LOC = stock.Key.LOC,
                        BAR_CODE5 = sku.sku_barcode?.B_UDF5,
                        STOCKUP_QTY = stockupQty,
                        ALLOCATED_QTY = allocateQty.Value,
                        PRODUCT_DATE = stock.Key.produce,
                        LOT03 = stock.Key.LOT_ATTR03,
                        LOT02 = stock.Key.LOT_ATTR02,
                        UDF35 = shippingOrder.shipping_udf.SO_UDF35,
                        PACK_QTY = packQty,
                        STOCKUP_LPN_QTY = Math.Truncate(stockupQty / packQty) + (stockupQty % packQty > 0 ? 1 : 0)
                    });
                }
            }


            //默认排序（先摆跟指令匹配的，再以托码顺序，货品排序）
            var distinctSkus = overInfo.Select(d => d.SKU_ID).Distinct().OrderBy(d => d);

            var matchBars = new List<AllcationDetailByWayNo>();
            var noMatchBars = new List<AllcationDetailByWayNo>();


            // SKUs are visited in ascending ID order. Within a SKU, rows are ordered by stocked
            // quantity descending, then by the date-lot string, which compares as text.
            foreach (var sku in distinctSkus)
            {
                var matchSku = overInfo.FindAll(d => !string.IsNullOrEmpty(d.BAR_CODE5) && sord == d.BAR_CODE5 && sku == d.SKU_ID).ToList().OrderByDescending(d => d.STOCKUP_QTY)
                                                .ThenBy(d => $"{d.PRODUCT_DATE}-{d.LOT03}-{d.LOT02}")
                                                .ThenBy(d => d.PK_LOGICAL_LOC).ToList();

                var nnoMatchSku = overInfo.FindAll(d => (string.IsNullOrEmpty(d.BAR_CODE5) || sord != d.BAR_CODE5) && sku == d.SKU_ID).ToList().OrderByDescending(d => d.STOCKUP_QTY)
                                                .ThenBy(d => $"{d.PRODUCT_DATE}-{d.LOT03}-{d.LOT02}")
                                                .ThenBy(d => d.PK_LOGICAL_LOC).ToList();


                matchBars.AddRange(matchSku);
                noMatchBars.AddRange(nnoMatchSku);
            }

            // Appending the non-matching rows afterwards puts every bar-code match, across all
            // SKUs, ahead of every non-match.
            matchBars.AddRange(noMatchBars);
            overInfo = matchBars;

            return overInfo;
        }


        /// <summary>
        /// For status-10 stock-up lines at one location, sums STOCKUP_QTY per waybill, excluding
        /// the given waybill. It returns anonymous objects with `wayno` and `qty`.
        /// </summary>
        public List<object> GetLocStockupInfo(string Loc, string wayno)
        {
            var stockupDetails = _repo.GetByQuery<shipping_stockup_detail>(
                p => p.LOC == Loc && p.STOCKUP_STATUS_SC == 10);

            var ordersID = stockupDetails.Select(d => d.SHIPPING_ORDER_ID).Distinct();
            var allshippings = _repo.GetByQuery<shipping_order>(p => ordersID.Contains(p.SHIPPING_ORDER_ID) && p.WAYBILL_NO != wayno).GroupBy(d => d.WAYBILL_NO);
            List<object> result = new List<object>();
            foreach (var ships in allshippings)
            {
                // Reassigns `ordersID` to this waybill's orders, so each sum only covers lines
                // belonging to that waybill.
                ordersID = ships.ToList().Select(d => d.SHIPPING_ORDER_ID).Distinct();
                var stocksInfo = stockupDetails.FindAll(d => ordersID.Contains(d.SHIPPING_ORDER_ID));
                result.Add(new { wayno = ships.Key, qty = stocksInfo.Sum(x => x.STOCKUP_QTY) });
            }

            return result;
        }

        /// <summary>
        /// Passes silently if any inventory row matches some stock-up line on production day,
        /// location, LOT_ATTR03 and LOT_ATTR02. Otherwise it throws.
        /// </summary>
        public void CheckInvIsEnable(string LPN, List<shipping_stockup_detail> stockups, List<vinventory> invs)
        {
            shipping_stockup_detail stockup = null;
            foreach (var inv in invs)
            {
                stockup = stockups.FirstOrDefault(d => d.PRODUCE_DATE.Value.Date == inv.PRODUCE_DATE.Value.Date
                                   && d.LOC == inv.LOC
                                   && d.LOT_ATTR03 == inv.LOT_ATTR03
                                   && d.LOT_ATTR02 == inv.LOT_ATTR02);
                if (stockup != null) break;
            }

            // The loop already compared the first inventory row with every stock-up line,
            // including the last one, so one of the four checks below must fail. The checks run in
            // order: date, then location, then LOT_ATTR03, then LOT_ATTR02, and the message names
            // the first mismatch only.
            if (stockup == null)
            {
                //判断不能出库原因
                var inv = invs.FirstOrDefault();
                stockup = stockups.LastOrDefault();
                if (inv.PRODUCE_DATE.Value.Date != stockup.PRODUCE_DATE.Value.Date)
                {
                    throw new Exception($"托盘码{LPN}生产日期{inv.PRODUCE_DATE.Value.Date}与备货信息{stockup.PRODUCE_DATE.Value.Date}不符");
                }
                else if (inv.LOC != stockup.LOC)
                {
                    throw new Exception($"托盘码{LPN}货位{inv.LOC}与备货信息{stockup.LOC}不符");
                }
                else if (inv.LOT_ATTR03 != stockup.LOT_ATTR03)
                {
                    throw new Exception($"托盘码{LPN}机台号{inv.LOT_ATTR03}与备货信息{stockup.LOT_ATTR03}不符");
                }
                else if (inv.LOT_ATTR02 != stockup.LOT_ATTR02)
                {
                    throw new Exception($"托盘码{LPN}班组{inv.LOT_ATTR02}与备货信息{stockup.LOT_ATTR02}不符");
                }

            }

        }
    }
}
