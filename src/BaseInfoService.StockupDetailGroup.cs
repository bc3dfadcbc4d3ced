/*
 * Builds stock-up pick summaries for shipping orders from the detail rows returned by
 * SearchShippingStockupDetails, called with options != null as its second argument. One method
 * groups the rows by customer and then by target LPN, tagging each group with a location usage.
 * The other groups the rows by owner, SKU, location, LPN and pack, sums demand and picked
 * quantity, and sorts by the location's logical pick order. Both methods return anonymous objects
 * as List<object>, and an empty list when no rows match.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.Extensions;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础资料服务模块
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 按客户汇总待出库明细
        /// </summary>
        /// <param name="stockupparameters"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<object> SeachOrderStockupDetailGroupByCustomerAndToLpn(SearchParameters stockupparameters, UserLisenseOption options)
        {
            var data = SearchShippingStockupDetails(stockupparameters, options != null, false, true);//为了数据权限过滤
            // A non-empty order id list implies data has at least one row, so the later
            // data.First() calls cannot hit an empty sequence.
            var shippingOrderIds = data.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            if (shippingOrderIds.Count > 0)
            {
                var repository = this.unity.Resolve<CrudRepositoryBase>();
                var locIds = data.Select(n => n.LOC).Distinct().ToArray();
                var locations = repository.GetQueryableByQuery<location>(n => locIds.Contains(n.LOC), false);
                var list = locations.Select(n => new { LOC = n.LOC, LOC_USAGE_SC = n.LOC_USAGE_SC }).ToList();
                // Maps each location to its usage code; locations absent from the location table
                // get no entry, and their rows later fall back to an empty usage.
                var locUsages = list.ToDictionary(n => n.LOC, n => n.LOC_USAGE_SC);
                // Stays true unless some location is a StorageLoc and the owner/SKU of the first
                // detail row has no replenishment entries. When no StorageLoc is present at all it
                // stays true, so usages are still filled in.
                bool isStorageWholeStockups = true;
                if (locUsages.Any(n => n.Value == "StorageLoc"))//说明物品包含储位库存，则用整库的逻辑
                {
                    var CacheOwnerInfo = this.unity.Resolve<CacheOwnerInfo>();
                    var firstItem = data.First();
                    var skuReplenishment = CacheOwnerInfo.GetSkuReplenishment(firstItem.OWNER_ID, firstItem.SKU_ID);
                    if (skuReplenishment == null || skuReplenishment.Count == 0)
                    {
                        isStorageWholeStockups = false;
                    }
                }
                // Partner records are grouped per customer, and that customer's detail rows are
                // then grouped by TO_LPN_ID, giving one row per customer and LPN. The LOC field
                // carries the LPN id, and the usage is taken from the location of the LPN group's
                // first detail row.
                return repository.GetByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), true, false).GroupBy(n => n.CUSTOMER_ID).SelectMany(n =>
                {
                    var firstItem = n.First();
                    var customerShippingOrderIds = n.Select(m => m.SHIPPING_ORDER_ID).ToArray();
                    return data.Where(m => customerShippingOrderIds.Contains(m.SHIPPING_ORDER_ID))
                    .GroupBy(m => m.TO_LPN_ID)
                    .Select(m =>
                    {
                        var first = m.First();
                        string locUsageName = String.Empty;
                        if (isStorageWholeStockups)//如果都不是标准存储位了，直接用LOC汇总，不用获取locUsageName
                        {
                            locUsageName = locUsages.ContainsKey(first.LOC) ? locUsages[first.LOC] : String.Empty;
                        }
                        return new
                        {
                            CUSTOMER_ID = firstItem.CUSTOMER_ID,
                            CUSTOMER_NAME = firstItem.CUSTOMER_NAME,
                            LOC = first.TO_LPN_ID,
                            LOC_USAGE_SC = locUsageName
                        };
                    }).ToArray();
                }).Cast<object>().ToList();
            }
            return new List<object>() { };
        }

        public List<object> SearchShippingWaveStockupDetailsGroupPack(SearchParameters stockupparameters, UserLisenseOption options, bool isNotGroupByPackLevel = false)
        {

            var data = SearchShippingStockupDetails(stockupparameters, options != null, false, true);//为了数据权限过滤
            if (data.Count > 0)
            {
                // Only the first row's owner is used: all distinct SKU ids are added under that
                // owner, and the locations are registered before the location list is read from
                // the cache.
                var ownerInfo = this.unity.Resolve<CacheOwnerInfo>();
                var locData = this.unity.Resolve<CacheLocationData>();
                var repository = this.unity.Resolve<CrudRepositoryBase>();
                var firstItem = data.First();
                var ownerId = firstItem.OWNER_ID;
                var skuIds = data.Select(n => n.SKU_ID).Distinct().ToArray();
                var locIds = data.Select(n => n.LOC).Distinct().ToList();
                ownerInfo.AddSkus(ownerId, skuIds);
                locData.RegisterIds(locIds);
                // Maps LOC to its PK_LOGICAL_LOC parsed as an int, used as pick sequence. For
                // example, "12" gives 12, while a non-numeric value such as "A3" gives
                // int.MaxValue, so it sorts last. A LOC missing from the cache gets 0 in the rows
                // below, so it sorts first.
                var locatios = locData.Getlocationlist(locIds).ToDictionary(n => n.LOC, n =>
                {
                    int view = 0;
                    if (!int.TryParse(n.PK_LOGICAL_LOC, out view))
                    {
                        return int.MaxValue;
                    }
                    return view;
                });
                if (isNotGroupByPackLevel)//按包装单位汇总,并返回包装配置列表
                {
                    // Every output row gets the same full list of pack details with PACK_QTY > 0
                    // for all pack ids in the data, not only the details of its own PACK_ID.
                    var packIds = data.Select(x => x.PACK_ID).Distinct();
                    var packDetails = repository.GetByQuery<pack_detail>(n => packIds.Contains(n.PACK_ID) && n.PACK_QTY > 0, true, false);
                    var packDetailInfos = WmsAutoMapper.Mapper.Map<List<pack_detail>, List<packDetailInfo>>(packDetails);
                    return data.GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.LOC, n.TO_LPN_ID, n.PACK_ID }).Select(n => new
                    {
                        OWNER_ID = n.Key.OWNER_ID,
                        SKU_ID = n.Key.SKU_ID,
                        LOC = n.Key.LOC,
                        TO_LPN_ID = n.Key.TO_LPN_ID,
                        PACK_ID = n.Key.PACK_ID,
                        DEMAND_QTY = n.Sum(m => m.DEMAND_QTY),
                        QTY = n.Sum(m => m.QTY),
                        PK_LOGICAL = locatios.ContainsKey(n.Key.LOC) ? locatios[n.Key.LOC] : 0,
                        LOC_FROM = locatios.ContainsKey(n.Key.LOC) ? n.Key.LOC : n.Key.LOC,
                        SKU_ID_FROM = n.Key.SKU_ID,
                        packDetailInfos
                    }).OrderBy(n => n.PK_LOGICAL).ThenBy(n => n.LOC).ThenBy(n => n.SKU_ID).Cast<object>().ToList();
                }
                else
                {
                    // Adding PACK_LEVEL to the key splits one location/SKU/pack into one row per
                    // level. The final descending sort puts higher levels first; for example,
                    // levels 3 and 1 at the same LOC and SKU come out as 3, then 1.
                    return data.GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.LOC, n.TO_LPN_ID, n.PACK_ID, n.PACK_LEVEL }).Select(n => new
                    {
                        OWNER_ID = n.Key.OWNER_ID,
                        SKU_ID = n.Key.SKU_ID,
                        LOC = n.Key.LOC,
                        TO_LPN_ID = n.Key.TO_LPN_ID,
                        PACK_ID = n.Key.PACK_ID,
                        PACK_LEVEL = n.Key.PACK_LEVEL,
                        DEMAND_QTY = n.Sum(m => m.DEMAND_QTY),
                        QTY = n.Sum(m => m.QTY),
                        PK_LOGICAL = locatios.ContainsKey(n.Key.LOC) ? locatios[n.Key.LOC] : 0,
                        LOC_FROM = locatios.ContainsKey(n.Key.LOC) ? n.Key.LOC : n.Key.LOC,
                        SKU_ID_FROM = n.Key.SKU_ID
                    }).OrderBy(n => n.PK_LOGICAL).ThenBy(n => n.LOC).ThenBy(n => n.SKU_ID).ThenByDescending(n => n.PACK_LEVEL).Cast<object>().ToList();
                }
            }
            return new List<object>() { };
        }
    }
}
