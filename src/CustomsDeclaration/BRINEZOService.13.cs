/*
 * Builds a stockup summary for a set of shipping orders, with one row per location, owner, SKU
 * owner, SKU and first lot attribute. It checks the order ids and the optional scanned location,
 * then fetches stockup detail rows through a dynamic condition list. Each row gets its first lot
 * attribute from the matching shipping_detail_lot line. The location and SKU caches are loaded
 * before the grouping loop, which reads them for each group. The result is sorted by product line,
 * ticket sequence, logical pick location, SKU and lot attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {

        /// <summary>
        /// 出库口播报–获取单出库单库存
        /// </summary>
        /// <param name="scanData">扫描数据</param>
        public List<ShippingStockupDetailQueryDTO> GetSumStockupDatas(List<string> ids, StockupParamDTO scanData, List<string> areaList = null, bool isSearchAll = false, List<string> zoneIds = null)
        {
            // A null or empty id list throws before any repository query runs.
            if (ids == null || !ids.Any())
            {
                throw new BusinessException("出库单号不能为空".R());
            }
            var view = repo.GetByQuery<v_shipping_list>(c => ids.Contains(c.SHIPPING_ORDER_ID));
            var detaiCount = repo.GetByQuery<shipping_order_detail>(c => ids.Contains(c.SHIPPING_ORDER_ID));
            var cacheLocation = Unity.Resolve<CacheLocationData>();
            var cacheSkuInfo = Unity.Resolve<CacheOwnerInfo>();
            // A scanned location must exist in the location cache, or the call throws.
            if (!string.IsNullOrEmpty(scanData.LOC))
            {
                var loc = cacheLocation.GetLocation(scanData.LOC);
                if (loc == null)
                {
                    throw new BusinessException($"货位：{scanData.LOC},不存在或已删除");
                }
                else
                {
                    // The cached LOC value replaces the scanned text, so the exact-match query
                    // below compares against the stored form.
                    scanData.LOC = loc.LOC;
                }
            }
            SearchParameters search_p = new SearchParameters();
            search_p.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.In, ids.ToArray()));//出库单
            // Rows whose stockup status is cancelled or closed are excluded from every query built
            // on these conditions.
            search_p.QueryModel.Items.Add(new ConditionItem("STOCKUP_STATUS_SC", QueryMethod.NotIn, new int[]//备货单
            {
                    CommonStatus.Cancelled,
                    CommonStatus.Closed
            }));

            var all_stockup_detail = new List<shipping_stockup_detail>();
            // When a location is scanned, rows at exactly that location are fetched at this point.
            // The licence, area, status and zone conditions are added later, so they do not filter
            // this fetch.
            if (!string.IsNullOrEmpty(scanData.LOC))
            {
                search_p.QueryModel.Items.Add(new ConditionItem("LOC", QueryMethod.Equal, scanData.LOC));
                all_stockup_detail.AddRange(repo.GetQueryableByQuery<shipping_stockup_detail>(q => true).Where(search_p.QueryModel).ToList());
                // The same LOC condition is then switched to Like, so the main query below matches
                // the scanned location loosely.
                search_p.QueryModel.Items.First(f => f.Field == "LOC").Method = QueryMethod.Like;
            }
            UserLisenceMethod.UserLisenceSearch<shipping_stockup_detail>("PK", search_p, CommonMethod.GetWh(Unity), areaList);
            CommonMethod.SearchAddAuthAreaOrLoc<shipping_stockup_detail>(search_p, CommonMethod.GetWh(Unity), areaList);

            // Unless isSearchAll is set, only rows whose status is New or PartStockup are kept.
            if (!isSearchAll)
            {
                search_p.QueryModel.Items.Add(new ConditionItem("STOCKUP_STATUS_SC", QueryMethod.In, new int[]//备货单
                {
                    OrderStockupStatus.New,
                    OrderStockupStatus.PartStockup
                }));
            }

            if (zoneIds != null && zoneIds.Any())
            {
                var locList = cacheLocation.GetLocationByZone(zoneIds);
                // The zone restriction adds a LOC In condition for every location in the given
                // zones. If a location was also scanned, this condition sits beside the Like
                // condition.
                search_p.QueryModel.Items.Add(new ConditionItem("LOC", QueryMethod.In, locList.Select(s => s.LOC).ToArray())); //根据区域查询库位条件
            }
            var stockupData = repo.GetQueryableByQuery<shipping_stockup_detail>(q => true).Where(search_p.QueryModel).ToList();

            // The rows from the exact-location fetch are appended to the main result before any
            // grouping.
            stockupData.AddRange(all_stockup_detail);
            var allLocation = stockupData.Select(s => s.LOC).Distinct().ToList();
            var orderAllIds = stockupData.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            var orderAllLineIds = stockupData.Select(s => s.ORDER_LINE_ID.GetValueOrDefault()).Distinct().ToList();
            var orderDetails = repo.GetByQueryAsync<shipping_detail_lot>(q => orderAllIds.Contains(q.SHIPPING_ORDER_ID) && orderAllLineIds.Contains(q.LINE_ID)).Result;
            stockupData.ForEach(f =>
            {
                // If no lot line matches a row, that row's LOT_ATTR01 is null, and null becomes
                // its own grouping value.
                f.LOT_ATTR01 = orderDetails.FirstOrDefault(f1 => f1.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID && f1.LINE_ID == f.ORDER_LINE_ID.GetValueOrDefault())?.LOT_ATTR01;
            });
            cacheLocation.RegisterIds(allLocation);
            // The SKU owner falls back to OWNER_ID when SKU_OWNER_ID is empty. SKU_NAME is looked
            // up with the same key.
            foreach (var col in stockupData.GroupBy(g => string.IsNullOrEmpty(g.SKU_OWNER_ID) ? g.OWNER_ID : g.SKU_OWNER_ID))
            {//预加载缓存
                cacheSkuInfo.AddSkus(col.Key, col.Select(s => s.SKU_ID).Distinct().ToArray());
            }
            List<string> uomids = stockupData.Select(s => s.UOM_ID).Distinct().ToList();
            var uoms = repo.GetByQuery<uom>(q => uomids.Contains(q.UOM_ID));
            var querydata = new List<ShippingStockupDetailQueryDTO>();
            foreach (var item in stockupData.GroupBy(g => new { g.LOC, g.OWNER_ID, g.SKU_OWNER_ID, g.SKU_ID, g.LOT_ATTR01 }))
            {
                // These are the group's rows that are not yet fully stocked up.
                var item_inventory = item.Where(w => w.STOCKUP_STATUS_SC != OrderStockupStatus.Stockup).ToList();
                var orderLineIds = item.Select(s => s.ORDER_LINE_ID.GetValueOrDefault()).Distinct().ToList();
                var orderIds = item.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var items = view.Where(w => orderIds.Contains(w.SHIPPING_ORDER_ID)).ToList();
                var first_item = item.First();
                // Status example: a group of 3 rows with 1 Stockup and 2 New gives PartStockup,
                // because 2 ≠ 3. If no row is Stockup, the group takes the highest status among
                // its rows. If every row is Stockup, the group is Stockup. ORIGINAL_QTY sums
                // ORDER_QTY over the detail lines whose order id, line id and SKU match a row in
                // this group.
                querydata.Add(new ShippingStockupDetailQueryDTO()
                {
                    OWNER_ID = item.Key.OWNER_ID,
                    SKU_ID = item.Key.SKU_ID,
                    SKU_OWNER_ID = item.Key.SKU_OWNER_ID,
                    LOC = item.Key.LOC,
                    STOCKUP_QTY = item.Sum(s => s.STOCKUP_QTY).GetValueOrDefault(),
                    PICKED_QTY = item.Sum(s => s.PICKED_QTY).GetValueOrDefault(),
                    STOCKUP_STATUS_SC = item_inventory.Any() ? (item.Count() != item_inventory.Count() ? OrderStockupStatus.PartStockup.ToString() : item_inventory.Max(m => m.STOCKUP_STATUS_SC).ToString()) : OrderStockupStatus.Stockup.ToString(),
                    SKU_NAME = cacheSkuInfo.GetSku(string.IsNullOrEmpty(item.Key.SKU_OWNER_ID) ? item.Key.OWNER_ID : item.Key.SKU_OWNER_ID, item.Key.SKU_ID)?.SKU_NAME,
                    PK_LOGICAL_LOC = cacheLocation.GetLocation(item.Key.LOC)?.PK_LOGICAL_LOC,
                    ORIGINAL_QTY = detaiCount.Where(n => orderLineIds.Contains(n.LINE_ID) && item.Any(s => s.SHIPPING_ORDER_ID == n.SHIPPING_ORDER_ID && s.ORDER_LINE_ID.GetValueOrDefault() == n.LINE_ID) && n.SKU_ID == item.Key.SKU_ID).Sum(n => n.ORDER_QTY),
                    UOM_ID = uoms.FirstOrDefault(f1 => f1.UOM_ID == item.First().UOM_ID)?.UOM_NAME,
                    LOT_ATTR01 = item.Key.LOT_ATTR01,
                    EXTERNAL_LOT= first_item.EXTERNAL_LOT,
                    SOD_UDF29 = items.Min(o => o.PRODUCT_LINE)?.ToString(),
                    SOD_UDF30 = items.Min(o => o.PRODUCT_LINEID_TICKET_SEQ_NO).ToString(),
                    SHIPPING_ORDER_ID = string.Join(",", items.OrderBy(n=>n.PRODUCT_LINE).ThenBy(n=>n.PRODUCT_LINEID_TICKET_SEQ_NO) .Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray()),
                    SKU = AutoMapperTool.Map<sku, SCM.WMS7.DTO.Query.SkuQueryDTO>(cacheSkuInfo.GetSku(item.Key.OWNER_ID, item.Key.SKU_ID)),
                    PACK_ID=first_item.PACK_ID,
                    PACK_QTY=first_item.PACK_QTY??0,
                    EA_UOM_ID=first_item.EA_UOM_ID
                });
            }
            // A blank SOD_UDF30 sorts as 0. Any other value must parse as an integer.
            return querydata.OrderBy(n=> n.SOD_UDF29).ThenBy(n => Convert.ToInt32(string.IsNullOrWhiteSpace(n.SOD_UDF30) ? "0" : n.SOD_UDF30)).ThenBy(n => n.PK_LOGICAL_LOC).ThenBy(n => n.SKU_ID).ThenBy(n => n.LOT_ATTR01).ToList();
        }
    }
}
