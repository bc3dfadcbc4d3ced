/*
 * Builds a per-customer list of pick lines for the given LPNs or target LPNs, optionally narrowed
 * by a SKU code and pick statuses. It searches the picks, then uses their shipping orders to look
 * up which customers they belong to. It walks those customers in distribution order and turns the
 * picks of each SKU on each LPN into one row, or into one row per pick for weighted SKUs. The rows
 * are then reordered, either by a bottoming threshold when only one SKU is present or by the
 * caller's LPN order within each customer. Rows with the same customer, sequence and SKU are then
 * merged.
 */
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.SkuManage;
using System;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService
    {
        /// <summary>
        /// 查找拣货单根据LPN，带客户信息
        /// </summary>
        public ShippingPickByLPNByCustomerDTO SearchPickGroupLpnForCustomerQuerySum(string customerId, List<string> lpns, string skuId,string packLevel, List<int> status,List<string>tolpns, string bottomingPackLevel = "1")
        {
            ShippingPickByLPNByCustomerDTO result = new ShippingPickByLPNByCustomerDTO();
            var list = new List<ShippingPickByLPNDTO>();

            // Stays empty when skuId is blank and is passed to SearchPicks either way.
            List<string> skuIds = new List<string>();
            if (!string.IsNullOrEmpty(skuId))
            {
                skuIds = GetSkuIdBySkuBarcode(null, skuId);
            }
            var allPicks = this.SearchPicks(lpns, skuIds, "LOT", status,tolpns);
            // With no picks, everything up to the merge is skipped, so the result keeps Count 0
            // and an empty ShippingPicks list.
            if (allPicks.Count > 0)
            {
                var pickIds = allPicks.Select(n => n.PICK_ID).ToList();
                var shippingOrderIds = allPicks.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

                var ShippingService = unity.Resolve<IShippingService>();
                var customerService = unity.Resolve<ICustomersService>();
                var skuPackService = unity.Resolve<SkuPackService>();
                SearchParameters searchParamsForCustomer = new SearchParameters()
                {
                    PageInfo = new PageInfo()
                    {
                        PageSize = 9999
                    },
                    QueryModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
                    {
                        Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                        {
                            new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                            {
                                Field = "SHIPPING_ORDER_ID",
                                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.IN,
                                Value = shippingOrderIds
                            }
                        }
                    }
                };
                // The customer condition narrows the trade-partner rows. Picks whose orders belong
                // to another customer then get no row at all.
                if (!string.IsNullOrEmpty(customerId))
                {
                    searchParamsForCustomer.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                    {
                        Field = "CUSTOMER_ID",
                        Value = customerId
                    });
                }
                var resultClient = ShippingService.GetShippingTradePartnerQueryByParam(searchParamsForCustomer);
                var customerIdList = resultClient.Select(n => n.CUSTOMER_ID).ToList();
                // This order (DISTRIBUTE_SEQUENCE, then CUSTOMER_ID) sets the order in which rows
                // enter list. The later LINQ OrderBy sorts are stable, so it survives as the final
                // tie breaker.
                var customers = customerService.GetCustomers(customerIdList).OrderBy(n => n.DISTRIBUTE_SEQUENCE).ThenBy(n => n.CUSTOMER_ID);
                var customersToDictionary = resultClient.GroupBy(p => p.CUSTOMER_ID).ToDictionary(n => n.Key, n => n.ToList());

                // Count is the number of distinct customers among the trade-partner rows, even if
                // GetCustomers returns fewer of them.
                result.Count = customersToDictionary.Keys.Count;
                var getdb = unity.Resolve<CrudRepository>();
                foreach (var item in customers)
                {
                    // A customer returned by GetCustomers without trade-partner rows is skipped.
                    if (customersToDictionary.ContainsKey(item.CUSTOMER_ID))
                    {
                        var shippingOrderInCustomers = customersToDictionary[item.CUSTOMER_ID];

                        // Reuses shippingOrderIds, so from here on it holds only the current
                        // customer's orders. The full list is not read again.
                        shippingOrderIds = shippingOrderInCustomers.Select(n => n.SHIPPING_ORDER_ID).ToList();

                        // Each group is one SKU on one LPN for this customer. A shipping order
                        // listed under two customers is counted under both.
                        foreach (var pick in allPicks.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).GroupBy(p => new { p.SKU_ID, p.LPN_ID }))
                        {
                            var firstItem = pick.First();
                            // In the plain case only the group's first pick produces a row, but
                            // the quantities below are summed over the whole group.
                            var newList = new List<ShippingPickDetailQueryDTO>() { firstItem };
                            var weight = false;
                            var sku_rule = getdb.GetByID<sku_rule>(firstItem.OWNER_ID, firstItem.SKU_ID);
                            // The weighted path needs a rule with IS_WEIGHTED "Y" and non-blank
                            // LOT_ATTR03 and LOT_ATTR04 on every pick in the group. Picks are then
                            // sorted by LOT_ATTR04 as an integer, and non-integer text sorts as 1.
                            // For example, "3","x","2" sort as x, 2, 3.
                            if (sku_rule != null && sku_rule.IS_WEIGHTED == "Y" && pick.All(x => !string.IsNullOrWhiteSpace(x.LOT_ATTR03) && !string.IsNullOrWhiteSpace(x.LOT_ATTR04)))
                            {
                                newList = pick.OrderBy(x => { int temp; return int.TryParse(x.LOT_ATTR04, out temp) ? temp : 1; }).ToList();
                                weight = true;
                            }
                            foreach (var newItem in newList)
                            {
                                // Init must run before the DTO is built, because
                                // GetPackDetailsByID reads the pack set here.
                                skuPackService.Init(newItem.PACK_ID);
                                // RECEIVED_QTY sums allocated plus picked over the group. Picks of
                                // 5+0 and 3+2 give 10, with 2 distributed. The weighted branch
                                // overwrites both values per pick.
                                var newshippingPickDTO = new ShippingPickByLPNDTO()
                                {
                                    CUSTOMER_ID = item.CUSTOMER_ID,
                                    SKU_ID = newItem.SKU_ID,
                                    SKU_NAME = newItem.SKU_NAME,
                                    RECEIVED_QTY = pick.Sum(n => n.ALLOCATED_QTY + n.PICKED_QTY),
                                    DISTRIBUTED_QTY = pick.Sum(n => n.PICKED_QTY),
                                    PACK_ID = newItem.PACK_ID,
                                    LPN_ID = newItem.LPN_ID,
                                    OWNER_ID = newItem.OWNER_ID,
                                    SKU_OWNER_ID = newItem.SKU_OWNER_ID,
                                    DISTRIBUTE_SEQUENCE = item.DISTRIBUTE_SEQUENCE,
                                    SHIPPING_ORDER_ID_LIST = pick.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList(),
                                    TO_LPN_ID = newItem.TO_LPN_ID,
                                    DETAIL_LIST = WmsAutoMapper.Mapper.Map<List<pack_detail>, List<PackDetailQueryDTO>>(skuPackService.GetPackDetailsByID())
                                };
                                // With a packLevel, the ratio and unit come from that pack level.
                                // Without one, the pick's own PACK_QTY and UOM_ID are used.
                                if (!string.IsNullOrEmpty(packLevel))
                                {
                                    newshippingPickDTO.PACK_QTY = GetPackQty(newItem.PACK_ID,packLevel);//换算比例(SUB_PACK_QTY)
                                    newshippingPickDTO.UOM_ID = GetPackDetail(newItem.PACK_ID, packLevel).UOM_ID;//包装单位，随换算比例和PACK_LEVEL变化
                                }
                                else
                                {
                                    newshippingPickDTO.PACK_QTY = newItem.PACK_QTY;
                                    newshippingPickDTO.UOM_ID = newItem.UOM_ID;
                                }
                                if (weight)
                                {
                                    // Weighted rows take their unit and ratio from the level "3"
                                    // pack detail and override the values set above.
                                    var pack = CacheMethod.GetPackDetail(newItem.PACK_ID, "3", unity);
                                    // Convert.ToDecimal throws on text that is not numeric. The
                                    // guard above checked every line of the group for blank
                                    // text.
                                    newshippingPickDTO.WEIGHT = Convert.ToDecimal(newItem.LOT_ATTR03);
                                    // Parsed as decimal with fallback 1, while the sort above
                                    // parsed it as int. "2.5" therefore sorts as 1 but keeps 2.5
                                    // here.
                                    newshippingPickDTO.WEIGHT_SEQUENCE = decimal.TryParse(newItem.LOT_ATTR04, out decimal weightSequence) ? weightSequence : 1;
                                    newshippingPickDTO.IS_WEIGHTED = true;
                                    // Weighted rows count reviewed plus allocated for this single
                                    // pick, not picked plus allocated for the group.
                                    newshippingPickDTO.RECEIVED_QTY = newItem.REVIEWED_QTY + newItem.ALLOCATED_QTY;
                                    newshippingPickDTO.DISTRIBUTED_QTY = newItem.PICKED_QTY;
                                    newshippingPickDTO.UOM_ID = pack.UOM_ID;
                                    // The ratio is clamped to at least 1: null, 0 or 0.5 give 1,
                                    // while 12 stays 12.
                                    newshippingPickDTO.PACK_QTY = (pack.PACK_QTY ?? 1) < 1 ? 1 : pack.PACK_QTY.Value;
                                }
                                list.Add(newshippingPickDTO);
                            }
                        }
                    }
                }
                // Set when threshold ordering runs. It suppresses the LPN ordering below so that
                // ordering is kept.
                bool packInHS = false;
                if (list.Count > 0)
                {
                    // Threshold ordering applies only when every row has the same SKU id.
                    if (list.Select(n => n.SKU_ID).Distinct().Count() == 1)
                    {
                        var SkuService = unity.Resolve<ISkuService>();
                        var SkuPackService = unity.Resolve<ISkuPackService>();
                        var firstItem = list.First();
                        var skuRule = SkuService.GetValidRule(firstItem.SKU_OWNER_ID, firstItem.SKU_ID);
                        // A null PICK_BOTTOMING_QTY compares as not greater than 0, so the rows
                        // keep their order.
                        if (skuRule != null&&skuRule.PICK_BOTTOMING_QTY > 0)
                        {
                            packInHS = true;
                            var result2 = new List<ShippingPickByLPNDTO>();
                            decimal bottomingQty = skuRule.PICK_BOTTOMING_QTY.Value;
                            // The threshold is in base units. A level other than "1" multiplies it
                            // by the case pack quantity, so 2 with a case of 12 gives 24. Without
                            // a case pack it is unchanged. A case with a null PACK_QTY gives 0,
                            // which puts every row in the at-or-above group.
                            if (!string.IsNullOrEmpty(bottomingPackLevel) && bottomingPackLevel != "1")
                            {
                                SkuPackService.Init(list.First().PACK_ID);
                                if (SkuPackService.CasePack != null)
                                {
                                    bottomingQty = bottomingQty * SkuPackService.CasePack.PACK_QTY.GetValueOrDefault();
                                }
                                //换算包装转换成相应包装的量
                            }
                            // Rows below the threshold come first, by sequence and then customer.
                            // Rows at or above it follow, smallest RECEIVED_QTY first.
                            var dic = list.GroupBy(n => n.RECEIVED_QTY >= bottomingQty).ToDictionary(n => n.Key, n => n.ToList());//RECEIVED_QTY是最小单位数量
                            if (dic.ContainsKey(false))
                            {
                                result2.AddRange(dic[false].ToList().OrderBy(n => n.DISTRIBUTE_SEQUENCE).ThenBy(n => n.CUSTOMER_ID));
                            }
                            if (dic.ContainsKey(true))
                            {
                                result2.AddRange(dic[true].ToList().OrderBy(n => n.RECEIVED_QTY).ThenBy(n => n.DISTRIBUTE_SEQUENCE).ThenBy(n => n.CUSTOMER_ID));
                            }
                            list = result2;
                        }
                    }
                }
                // Customers keep their first-appearance order. Within each customer, rows are
                // sorted by the 1-based position of their LPN_ID in lpns.
                if (!packInHS && lpns != null && lpns.Count() > 0 )
                {
                    List<ShippingPickByLPNDTO> result2 = new List<ShippingPickByLPNDTO>();
                    var customerList = list.GroupBy(n => n.CUSTOMER_ID);//根据客户 分组
                    Dictionary<string, int> dickeysql = new Dictionary<string, int>();
                    for (int i = 0; i < lpns.Count(); i++)
                    {
                        // Dictionary.Add throws on a duplicate LPN in lpns, and the lookup below
                        // throws if a row's LPN_ID is not in lpns.
                        dickeysql.Add(lpns[i], i + 1);
                    }
                    foreach (var item in customerList)//在客户分组里再根据100行里指定 LPN顺序排序 
                    {
                        List<KeyValuePair<ShippingPickByLPNDTO, int>> keyValuePairs = new List<KeyValuePair<ShippingPickByLPNDTO, int>>();
                        foreach (var newitem in item)
                        {
                            keyValuePairs.Add(new KeyValuePair<ShippingPickByLPNDTO, int>(newitem, dickeysql[newitem.LPN_ID]));
                        }
                        result2.AddRange(keyValuePairs.OrderBy(n => n.Value).Select(x => x.Key));//按指定顺序排序，
                    }
                    list = result2;
                }
                else if (!packInHS && tolpns != null && tolpns.Count() > 0)
                {
                    // Reached only when lpns is null or empty. It does the same customer-grouped
                    // ordering keyed on TO_LPN_ID from tolpns, with the same duplicate and
                    // missing-key throws.
                    List<ShippingPickByLPNDTO> result2 = new List<ShippingPickByLPNDTO>();
                    var customerList = list.GroupBy(n => n.CUSTOMER_ID);//根据客户 分组
                    Dictionary<string, int> dickeysql = new Dictionary<string, int>();
                    for (int i = 0; i < tolpns.Count(); i++)
                    {
                        dickeysql.Add(tolpns[i], i + 1);
                    }
                    foreach (var item in customerList)//在客户分组里再根据100行里指定 LPN顺序排序 
                    {
                        List<KeyValuePair<ShippingPickByLPNDTO, int>> keyValuePairs = new List<KeyValuePair<ShippingPickByLPNDTO, int>>();
                        foreach (var newitem in item)
                        {
                            keyValuePairs.Add(new KeyValuePair<ShippingPickByLPNDTO, int>(newitem, dickeysql[newitem.TO_LPN_ID]));
                        }
                        result2.AddRange(keyValuePairs.OrderBy(n => n.Value).Select(x => x.Key));//按指定顺序排序，
                    }
                    list = result2;
                }
            }
            // Merges rows sharing customer, sequence, SKU id and name. Quantities, weights and
            // weight sequences are summed, and LPN ids are joined with commas. Rows with LPN A of
            // 4 and B of 6 become one row "A,B" of 10. Pack, unit and detail come from the first
            // row, and groups keep the order in which they first appear.
            if (list.Count > 1)//出库店员拣货合并同数据
            {
                var mergeList = new List<ShippingPickByLPNDTO>();
                foreach (var item in list.GroupBy(n => new { n.CUSTOMER_ID, n.DISTRIBUTE_SEQUENCE, n.SKU_ID, n.SKU_NAME }))
                {
                    var itemModel = new ShippingPickByLPNDTO()
                    {
                        CUSTOMER_ID = item.Key.CUSTOMER_ID,
                        SKU_ID = item.Key.SKU_ID,
                        SKU_NAME = item.Key.SKU_NAME,
                        RECEIVED_QTY = item.Sum(n => n.RECEIVED_QTY),
                        DISTRIBUTED_QTY = item.Sum(n => n.DISTRIBUTED_QTY),
                        PACK_ID = item.First().PACK_ID,
                        LPN_ID = string.Join(",", item.Select(d => d.LPN_ID)),
                        OWNER_ID = item.First().OWNER_ID,
                        SKU_OWNER_ID = item.First().SKU_OWNER_ID,
                        DISTRIBUTE_SEQUENCE = item.Key.DISTRIBUTE_SEQUENCE,
                        SHIPPING_ORDER_ID_LIST = item.SelectMany(n => n.SHIPPING_ORDER_ID_LIST).Distinct().ToList(),
                        TO_LPN_ID = string.Join(",", item.Select(d => d.TO_LPN_ID)),
                        DETAIL_LIST = item.First().DETAIL_LIST,
                        PACK_QTY = item.First().PACK_QTY,
                        UOM_ID = item.First().UOM_ID,
                        WEIGHT = item.Sum(d => d.WEIGHT),
                        WEIGHT_SEQUENCE = item.Sum(d => d.WEIGHT_SEQUENCE),
                        IS_WEIGHTED = item.First().IS_WEIGHTED
                    };
                    mergeList.Add(itemModel);
                }
                list = mergeList;
            }
            // Always set, even when no picks were found, so callers get an empty list rather than
            // null.
            result.ShippingPicks = list;
            return result;
        }
    }
}
