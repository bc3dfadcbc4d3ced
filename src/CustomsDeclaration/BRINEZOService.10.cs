/*
 * Builds the stock-up detail rows for one or more shipping orders, optionally narrowed to a source
 * location and a set of scanned values. It first checks the orders, their owners and the stock-up
 * rule for each order, then builds two dynamic searches: one over shipping_stockup_detail and one
 * over vinventory. When scan values exist or an inventory search is asked for, available inventory
 * is grouped by a string made from the tracked fields. A detail row is kept only if its own string
 * is found inside a group key, and that group's summed quantity becomes the row's AVAILABLE_QTY.
 * The rows are then filled in with SKU name, logical location, order quantity, UOM name and UDFs,
 * and sorted by the SYS-10088 setting or by logical location and location.
 */
using Quantum.FrameWork.CacheEx;
using Quantum.FrameWork.Config;
using Quantum.FrameWorkCore.ConvertEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.Contract.WebApi.DTO;
using System.Reflection;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
        /// <summary>
        /// 根据出库单和扫描信息获取出库备货详细信息，会根据备货规则上的设置的跟踪信息筛选，目前出库备货支持跟踪的信息包括批号信息、CASEID、LPNID
        /// </summary>
        /// <param name="shippingorderids"></param>
        /// <param name="fromloc"></param>
        /// <param name="scandic"></param>
        /// <param name="wh"></param>
        /// <param name="externalid"></param>
        /// <param name="isSearchComplete">是否包含筛选出已完全备货的商品，默认不包含</param>
        /// <param name="isSearchInv">是否查询库存，默认不查询</param>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTO> GetShippingStockupDetailByOrderAndScanInfo(string shippingorderids, string fromloc, Dictionary<string, string> scandic
            , SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalid = "", List<string> areaList = null, bool isSearchComplete = false, bool isSearchInv = false)
        {
            // Every query below uses AsNoTracking, so change detection has no use here. The flag
            // is set on the shared context and is not switched back on in this method.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // Empty pieces are dropped, so "A,,B" yields two ids. An empty string or a lone comma
            // yields none and fails the check below.
            List<string> ids = shippingorderids.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (ids.Count == 0)
            {
                throw new BusinessException(C.R("出库单号不能为空"));
            }
            // The location is checked only when one is given. It is later added as an exact LOC
            // filter on the stock-up detail search.
            if (!string.IsNullOrEmpty(fromloc))
            {
                var locEntity = this.repo.GetByID<location>(fromloc);
                if (locEntity == null)
                {
                    throw new BusinessException(C.R("WebApiService_000127"));
                }
            }
            var lstShippingOrders = this.repo.GetByQuery<shipping_order>(c => ids.Contains(c.SHIPPING_ORDER_ID), true);
            var lstShippingOrderDetails = this.repo.GetByQuery<shipping_order_detail>(c => ids.Contains(c.SHIPPING_ORDER_ID), true, true);
            if (!isSearchComplete)
            {
                // A line counts as done when stock-up quantity minus picked and shipped quantity
                // is zero or less, e.g. 10 - (6 + 4) = 0. All returns true on an empty list, so
                // orders with no detail lines also return an empty result.
                bool flag = lstShippingOrderDetails.All(a => (a.STOCKUP_QTY - (a.PICKED_QTY + a.SHIPPED_QTY)) <= 0);
                if (flag)
                {
                    return new List<ShippingStockupDetailQueryDTO>();
                }
            }
            List<string> ownerIds = lstShippingOrders.Select(c => c.OWNER_ID).Distinct().ToList();//出库单上保存的货主id为实际发货出库的id
            var lstOwners = this.repo.GetByQuery<owner>(c => ownerIds.Contains(c.OWNER_ID), true);
            //根据出库单获取备货规则
            var lstStockUpRulesDetails = new List<stockup_rule_detail>();
            var lstStockUpRules = new List<stockup_rule>();
            // Resolves one stock-up rule per order and collects its rule and detail rows. Orders
            // that share a rule add it again, so the lists can hold duplicates, and Contains
            // checks later are unaffected. Each order must resolve to an existing owner, rule and
            // rule details, or the whole call throws.
            foreach (var item in lstShippingOrders)
            {
                if (!lstOwners.Any(c => c.OWNER_ID == item.OWNER_ID))
                {
                    throw new BusinessException(C.R("WebApiService_000121"));
                }
                string stockupRuleId = String.Empty;
                // scandic may still be null here because it is defaulted only further down. The
                // same scanned SKU is used to look up the item rule for every order.
                var skuid = scandic != null && scandic.ContainsKey("SKU_ID") ? scandic["SKU_ID"] : String.Empty;
                sku_rule skuRule = null;
                //优先获取耗材对应的备货规则，没有再获备货规则中商品的规则；
                var skuOwnerId = String.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;//实际上有可能存在SKU_OWNER_ID错误地存入了OWNER_ID的问题，导致这里取不到耗材规则，后面会用默认规则
                if (!string.IsNullOrEmpty(skuid))
                {
                    skuRule = this.repo.Get<sku_rule>(q => q.OWNER_ID == skuOwnerId && q.SKU_ID == skuid);
                    if (skuRule != null)
                    {
                        stockupRuleId = skuRule.STOCKUP_RULE_ID;
                    }
                }
                // Uses the owner of the current order when no item-level rule was found.
                var owner = lstOwners.First(c => c.OWNER_ID == item.OWNER_ID);//为了兼容原来备货违反P-GE-034保存出库单时会保存默认货主的情况，从出库单取得货主
                if (string.IsNullOrEmpty(stockupRuleId))
                {
                    stockupRuleId = owner.STOCKUP_RULE_ID;
                }
                // This covers both an item-level rule and an owner-level rule. The call fails if
                // the rule row is missing or has no detail rows.
                var stockuprule = this.repo.GetByID<stockup_rule>(stockupRuleId);
                var stockupruledetail = this.repo.GetByQuery<stockup_rule_detail>(q => q.STOCKUP_RULE_ID == stockupRuleId, true);
                if (stockuprule == null || stockupruledetail.Count == 0)
                {
                    throw new BusinessException(C.R("WebApiService_000122"));
                }
                lstStockUpRules.Add(stockuprule);
                lstStockUpRulesDetails.AddRange(stockupruledetail);
            }
            List<string> stockupfieldList = new List<string>();
            // Tracked fields are the rule detail FIELD_IDs flagged IS_STOCKUP_TRACKING = "Y". They
            // decide both the extra detail filters and the parts of the grouping string.
            var foStockupRulesDetails = lstStockUpRulesDetails.Where(w => w.IS_STOCKUP_TRACKING.Equals("Y")).ToList();
            stockupfieldList = foStockupRulesDetails.Select(s => s.FIELD_ID).ToList();
            var dySearch = new SearchParameters();
            dySearch.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.Included, ids.ToArray()));
            // Adds the license and authorized area or location limits for the warehouse and the
            // optional area list before any scan filters.
            UserLisenceMethod.UserLisenceSearch<SCM.WMS7.Model.Models.shipping_stockup_detail>("PK", dySearch, wh, areaList);
            CommonMethod.SearchAddAuthAreaOrLoc<SCM.WMS7.Model.Models.shipping_stockup_detail>(dySearch, wh, areaList);
            List<shipping_stockup_detail> data = new List<shipping_stockup_detail>();
            if (!string.IsNullOrEmpty(fromloc))
            {
                dySearch.QueryModel.Items.Add(new ConditionItem("LOC", QueryMethod.Equal, fromloc));
            }

            List<ShippingStockupDetailQueryDTO> result = new List<ShippingStockupDetailQueryDTO>();

            if (scandic == null)
            {
                scandic = new Dictionary<string, string>();
            }
            // The branch runs when there is at least one scanned value or isSearchInv is set.
            // Otherwise all matching detail rows are returned without an inventory check.
            if (scandic.Count > 0 | isSearchInv)
            {
                var dy_vInv = new SearchParameters();
                dy_vInv.QueryModel.Items.Add(new ConditionItem() { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
                //添加筛选条件
                dy_vInv.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.Equal, Value = lstOwners.FirstOrDefault()?.OWNER_ID });
                //获取追踪信息的备货规则配置
                List<string> log = new List<string>();
                // Each rule with a non-empty TRACKING_NO_VERIFICATION replaces the list, so the
                // last such rule in order sequence decides which fields are verified.
                foreach (var rule in lstStockUpRules)
                {
                    if (!string.IsNullOrEmpty(rule.TRACKING_NO_VERIFICATION))
                    {
                        log = rule.TRACKING_NO_VERIFICATION.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    }

                }
                // Only scan keys that match a rule detail flagged IS_STOCKUP_SCAN = "Y" become
                // filters. Inventory always gets the filter. The detail search gets it only when
                // the field is also tracked.
                foreach (var item in scandic)
                {
                    if (lstStockUpRulesDetails.Where(w => w.IS_STOCKUP_SCAN.Equals("Y")).FirstOrDefault(f => f.FIELD_ID == item.Key) != null)
                    {
                        // A key containing "_DATE" becomes a one-day range: a scanned day D gives
                        // >= D and < D + 1 day, both written as yyyy/MM/dd. This matches any time
                        // of day on D.
                        if (item.Key.Contains("_DATE"))
                        {
                            dy_vInv.QueryModel.Items.Add(new ConditionItem() { Field = item.Key, Method = QueryMethod.GreaterThanOrEqual, Value = Convert.ToDateTime(item.Value).ToString("yyyy/MM/dd") });
                            dy_vInv.QueryModel.Items.Add(new ConditionItem() { Field = item.Key, Method = QueryMethod.LessThan, Value = Convert.ToDateTime(item.Value).AddDays(1).ToString("yyyy/MM/dd") });
                            if (stockupfieldList.Contains(item.Key))//增加out表的查询条件
                            {
                                dySearch.QueryModel.Items.Add(new ConditionItem() { Field = item.Key, Method = QueryMethod.GreaterThanOrEqual, Value = Convert.ToDateTime(item.Value).ToString("yyyy/MM/dd") });
                                dySearch.QueryModel.Items.Add(new ConditionItem() { Field = item.Key, Method = QueryMethod.LessThan, Value = Convert.ToDateTime(item.Value).AddDays(1).ToString("yyyy/MM/dd") });
                            }
                        }
                        else
                        {
                            if (stockupfieldList.Contains(item.Key))//增加out表的查询条件
                            {
                                dySearch.QueryModel.Items.Add(new ConditionItem() { Field = item.Key, Method = QueryMethod.Equal, Value = item.Value });
                            }
                            dy_vInv.QueryModel.Items.Add(new ConditionItem() { Field = item.Key, Method = QueryMethod.Equal, Value = item.Value });
                        }
                    }
                }
                var lstVInv = this.unitOfWork.DataContext.vinventory.AsNoTracking().Where(dy_vInv.QueryModel).ToList();
                if (lstVInv.Count == 0)
                {
                    // With no inventory that has positive availability and matches the scan,
                    // nothing can be stocked up, so an empty list is returned.
                    return new List<ShippingStockupDetailQueryDTO>();
                }
                var invCompareStr = new Dictionary<string, Dictionary<vinventory, decimal>>();//需求是以跟踪信息等于分组进行计算可用量的，策略使用了单据或托盘+配置的追踪信息，vinventory可用库存可直接区分单托盘可以拆分的情况
                // Properties are sorted by name so the inventory strings and the detail strings
                // below join the same fields in the same order.
                var foKeys = typeof(vinventory).GetProperties().Where(w => stockupfieldList.Contains(w.Name)).OrderBy(s => s.Name);
                foreach (var item in lstVInv)
                {
                    var value = string.Empty;
                    // Null fields add nothing. Verified fields take the scanned value instead of
                    // the stored one, so an unscanned verified field adds nothing. Dates are
                    // normalized to yyyy-MM-dd. With tracked BATCH_NO = "B1" and LPN_ID = "P9",
                    // the key is "B1P9", with no separator.
                    foreach (var proitem in foKeys)
                    {
                        if (proitem.GetValue(item, null) != null)
                        {
                            var itemvalue = "";
                            if (log != null && log.Contains(proitem.Name))
                            {
                                itemvalue = scandic.FirstOrDefault(w => w.Key == proitem.Name).Value;
                            }
                            else
                            {
                                itemvalue = proitem.GetValue(item, null)?.ToString();
                            }

                            if (proitem.PropertyType == typeof(DateTime?) || proitem.PropertyType == typeof(DateTime))
                            {
                                value += Convert.ToDateTime(itemvalue).ToString("yyyy-MM-dd");
                            }
                            else
                            {
                                value += itemvalue;
                            }
                        }
                    }
                    // Each key keeps a single entry: the first inventory row with that key. Later
                    // rows with the same key add their quantity to it, e.g. rows with 5 and 3 give
                    // 8. AVAILABLE_QTY is non-null here because the query required it to be above
                    // zero.
                    if (!invCompareStr.ContainsKey(value))
                    {
                        invCompareStr.Add(value, new Dictionary<vinventory, decimal>
                        {
                           { item,item.AVAILABLE_QTY.Value}
                        });
                    }
                    else
                    {
                        var dic = invCompareStr[value];
                        dic[invCompareStr[value].FirstOrDefault().Key] = dic[invCompareStr[value].FirstOrDefault().Key] + item.AVAILABLE_QTY.Value;
                    }
                }
                data = this.unitOfWork.DataContext.shipping_stockup_detail.AsNoTracking().Where(dySearch.QueryModel).ToList();
                if (!isSearchComplete)
                {
                    // Unless completed lines are requested, only rows with stock-up quantity above
                    // picked quantity stay. Shipped quantity is not subtracted at this step.
                    data = data.Where(q => (q.STOCKUP_QTY - q.PICKED_QTY) > 0).ToList();
                }
                var lstRes = new List<ShippingStockupDetailQueryDTO>();//有可能一单多品或者多单一品，以实际存在的拆单情况为准 符合要求的是
                foreach (var item in data)
                {
                    // Builds the detail row's string with the same sorted fields, substitution and
                    // date format as the inventory keys, so equal tracking values give equal
                    // strings.
                    var pros = typeof(SCM.WMS7.Model.Models.shipping_stockup_detail).GetProperties().Where(w => stockupfieldList.Contains(w.Name)).OrderBy(s => s.Name);
                    var v = string.Empty;
                    foreach (var proitem in pros)
                    {
                        if (proitem.GetValue(item, null) != null)
                        {
                            var itemvalue = "";
                            if (log != null && log.Contains(proitem.Name))
                            {
                                itemvalue = scandic.FirstOrDefault(w => w.Key == proitem.Name).Value;
                            }
                            else
                            {
                                itemvalue = proitem.GetValue(item, null)?.ToString();
                            }
                            if (proitem.PropertyType == typeof(DateTime?) || proitem.PropertyType == typeof(DateTime))
                            {
                                v += Convert.ToDateTime(itemvalue).ToString("yyyy-MM-dd");
                            }
                            else
                            {
                                v += itemvalue;
                            }
                        }
                    }
                    foreach (var kv in invCompareStr)
                    {
                        // The first group whose key contains the row string wins, and the loop
                        // stops there. A row string "B1" matches key "B1P9". A row with all
                        // tracked fields null gives an empty string and matches the first group
                        // found.
                        if (kv.Key.Contains(v))//由于是字符串拼接后的对比，KEY中也包含VALUE无物理表示的行
                        {
                            var dto = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, ShippingStockupDetailQueryDTO>(item);
                            //计算出可备数量             
                            dto.AVAILABLE_QTY = kv.Value.Values.First();
                            lstRes.Add(dto);
                            break;
                        }
                    }
                }
                // Reached when detail rows existed but none matched inventory. The message lists
                // the tracked fields other than LOC, SKU_ID, LPN_ID, CASE_ID and the verified
                // fields. If no field is left, no error is thrown and the empty list is returned.
                if (data.Count > 0 && lstRes.Count < 1)//未匹配上的显示失败的跟踪信息
                {
                    var messageNot = "";
                    var commonScanField = new List<string> { "LOC", "SKU_ID", "LPN_ID", "CASE_ID" };
                    foreach (var logitem in log)
                    {
                        commonScanField.Add(logitem);
                    }
                    foreach (var searchItem in stockupfieldList)
                    {
                        if (!commonScanField.Contains(searchItem))
                        {
                            messageNot = messageNot + C.R(searchItem) + ",";
                        }

                    }
                    if (!string.IsNullOrEmpty(messageNot))
                    {
                        throw new BusinessException(messageNot + C.R(" WebApiService_000130!"));
                    }
                }
                result = lstRes;
            }
            else
            {
                // No availability is computed in this branch, and rows are not filtered by
                // remaining quantity.
                data = this.unitOfWork.DataContext.shipping_stockup_detail.AsNoTracking().Where(dySearch.QueryModel).ToList();
                result = WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<ShippingStockupDetailQueryDTO>>(data);
            }
            // Locations, SKUs and UOMs are each loaded in one query, then matched per row in
            // memory.
            var locs = data.Select(s => s.LOC).Distinct().ToList();
            var allLoc = this.repo.GetByQuery<location>(q => locs.Contains(q.LOC), true).ToList();
            // SYS-10088 is read for the first loaded owner. Its VALUE, when set, is used as the
            // sort expression at the end.
            var global = CacheMethod.GetSetting("SYS-10088", lstOwners.FirstOrDefault()?.OWNER_ID, unity);
            var skuownerids = result.Select(s => string.IsNullOrEmpty(s.SKU_OWNER_ID) ? s.OWNER_ID : s.SKU_OWNER_ID).Distinct().ToList();
            var skuids = result.Select(s => s.SKU_ID).Distinct().ToList();
            // The owner and SKU id lists are matched separately and can fetch extra rows. The
            // exact owner and SKU pair is chosen per row below, with SKU_OWNER_ID taking priority
            // over OWNER_ID.
            List<sku> skudatas = repo.GetByQuery<sku>(q => skuownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID), true).ToList();
            foreach (var item in result)
            {
                var ownerid = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;
                var sku = skudatas.FirstOrDefault(f => f.OWNER_ID == ownerid && f.SKU_ID == item.SKU_ID);
                if (sku != null)
                {
                    item.SKU_NAME = sku.SKU_NAME;
                }
                var loc = allLoc.FirstOrDefault(f => f.LOC == item.LOC);
                if (loc != null)
                {
                    item.PK_LOGICAL_LOC = loc.PK_LOGICAL_LOC;
                }
                // ORDER_QTY is summed over the loaded detail lines of all requested orders that
                // share the SKU_ID. With two orders of 4 units each for the same SKU, every result
                // row for that SKU shows 8.
                item.ORIGINAL_QTY = lstShippingOrderDetails.Where(n => n.SKU_ID == item.SKU_ID).Sum(n => n.ORDER_QTY);
            }
            var uomids = result.Select(s => s.UOM_ID).Distinct().ToList();
            var uomDatas = this.repo.GetByQuery<uom>(q => uomids.Contains(q.UOM_ID), true, true).ToList();
            // UOM_NAME stays null when the UOM id has no match.
            result.ForEach(f => f.UOM_NAME = uomDatas.FirstOrDefault(f1 => f1.UOM_ID == f.UOM_ID)?.UOM_NAME);

            var udfs = this.repo.GetByQuery<shipping_detail_udf>(x => ids.Contains(x.SHIPPING_ORDER_ID), true).ToList();
            // UDF rows for the requested orders are passed with the orders and results to
            // SetDetailUdf, before sorting.
            SetDetailUdf(lstShippingOrders, result, udfs);
            //备货信息顺序
            if (global != null && !string.IsNullOrEmpty(global.VALUE))
            {
                // The setting's text is passed as a dynamic sort expression over the DTO fields.
                result = result.OrderBy(global.VALUE).ToList();
            }
            else
            {
                // Without the setting, rows are ordered by logical picking location, then by
                // location code.
                result = result.OrderBy(n => n.PK_LOGICAL_LOC).ThenBy(n => n.LOC).ToList();
            }

            return result;
        }

    }
}
