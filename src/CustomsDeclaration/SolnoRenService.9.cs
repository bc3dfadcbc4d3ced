/*
 * Builds stockup (picking) views for shipping orders and looks up a material code for an order,
 * all through the shared repo. SearchStockupByShippingOrderId turns a batch of order ids into a
 * summary DTO, with one detail row per stockup line ordered by status group and then SKU.
 * SearchStockupByOrders covers one order, using only the lines designated to the logged-in user.
 * It merges them by SKU, location, production date and completion, then sorts them by pick
 * location. GetMaterialCode takes the newest matching device task for an order and follows its
 * converge location to that location's LOC_UDF2 value.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 根据出库单号查询备货明细
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public ShippingOrderSumStockupDTO SearchStockupByShippingOrderId(List<string> shippingOrderId)
        {
            var result = new ShippingOrderSumStockupDTO();
            // An empty list is rejected here, but a null list fails inside Count() before this
            // check can run.
            if (shippingOrderId.Count() == 0)
            {
               throw new BusinessException(C.R($"出库单号不能为空"));
            }
            result.SHIPPING_ORDER_IDS = shippingOrderId;
            var OrderList = repo.GetQueryableByQuery<shipping_order>(q => shippingOrderId.Contains(q.SHIPPING_ORDER_ID)).ToList();
            // Throws when none of the ids match an order, so the stockup query below never runs
            // for unknown ids.
            if (OrderList.Any() == false) { throw new BusinessException(C.R($"CustomsDeclaration_000296")); }
            // Only stockup lines that already have a location are kept, and having no such line is
            // an error.
            var stockList = repo.GetByQuery<shipping_stockup_detail>(q => shippingOrderId.Contains(q.SHIPPING_ORDER_ID) && q.LOC != null, true, false).ToList();
            if (stockList.Any() == false) { throw new BusinessException(C.R($"CustomsDeclaration_000297")); }
            result.EXTERNAL_ORDER_IDS = OrderList.Select(n => n.EXTERNAL_ORDER_ID).ToList();
            var TradePartner = repo.GetQueryableByQuery<shipping_trade_partner>(q => shippingOrderId.Contains(q.SHIPPING_ORDER_ID)).ToList();
            // One customer name and one converge location stand for the whole batch: the first
            // partner row and the first order returned.
            result.CUSTOMER_NAME = TradePartner.FirstOrDefault()?.CUSTOMER_NAME;
            result.LOC_CONVERGE = OrderList.FirstOrDefault()?.LOC_CONVERGE;
            var skuIds = stockList.Select(q => q.SKU_ID).Distinct().ToList();
            // Only active SKUs are loaded, so an inactive SKU yields a null SKU_NAME below.
            var skuInfos = repo.GetQueryableByQuery<sku>(q => q.IS_ACTIVE == "Y" && skuIds.Contains(q.SKU_ID))?.ToList();
            var locs = stockList.Select(q => q.LOC).Distinct().ToList();
            var locInfos = repo.GetQueryableByQuery<location>(q => locs.Contains(q.LOC))?.ToList();
            // All active units of measure are loaded unfiltered and then matched per line in
            // memory.
            var uomInfos = repo.GetQueryableByQuery<uom>(q => q.IS_ACTIVE == "Y")?.ToList();
            Dictionary<string, string> stockupStatus = CommonMethod.GetSysCodeDictonary("StockupStatus", this.unity);
            // If no listed SKU is active, Details stays unset even though stockup lines exist.
            if (skuInfos.Any())
            {
                List<ShippingStockupDetailDTO> detailList = new List<ShippingStockupDetailDTO>();
                foreach (var stockData in stockList)
                {
                    var rp = new ShippingStockupDetailDTO();
                    rp.ORDER_STATUS_SC = stockData.STOCKUP_STATUS_SC.ToString();
                    // A status code missing from the dictionary gives the default pair, so the
                    // description is null rather than an exception.
                    rp.ORDER_STATUS_DESC = stockupStatus.Where(n => n.Key == stockData.STOCKUP_STATUS_SC.ToString())?.FirstOrDefault().Value;
                    rp.SKU_ID = stockData.SKU_ID;
                    rp.LOC = stockData.LOC;
                    rp.PRODUCE_DATE = stockData.PRODUCE_DATE;
                    rp.CARTON_ID = stockData.CARTON_ID;
                    rp.TOTAL_PICK_QTY = stockData.STOCKUP_QTY;//备货数量
                    rp.ACTURAL_PICK_QTY = stockData.PICKED_QTY;//实际拣货数量
                    rp.SKU_NAME = skuInfos.FirstOrDefault(o => o.SKU_ID == stockData.SKU_ID)?.SKU_NAME;
                    rp.UOM_ID = stockData.UOM_ID;
                    rp.UOM_NAME = uomInfos.FirstOrDefault(o => o.UOM_ID == stockData.UOM_ID)?.UOM_NAME;
                    rp.PK_LOGICAL_LOC = locInfos.FirstOrDefault(o => o.LOC == stockData.LOC)?.PK_LOGICAL_LOC;
                    detailList.Add(rp);
                }
                // Rows are regrouped by status in the order "20", "10", "30", then every other
                // code, each group sorted by SKU_ID; statuses 10, 99, 20, 30 come out as 20, 10,
                // 30, 99.
                var result1 = new List<ShippingStockupDetailDTO>();
                if (detailList.Any(s => s.ORDER_STATUS_SC == "20"))
                {
                    result1.AddRange(detailList.Where(s => s.ORDER_STATUS_SC == "20").OrderBy(s => s.SKU_ID).ToList());
                }
                if (detailList.Any(s => s.ORDER_STATUS_SC == "10"))
                {
                    result1.AddRange(detailList.Where(s => s.ORDER_STATUS_SC == "10").OrderBy(s => s.SKU_ID).ToList());
                }
                if (detailList.Any(s => s.ORDER_STATUS_SC == "30"))
                {
                    result1.AddRange(detailList.Where(s => s.ORDER_STATUS_SC == "30").OrderBy(s => s.SKU_ID).ToList());
                }
                if (detailList.Any(s => s.ORDER_STATUS_SC != "20" && s.ORDER_STATUS_SC != "30" && s.ORDER_STATUS_SC != "10"))
                {
                    result1.AddRange(detailList.Where(s => s.ORDER_STATUS_SC != "20" && s.ORDER_STATUS_SC != "30" && s.ORDER_STATUS_SC != "10").OrderBy(s => s.SKU_ID).ToList());
                }
                result.Details = result1;
            }
            return result;
        }

        /// <summary>
        /// 出库单明细备货任务单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public List<ShippingStockupDetailDTO> SearchStockupByOrders(string shippingOrderId, GoSkipSetting skipSetting)
        {
            var result = new List<ShippingStockupDetailDTO>();
            // A null or empty id returns an empty list instead of throwing.
            if (string.IsNullOrEmpty(shippingOrderId))
                return result;
            // Only lines designated to the current login user are read, untracked because they are
            // only read.
            var ls = repo.GetQueryableByQuery<shipping_stockup_detail>(o => o.SHIPPING_ORDER_ID == shippingOrderId
                && o.DESIGNATE_BY == this.LoginUser.UserID && o.IS_DESIGNATE == "Y"
            ).AsNoTracking().ToList();
            if (ls.Any() == false) return result;

            int[] completedStatus = new int[] { OrderStockupStatus.Stockup, OrderStockupStatus.Closed };
            // A line counts as completed when picked is at least the stockup quantity with both
            // set, or when its status is Stockup or Closed. So lines with the same SKU, location
            // and date can split into two groups; stockup 5 with picked 5 is completed, while
            // stockup 5 with picked 3 in another status is open.
            var groups = ls.GroupBy(o => new
            {
                o.SKU_ID,
                o.LOC,
                o.PRODUCE_DATE,
                IsCompleted = (o.PICKED_QTY >= o.STOCKUP_QTY && o.PICKED_QTY != null && o.STOCKUP_QTY != null) || completedStatus.Contains(o.STOCKUP_STATUS_SC),
            });

            var locs = ls.Select(o => o.LOC).Distinct().ToArray();
            var locations = this.repo.GetQueryableByQuery<location>(o => locs.Contains(o.LOC)).AsNoTracking().ToList();

            foreach (var item in groups)
            {
                var group = item.ToList();
                var first = group.First();

                ShippingStockupDetailDTO o = new ShippingStockupDetailDTO();
                o.SKU_ID = item.Key.SKU_ID;
                o.LOC = item.Key.LOC;
                o.PRODUCE_DATE = item.Key.PRODUCE_DATE;
                // Both quantities are nullable (see the ?? 0 below); Sum skips null values instead
                // of failing.
                o.TOTAL_STOCKUP_QTY = group.Sum(p => p.STOCKUP_QTY);
                o.TOTAL_PICK_QTY = group.Sum(p => p.PICKED_QTY);
                // Name and unit come from the group's first line, on the assumption that they
                // match across it.
                o.SKU_NAME = first.SKU_NAME;
                o.UOM_ID = first.UOM_ID;
                o.PK_LOGICAL_LOC = locations.FirstOrDefault(p => p.LOC == item.Key.LOC)?.PK_LOGICAL_LOC;
                o.IsCompleted = item.Key.IsCompleted;
                List<StockPickDetail> stockPickDetails = new List<StockPickDetail>();//这里得到是备货明细的数据
                foreach (var detail in group)
                {
                    stockPickDetails.Add(new StockPickDetail
                    {
                        STOCK_PICK_QTY = (detail.STOCKUP_QTY ?? 0) - (detail.PICKED_QTY ?? 0),
                        LINE_ID = Convert.ToDecimal(detail.LINE_ID),
                        OWNER_ID = detail.OWNER_ID,
                        SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID
                    });
                }
                o.stockPickDetails = stockPickDetails;
                result.Add(o);
            }
            // Ordered by logical pick location, then location, then SKU; rows with no matching
            // location have a null PK_LOGICAL_LOC and sort first.
            result = result.OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(n => n.LOC).ThenBy(n => n.SKU_ID).ToList();
            if (skipSetting != null)
            {
                // The skip adjustment runs after sorting, so it works on the final route order.
                result = new GoSkipProcessor<ShippingStockupDetailDTO>().AdjustIndex(result, skipSetting);
            }
            return result;
        }



        /// <summary>
        /// 获取物料编码
        /// </summary>
        /// <param name="OrderId">单号</param>
        /// <returns></returns>
        public string GetMaterialCode(string OrderId)
        {
            // Stays empty when no matching device task or converge location is found.
            var MaterialCode = string.Empty;
            // Takes the most recent Stockup device task for the order with DIT_UDF1 "WCS-04"; its
            // DIT_UDF2 holds the converge location code.
            var LocConverge = repo.GetByQuery<device_interactive_task>(x => x.ORDER_ID == OrderId && x.DIT_UDF1 == "WCS-04" && x.TASK_TYPE == "Stockup", true, true).OrderByDescending(x => x.CREATED_DATE).FirstOrDefault()?.DIT_UDF2;
            if (!string.IsNullOrEmpty(LocConverge))
            {
                // Returns null rather than empty when the converge location row does not exist.
                MaterialCode = repo.GetByQuery<location_converge>(x => x.LOC_CONVERGE == LocConverge, true, true).FirstOrDefault()?.LOC_UDF2;
            }
            return MaterialCode;
        }

    }
}
