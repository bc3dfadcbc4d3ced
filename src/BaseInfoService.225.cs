/*
 * Builds a distribution pick list grouped by customer for a set of source LPNs or target LPNs,
 * optionally narrowed by a SKU lookup, pick statuses and a customer. Matching picks are tied to
 * customers through the shipping trade partners of their shipping orders. Each customer gets one
 * row per SKU and LPN group, or one row per pick when the SKU is weighted. The rows are then
 * reordered. If they share a single SKU with a bottoming quantity, that rule decides the order;
 * otherwise rows follow their position in the given LPN list or target LPN list.
 */
using Dapper;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using MySql.Data.MySqlClient;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基本信息
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 获取客户条件拣货信息
        /// </summary>
        public ShippingPickByLPNByCustomerDTO SearchPickGroupLpnForCustomer(string customerId, List<string> lpns, string skuId, string packLevel, List<int> status, List<string> tolpns, string bottomingPackLevel = "1")
        {
            ShippingPickByLPNByCustomerDTO result = new ShippingPickByLPNByCustomerDTO();
            List<ShippingPickByLPNDTO> shippingPicks = new List<ShippingPickByLPNDTO>();
            var skuIds = new List<string>();
            // When skuId is empty, an empty SKU list is passed on to SearchPicks.
            if (!string.IsNullOrEmpty(skuId)) { skuIds = GetSkuIdBySkuBarcode(null, skuId); }
            var picks = SearchPicks(lpns, skuIds, "LOT", status, tolpns);
            // With no picks, the result keeps an empty row list and Count is never set.
            if (picks.Count > 0)
            {
                var pickIds = picks.Select(n => n.PICK_ID).ToList();
                var shippingOrderIds = picks.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                var shippingService = unity.Resolve<IShippingService>();
                var customerService = unity.Resolve<ICustomersService>();
                var skuPackService = unity.Resolve<SkuManage.SkuPackService>();

                // The page size of 9999 limits the trade partner rows fetched to a single page of
                // that size.
                var sp = new SearchParameters()
                {
                    PageInfo = new PageInfo() { PageSize = 9999 },
                    QueryModel = new QueryModel
                    {
                        Items = new List<ConditionItem>()
                        {
                            new ConditionItem(){Field="SHIPPING_ORDER_ID",Method=QueryMethod.IN,Value=shippingOrderIds}
                        }
                    }
                };

                // The customer filter is optional; without it, every customer on the matched
                // shipping orders is included.
                if (!string.IsNullOrEmpty(customerId))
                {
                    sp.QueryModel.Items.Add(new ConditionItem() { Field = "CUSTOMER_ID", Value = customerId });
                }

                var shippingTradePartners = shippingService.GetShippingTradePartnerQueryByParam(sp);

                var customerIds = shippingTradePartners.Select(n => n.CUSTOMER_ID).ToList();


                // This ordering sets the base row order that the later reordering steps start
                // from.
                var customers = customerService.GetCustomers(customerIds).OrderBy(n => n.DISTRIBUTE_SEQUENCE).ThenBy(n => n.CUSTOMER_ID);

                var shippingTradePartnersDictionary = shippingTradePartners.GroupBy(n => n.CUSTOMER_ID).ToDictionary(n => n.Key, n => n.ToList());

                // Count is the number of distinct customer ids among the trade partners, not the
                // number of rows produced.
                result.Count = shippingTradePartnersDictionary.Keys.Count;

                var crudRepository = unity.Resolve<CrudRepository>();
                foreach (var customer in customers)
                {
                    if (shippingTradePartnersDictionary.ContainsKey(customer.CUSTOMER_ID))
                    {
                        var shippingTradePartner = shippingTradePartnersDictionary[customer.CUSTOMER_ID];
                        // This reuses shippingOrderIds, narrowing it to only this customer's
                        // shipping orders.
                        shippingOrderIds = shippingTradePartner.Select(n => n.SHIPPING_ORDER_ID).ToList();
                        // Grouping by SKU and LPN gives one output row per SKU per LPN for this
                        // customer in the normal case.
                        var shippingPickDetails = picks.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).GroupBy(n => new { n.SKU_ID, n.LPN_ID });

                        foreach (var shippingPickDetail in shippingPickDetails)
                        {
                            var first = shippingPickDetail.First();
                            // By default, only the group's first pick produces a row, while its
                            // quantities are totals over the whole group.
                            var pickDetails = new List<ShippingPickDetailQueryDTO>() { first };

                            //判断是否称重商品，且称重商品带入重量
                            var isSetWeight = false;
                            var skuRule = crudRepository.GetByID<sku_rule>(first.OWNER_ID, first.SKU_ID);
                            // A SKU counts as weighted only if its rule is flagged "Y" and every
                            // pick in the group has non-blank LOT_ATTR03 and LOT_ATTR04. Each pick
                            // then becomes its own row, sorted by LOT_ATTR04 as an integer, with
                            // unparseable values sorting as 1. For example, "3", "x" and "2" sort
                            // as x, 2, 3.
                            if (skuRule != null && skuRule.IS_WEIGHTED == "Y" && shippingPickDetail.All(x => !String.IsNullOrWhiteSpace(x.LOT_ATTR03) && !String.IsNullOrWhiteSpace(x.LOT_ATTR04)))
                            {
                                pickDetails = shippingPickDetail.OrderBy(x => int.TryParse(x.LOT_ATTR04, out int val) ? val : 1).ToList();
                                isSetWeight = true;
                            }

                            foreach (var row in pickDetails)
                            {
                                // The pack service holds the pack set by Init, so Init has to run
                                // before GetPackDetailsByID in the initializer below.
                                skuPackService.Init(row.PACK_ID);
                                // The group totals add up across all picks. For example, picks
                                // with allocated/picked of 5/2 and 3/0 give RECEIVED_QTY 10 and
                                // DISTRIBUTED_QTY 2.
                                var sp2 = new ShippingPickByLPNDTO()
                                {
                                    CUSTOMER_ID = customer.CUSTOMER_ID,
                                    SKU_ID = row.SKU_ID,
                                    SKU_NAME = row.SKU_NAME,
                                    RECEIVED_QTY = shippingPickDetail.Sum(n => n.ALLOCATED_QTY + n.PICKED_QTY),
                                    DISTRIBUTED_QTY = shippingPickDetail.Sum(n => n.PICKED_QTY),
                                    PACK_ID = row.PACK_ID,
                                    LPN_ID = row.LPN_ID,
                                    OWNER_ID = row.OWNER_ID,
                                    SKU_OWNER_ID = row.SKU_OWNER_ID,
                                    DISTRIBUTE_SEQUENCE = customer.DISTRIBUTE_SEQUENCE,
                                    SHIPPING_ORDER_ID_LIST = shippingPickDetail.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList(),
                                    TO_LPN_ID = row.TO_LPN_ID,
                                    DETAIL_LIST = WmsAutoMapper.Mapper.Map<List<pack_detail>, List<PackDetailQueryDTO>>(skuPackService.GetPackDetailsByID())
                                };

                                // A requested pack level replaces the pick's own pack quantity and
                                // UOM with those of that level.
                                if (!string.IsNullOrEmpty(packLevel))
                                {
                                    sp2.PACK_QTY = GetPackQty(row.PACK_ID, packLevel);
                                    sp2.UOM_ID = GetPackDetail(row.PACK_ID, packLevel).UOM_ID;
                                }
                                else
                                {
                                    sp2.PACK_QTY = row.PACK_QTY;
                                    sp2.UOM_ID = row.UOM_ID;
                                }
                                // Weighted rows replace the group totals with this pick's own
                                // quantities. They take their UOM and pack quantity from pack
                                // level "3", and a null or zero pack quantity becomes 1.
                                if (isSetWeight)
                                {
                                    var packDetail = CacheMethod.GetPackDetail(row.PACK_ID, "3", unity);
                                    // LOT_ATTR03 must hold a decimal string, or Convert.ToDecimal
                                    // throws.
                                    sp2.WEIGHT = Convert.ToDecimal(row.LOT_ATTR03);
                                    sp2.WEIGHT_SEQUENCE = decimal.TryParse(row.LOT_ATTR04, out decimal weightSequence) ? weightSequence : 1;
                                    sp2.IS_WEIGHTED = true;
                                    sp2.RECEIVED_QTY= row.REVIEWED_QTY + row.ALLOCATED_QTY;
                                    sp2.DISTRIBUTED_QTY = row.PICKED_QTY;
                                    sp2.UOM_ID = packDetail.UOM_ID;
                                    sp2.PACK_QTY= (packDetail.PACK_QTY ?? 1) < 1 ? 1:packDetail.PACK_QTY.Value;
                                }
                                shippingPicks.Add(sp2);
                            }

                        }
                    }
                }

                bool bottomingInsertLast = false;
                // The bottoming rule applies only when every row has the same SKU; its rule is
                // looked up by the first row's SKU owner.
                if (shippingPicks.Count > 0 && shippingPicks.Select(n => n.SKU_ID).Distinct().Count() == 1) //先最低配送量控制
                {
                    var skuService = unity.Resolve<ISkuService>();
                    var skuPackService2 = unity.Resolve<ISkuPackService>();
                    var first2 = shippingPicks.First();
                    var skurule = skuService.GetValidRule(first2.SKU_OWNER_ID, first2.SKU_ID);
                    if (skurule != null && skurule.PICK_BOTTOMING_QTY > 0)
                    {
                        bottomingInsertLast = true;
                        var nShippingPicks = new List<ShippingPickByLPNDTO>();
                        var bottomingQty = skurule.PICK_BOTTOMING_QTY.Value; //最低控制数量
                        // Any level other than "1" scales the threshold by the case pack quantity;
                        // for example, 2 with a case of 12 gives 24. A case pack with a null
                        // quantity gives 0, which puts every row at or above the threshold.
                        if (!string.IsNullOrEmpty(bottomingPackLevel) && bottomingPackLevel != "1") //大于基本包装
                        {
                            skuPackService2.Init(shippingPicks.First().PACK_ID);
                            if (skuPackService2.CasePack != null)
                            {
                                bottomingQty = bottomingQty * skuPackService2.CasePack.PACK_QTY.GetValueOrDefault();
                            }
                        }
                        // Rows below the threshold come first, ordered by distribution sequence
                        // and then customer. Rows at or above it follow in ascending received
                        // quantity. For example, with a threshold of 24, rows of 10, 30 and 24
                        // come out as 10, 24, 30.
                        var preDictonary = shippingPicks.GroupBy(n => n.RECEIVED_QTY >= bottomingQty).ToDictionary(n => n.Key, n => n.ToList());
                        if (preDictonary.ContainsKey(false))
                        {
                            nShippingPicks.AddRange(preDictonary[false].OrderBy(n => n.DISTRIBUTE_SEQUENCE).ThenBy(n => n.CUSTOMER_ID));
                        }
                        if (preDictonary.ContainsKey(true))
                        {
                            nShippingPicks.AddRange(preDictonary[true].OrderBy(n => n.RECEIVED_QTY).ThenBy(n => n.DISTRIBUTE_SEQUENCE).ThenBy(n => n.CUSTOMER_ID));
                        }
                        shippingPicks = nShippingPicks;
                    }
                }

                // This reordering runs only when the bottoming rule did not. Customer groups keep
                // the order in which they first appear, and rows within each group follow the
                // position of their LPN in lpns.
                if (!bottomingInsertLast && lpns != null && lpns.Count > 0)
                {
                    var nShippingPicks = new List<ShippingPickByLPNDTO>();
                    var customerGroups = shippingPicks.GroupBy(n => n.CUSTOMER_ID);
                    var lpnPositions = new Dictionary<string, int>();
                    for (var i = 0; i < lpns.Count; i++)
                    {
                        // Duplicate entries in lpns make Add throw, and every row's LPN_ID must be
                        // present for the lookup below.
                        lpnPositions.Add(lpns[i], i + 1);
                    }
                    foreach (var item in customerGroups)
                    {
                        var picksWithPosition = new List<KeyValuePair<ShippingPickByLPNDTO, int>>();
                        foreach (var item2 in item)
                        {
                            picksWithPosition.Add(new KeyValuePair<ShippingPickByLPNDTO, int>(item2, lpnPositions[item2.LPN_ID]));
                        }
                        // OrderBy is stable, so rows with the same LPN position keep their earlier
                        // relative order.
                        nShippingPicks.AddRange(picksWithPosition.OrderBy(n => n.Value).Select(n => n.Key));

                    }

                    shippingPicks = nShippingPicks;
                }
                else if (!bottomingInsertLast && tolpns != null && tolpns.Count > 0)
                {
                    // This is used only when lpns is null or empty: the same positional ordering,
                    // but matched on TO_LPN_ID against tolpns.
                    var nShippingPicks = new List<ShippingPickByLPNDTO>();
                    var customerGroups = shippingPicks.GroupBy(n => n.CUSTOMER_ID);
                    var lpnPositions = new Dictionary<string, int>();
                    for (var i = 0; i < tolpns.Count; i++)
                    {
                        // tolpns must have no duplicates, and every row's TO_LPN_ID must appear in
                        // it.
                        lpnPositions.Add(tolpns[i], i + 1);
                    }
                    foreach (var item in customerGroups)
                    {
                        var picksWithPosition = new List<KeyValuePair<ShippingPickByLPNDTO, int>>();
                        foreach (var item2 in item)
                        {
                            picksWithPosition.Add(new KeyValuePair<ShippingPickByLPNDTO, int>(item2, lpnPositions[item2.TO_LPN_ID]));
                        }
                        nShippingPicks.AddRange(picksWithPosition.OrderBy(n => n.Value).Select(n => n.Key));

                    }

                    shippingPicks = nShippingPicks;
                }
            }
            // The rows are returned in whichever order the last applied step left them.
            result.ShippingPicks = shippingPicks;
            return result;
        }
    }
}
