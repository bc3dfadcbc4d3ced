/*
 * Creates stockup rows for the shipping orders that each given wave template finds, then groups
 * the fully stocked-up orders into waves. For each template with a sorter rule, it loads the
 * candidate orders and notes which ones have four process steps in the required order. For every
 * detail line of orders whose QTY equals STOCKUP_QTY, it runs the allocation rule's inventory
 * queries, then sorts, groups and hands out that inventory as shipping_stockup_detail rows,
 * committing after each line. After order statuses are updated, the noted orders whose new rows
 * cover their order total are waved in carrier and ship-date groups, capped by the template's
 * maximum order count, and the other noted orders have their stockup cancelled. A failure in the
 * stockup phase is logged and not rethrown; a failure in the wave phase is rethrown.
 */
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework.DataAccess;
using Quantum.Framework.CommonWms;
using Quantum.Framework.CommonBase.Encrypt;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Secirity;
using Quantum.FrameWorkCore.ExceptionEx;
using Dapper;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CMD;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using Newtonsoft.Json.Linq;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other.DeviceCommunicationModel;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.ViewTemplate;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Order;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Order.CalculatorStockupInfo;
using SCM.WMS7.Service.Common.ShippingWaveOperateModeStrategy.Order.Content;
using SCM.WMS7.Service.Common.ShippingWaveAllocModeStrategy.Order;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.AllocationStrategy.Order;
using SCM.WMS7.Service.Common.AllocationStrategy.Order.FilterStrategy;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// Templates are handled one at a time. An id with no wave_template row or no SORTER_RULE
        /// is skipped without an error. Each detail line's rows are committed as soon as that line
        /// is done, so a failure part-way through leaves the stockup of earlier lines in the
        /// database.
        /// </summary>
        public void WaveTemplateStockup(List<string> waveTemplateidlist)
        {
            var outboundFunction = _unity.Resolve<OutboundFunction>();
            // Loads all requested templates in one query. The loop finds each one by id here, and
            // the wave phase reads WAVE_MAX_ORDERCOUNT from the same list.
            var wplist = _repo.GetByQuery<wave_template>(x => waveTemplateidlist.Contains(x.WAVE_TEMPLATE_ID)).ToList();
            foreach (var waveTemplateid in waveTemplateidlist)
            {
                var wavemodel = wplist.FirstOrDefault(x => x.WAVE_TEMPLATE_ID == waveTemplateid)?.SORTER_RULE;
                if (!String.IsNullOrEmpty(wavemodel))
                {
                    wavemodel = _repo.GetByQuery<sorter_rule>(x => x.SORTER_RULE_ID == wavemodel).FirstOrDefault()?.SORTER_RULE_UDF1.ToString();
                    var claimstockupwhldlist = new List<string>();
                    var message = string.Empty;
                    // Returns the candidate orders for the template. The claim list passed in is
                    // empty, and the message written back is not read afterwards.
                    var list = outboundFunction.GetWaveSerachRes(_unity, waveTemplateid, claimstockupwhldlist, ref message, null);
                    if (list != null && list.Count != 0)
                    {
                        var shippingids = list.Select(x => x.SHIPPING_ORDER_ID).ToList();
                        // Reloads the candidates from v_shipping_list, which supplies QTY,
                        // STOCKUP_QTY, STOCKUP_STATUS_SC, carrier, requested ship date and
                        // TOTAL_ORDER_QTY for both phases.
                        var shippinglist = _repo.GetByQuery<v_shipping_list>(x => shippingids.Contains(x.SHIPPING_ORDER_ID)).ToList();
                        if (shippinglist != null && shippinglist.Count != 0)
                        {
                            var shippingidlist = shippinglist.Select(x => x.SHIPPING_ORDER_ID).ToList();
                            // Process rows are loaded only for orders flagged Y for both order
                            // stockup and order wave. For any other order, instworkplist is empty,
                            // so it can never enter processids.
                            var shippingprocess = _repo.GetByQuery<shipping_process>(x => shippingidlist.Contains(x.ORDER_ID) && x.IS_ORDER_STOCKUP == "Y" && x.IS_ORDER_WAVE == "Y").Select(x => x.ORDER_ID).ToList();
                            var shippingprocesslist = _repo.GetByQuery<shipping_process_list>(x => shippingprocess.Contains(x.ORDER_ID)).ToList();
                            var processids = new List<string>();
                            foreach (var item in shippingidlist)
                            {
                                var instworkplist = shippingprocesslist.FindAll(z => z.ORDER_ID == item);
                                // Each of these four lookups takes the SEQ_NO of the first process
                                // row with the given step code, or null when the order has no such
                                // step.
                                var custominginstworkqueuedlist = instworkplist.FirstOrDefault(z => z.EXECUTE_OPSTEP_SC == 80)?.SEQ_NO;
                                var workassiscalllist = instworkplist.FirstOrDefault(z => z.EXECUTE_OPSTEP_SC == 70)?.SEQ_NO;
                                var socalllist = instworkplist.FirstOrDefault(z => z.EXECUTE_OPSTEP_SC == 20)?.SEQ_NO;
                                var soheadcalllist = instworkplist.FirstOrDefault(z => z.EXECUTE_OPSTEP_SC == 30)?.SEQ_NO;
                                // All four steps must be present before their order is compared.
                                if (custominginstworkqueuedlist != null && workassiscalllist != null && socalllist != null && soheadcalllist != null)
                                {
                                    // Only orders whose STOCKUP_STATUS_SC is 10 at load time are
                                    // noted. The choice is made before any stockup row exists.
                                    if (shippinglist.FirstOrDefault(x => x.SHIPPING_ORDER_ID == item)?.STOCKUP_STATUS_SC == 10)
                                    {
                                        // The steps must run 80, 70, 20, 30 by strictly rising
                                        // SEQ_NO. For example, SEQ_NO 1, 2, 3, 4 passes, while 1,
                                        // 3, 2, 4 or two equal numbers fail.
                                        if (custominginstworkqueuedlist < workassiscalllist && workassiscalllist < socalllist && socalllist < soheadcalllist)
                                        {
                                            processids.Add(item);
                                        }
                                    }
                                }
                            }
                            // Stockup runs only for orders whose QTY equals STOCKUP_QTY, sorted by
                            // carrier and then by requested ship date. This set is built apart
                            // from processids, so a noted order that is not in it gets no new rows
                            // and later has its stockup cancelled.
                            var shippingiddatalist = shippinglist.FindAll(s => s.QTY == s.STOCKUP_QTY).OrderBy(x => x.CARRIER_ID).ThenBy(x => x.REQUEST_SHIP_DATE).Select(x => x.SHIPPING_ORDER_ID).ToList();
                            // Loads every detail line of those orders. Each line is allocated,
                            // updated and committed on its own in the loop below.
                            var orders = _repo.GetByQuery<shipping_order_detail>(x => shippingiddatalist.Contains(x.SHIPPING_ORDER_ID)).ToList();
                            // Records the date modes ("moon" or "day") of the stockup rules met so
                            // far. It lives across all detail lines of this template, so a key
                            // added for one line stays for every later line.
                            var stockupres = new Dictionary<string, bool>();
                            // Collects every row created for this template. The wave phase sums it
                            // per order and compares the total with TOTAL_ORDER_QTY.
                            var stockupdetaillist = new List<shipping_stockup_detail>();
                            try
                            {
                                // Maps some detail lines to a group of order lines. After
                                // allocation, the rows created for such a line are spread over
                                // that group instead of being booked only to the line itself.
                                var summaryDetails = SummaryStockupShippingOrderDetails(_repo, shippingiddatalist, orders);
                                // Holds one map per SKU_ID for the whole template. Every line of
                                // the same SKU passes the same map to the stockup calculator.
                                var allocateParamMaps = new Dictionary<string, Dictionary<InvKey, decimal>>();
                                foreach (var shippingitem in orders)
                                {
                                    var owneridlist = shippinglist.Select(x => x.OWNER_ID).ToList();
                                    var ownerlist = _repo.GetByQuery<owner>(x => owneridlist.Contains(x.OWNER_ID)).ToList();
                                    var skuOwner = _repo.GetByID<sku>(shippingitem.SKU_OWNER_ID, shippingitem.SKU_ID);
                                    if (!allocateParamMaps.ContainsKey(shippingitem.SKU_ID))
                                    {
                                        allocateParamMaps.Add(shippingitem.SKU_ID, new Dictionary<InvKey, decimal>());
                                    }
                                    var stockupDetailList = new List<shipping_stockup_detail>();
                                    var map = allocateParamMaps[shippingitem.SKU_ID];
                                    var tag = shippingitem.SHIPPING_ORDER_ID + "-" + shippingitem.LINE_ID;
                                    var ownerModel = ownerlist.FirstOrDefault(s => s.OWNER_ID == shippingitem.OWNER_ID);
                                    // Allocation rule precedence is the line's own
                                    // ALLOCATE_RULE_ID, then the SKU rule's, then the owner's. If
                                    // none is set, a BusinessException ends the stockup phase
                                    // through the catch below, and lines already committed keep
                                    // their rows.
                                    if (string.IsNullOrEmpty(shippingitem.ALLOCATE_RULE_ID))
                                    {
                                        if (skuOwner != null && skuOwner.sku_rule != null && !string.IsNullOrEmpty(skuOwner.sku_rule.ALLOCATE_RULE_ID))
                                        {
                                            shippingitem.ALLOCATE_RULE_ID = skuOwner.sku_rule.ALLOCATE_RULE_ID;
                                        }
                                        else if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.ALLOCATE_RULE_ID))
                                        {
                                            shippingitem.ALLOCATE_RULE_ID = ownerModel.ALLOCATE_RULE_ID;
                                        }
                                        else
                                        {
                                            throw new BusinessException(C.R("Outbound_000165"));
                                        }
                                    }
                                    // Stockup rule precedence is the sku_rule read by SKU owner
                                    // and SKU, then the owner's rule. If neither is set, the line
                                    // throws just as a missing allocation rule does.
                                    string stockupRuleID = string.Empty;
                                    var sku_upru = _repo.GetByID<sku_rule>(shippingitem.SKU_OWNER_ID, shippingitem.SKU_ID);
                                    if (sku_upru != null && !string.IsNullOrEmpty(sku_upru.STOCKUP_RULE_ID))
                                    {
                                        stockupRuleID = sku_upru.STOCKUP_RULE_ID;
                                    }
                                    else if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.STOCKUP_RULE_ID))
                                    {
                                        stockupRuleID = ownerModel.STOCKUP_RULE_ID;
                                    }
                                    else
                                    {
                                        throw new BusinessException(C.R("Outbound_000198"));
                                    }
                                    // Open stockup rows for this line are those with status 10 or
                                    // 20 that still have unpicked quantity. Their unpicked amount
                                    // counts as already stocked up.
                                    var shippingssuplist = _repo.GetByQuery<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == shippingitem.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == (decimal?)shippingitem.LINE_ID && new int[]
                                        {
                                            10,
                                            20
                                        }.Contains(p.STOCKUP_STATUS_SC) && p.STOCKUP_QTY - p.PICKED_QTY > 0).ToList();
                                    // Gives the quantity still to stock up: ORDER_QTY with the
                                    // allocated, picked, shipped and open-stockup quantities taken
                                    // off, in that order. The loop below creates rows until this
                                    // reaches zero.
                                    var processedQty = CommonMethod.GetDecReduce(new decimal?[]
                                    {
                                        shippingitem.ORDER_QTY,
                                        shippingitem.ALLOCATED_QTY,
                                        shippingitem.PICKED_QTY,
                                        shippingitem.SHIPPED_QTY,
                                        shippingssuplist.Sum(p => p.STOCKUP_QTY - p.PICKED_QTY)
                                    });
                                    // Asks the line's allocation rule, in Stockup mode, for its
                                    // rule details, each paired with an SQL text that selects
                                    // inventory. If it returns null, no rows are built and the
                                    // line still goes on to the quantity update below with an
                                    // empty list.
                                    var fullstockupsql = _outboundCommonMethod.PublicAllocateFunc(shippingitem.ALLOCATE_RULE_ID, shippingitem, processedQty, _unity, _unitofWork, LoginUser.UserID, null, string.Empty, string.Empty, "Stockup", null, null, null) as Dictionary<allocate_rule_detail, string>;
                                    if (fullstockupsql != null)
                                    {
                                        // The reflected properties of the row type are read once
                                        // per line, then used to copy same-named inventory fields
                                        // onto each new row.
                                        var shippingprops = typeof(shipping_stockup_detail).GetProperties();
                                        var shippingmodel = _repo.GetByQuery<v_shipping_list>(x => x.SHIPPING_ORDER_ID == shippingitem.SHIPPING_ORDER_ID).FirstOrDefault();
                                        var detailOutbound = _repo.GetByQuery<v_shipping_detail_list>(x => x.SHIPPING_ORDER_ID == shippingitem.SHIPPING_ORDER_ID && x.LINE_ID == shippingitem.LINE_ID).FirstOrDefault();
                                        // Builds the calculator that hands out quantities from the
                                        // grouped inventory. It is created once per line and gets
                                        // this SKU's shared map from allocateParamMaps.
                                        var filter = CalculatorStockupInfoBuilder.Create(_unity, shippingmodel, map);
                                        // Rule details are tried in turn until the line's quantity
                                        // is covered. A detail whose order filter or SKU filter
                                        // rejects this order or line is logged and skipped.
                                        foreach (var it in fullstockupsql)
                                        {
                                            if (shippingmodel != null && !_outboundCommonMethod.AllocateOrderFilter(_unity, it.Key, shippingmodel))
                                            {
                                                LogEx.LogInfo(string.Format(C.R("Outbound_000199"), shippingitem.ALLOCATE_RULE_ID, shippingitem.LINE_ID));
                                                continue;
                                            }
                                            if (detailOutbound != null && !_outboundCommonMethod.AllocateSkuFilter(_unity, it.Key, detailOutbound))
                                            {
                                                LogEx.LogInfo(string.Format(C.R("Outbound_000200"), shippingitem.ALLOCATE_RULE_ID, shippingitem.LINE_ID));
                                                continue;
                                            }
                                            // Runs the rule detail's SQL text against the data
                                            // context to fetch candidate inventory rows. The text
                                            // is logged next.
                                            List<vinventory> vinventoryinfo = CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, it.Value);
                                            LogEx.LogInfo("查询sql:" + it.Value);
                                            bool hasNullProduceDate;
                                            List<vinventory> inventoryInListCopy;
                                            stockup_rule stockupRule;
                                            if (vinventoryinfo != null && vinventoryinfo.Count != 0)
                                            {
                                                // Inventory is used only when every row has a
                                                // PRODUCE_DATE. A single null date skips this rule
                                                // detail entirely, and it also keeps the day sort
                                                // below from reading a null PRODUCE_DATE.Value.
                                                hasNullProduceDate = vinventoryinfo.Any(x => x.PRODUCE_DATE == null);
                                                if (!hasNullProduceDate)
                                                {
                                                    // A JSON round trip makes separate objects before
                                                    // the rows are passed to IxdezaStockVinventory and
                                                    // UpdateInvQty. The AVAILABLE_QTY read back during
                                                    // grouping therefore comes from the rows as the
                                                    // query returned them.
                                                    inventoryInListCopy = (List<vinventory>)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(vinventoryinfo), typeof(List<vinventory>));
                                                    // Filters the queried rows. An empty result skips
                                                    // this rule detail.
                                                    vinventoryinfo = IxdezaStockVinventory(shippingitem, vinventoryinfo, _outboundCommonMethod, _unity, _unitofWork, new List<string>());
                                                    if (vinventoryinfo.Count != 0)
                                                    {
                                                        // ST_UDF1 of the stockup rule must be one of two
                                                        // values, recorded as "moon" or "day". Any other
                                                        // value, or a rule that cannot be found, throws and
                                                        // ends the stockup phase.
                                                        stockupRule = CacheMethod.GetStockupRule(stockupRuleID, _unity);
                                                        if (stockupRule?.ST_UDF1 == "月")
                                                        {
                                                            if (!stockupres.ContainsKey("moon"))
                                                            {
                                                                stockupres.Add("moon", true);
                                                            }
                                                        }
                                                        else if (stockupRule?.ST_UDF1 == "日")
                                                        {
                                                            if (!stockupres.ContainsKey("day"))
                                                            {
                                                                stockupres.Add("day", true);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            throw new BusinessException($"备货规则{stockupRule?.STOCKUP_RULE_ID}自定义1不是有效的月日类型");
                                                        }
                                                        if (vinventoryinfo != null && vinventoryinfo.Count != 0)
                                                        {
                                                            // The locations and zones of the chosen rows are
                                                            // loaded once here. Each new row later uses them to
                                                            // set SSD_UDF1.
                                                            var loclist = vinventoryinfo.Select(x => x.LOC).Distinct().ToList();
                                                            var locationlist = _repo.GetByQuery<location>(x => loclist.Contains(x.LOC)).ToList();
                                                            var localzoneidlist = locationlist.Select(x => x.ZONE_ID).Distinct().ToList();
                                                            var zonelist = _repo.GetByQuery<zone>(x => localzoneidlist.Contains(x.ZONE_ID)).ToList();
                                                            var zoneidlist = zonelist.OrderBy(x => x.Z_UDF1).Select(x => x.ZONE_ID).Distinct().ToArray();
                                                            // Every stored value is true, so this returns
                                                            // whichever recorded key enumeration yields first.
                                                            // Once one key is stored, it can decide the sort for
                                                            // later lines whose own rule has the other mode.
                                                            var moonDayItem = stockupres.FirstOrDefault(x => x.Value == true);
                                                            if (moonDayItem.Key == "moon")
                                                            {
                                                                // Month mode sorts by the full PRODUCE_DATE. Ties go
                                                                // non-pallet rows first, then smaller INV_QTY.
                                                                vinventoryinfo = vinventoryinfo.OrderBy(x => x.PRODUCE_DATE).ThenBy(x => x.PALLET_FLAG == "Y" ? 1 : 0).ThenBy(x => x.INV_QTY).ToList();
                                                            }
                                                            else if (moonDayItem.Key == "day")
                                                            {
                                                                // Day mode compares only the calendar date. Two rows
                                                                // produced on the same day at different times tie,
                                                                // and the pallet flag and INV_QTY decide between
                                                                // them.
                                                                vinventoryinfo = vinventoryinfo.OrderBy(x => x.PRODUCE_DATE.Value.Date).ThenBy(x => x.PALLET_FLAG == "Y" ? 1 : 0).ThenBy(x => x.INV_QTY).ToList();
                                                            }
                                                            var stockup_vinventories = new List<vinventory>();
                                                            // If all rows together hold no more than ORDER_QTY,
                                                            // every row is taken as is. Otherwise
                                                            // mllyautostockup chooses among them using the
                                                            // locations, zones and date mode. For example, 40
                                                            // available against an order of 50 takes all rows,
                                                            // while 80 available goes to mllyautostockup.
                                                            var total1 = vinventoryinfo.Sum(x => x.AVAILABLE_QTY);
                                                            var total2 = shippingitem.ORDER_QTY;
                                                            if (total1 <= total2)
                                                            {
                                                                stockup_vinventories.AddRange(vinventoryinfo);
                                                            }
                                                            else
                                                            {
                                                                stockup_vinventories = mllyautostockup(vinventoryinfo, shippingitem, locationlist, zonelist, moonDayItem);
                                                            }
                                                            decimal moStockupLineId = 100;
                                                            var stockupDetailIds = shippingssuplist.Where(s => s.SHIPPING_ORDER_ID == shippingitem.SHIPPING_ORDER_ID && s.ORDER_LINE_ID == shippingitem.LINE_ID);
                                                            if ((stockupDetailIds != null) && (stockupDetailIds.Count() > 0))
                                                            {
                                                                moStockupLineId = CommonMethod.GetDecValue(stockupDetailIds.Max(s => s.LINE_ID)) + 1;
                                                            }
                                                            else
                                                            {
                                                                moStockupLineId = CommonMethod.GetDecValue(shippingitem.LINE_ID) * moStockupLineId;
                                                            }
                                                            _outboundFunction.UpdateInvQty(shippingitem, stockup_vinventories, new Dictionary<string, List<string>>(), tag, _unity);
                                                            var stockupfieldList = new List<string>();
                                                            if (stockupRule != null)
                                                            {
                                                                var stockupRuleDetailLists = CacheMethod.GetStockupRuleDetailList(stockupRuleID, _unity).Where(w => w.IS_STOCKUP_TRACKING.Equals("Y")).ToList();
                                                                stockupfieldList = stockupRuleDetailLists.Select(s => s.FIELD_ID).ToList();
                                                            }
                                                            // Groups the chosen rows under a text key so that
                                                            // identical inventory is offered together. Each row
                                                            // is paired with its AVAILABLE_QTY as queried.
                                                            var key = new Dictionary<string, Dictionary<vinventory, decimal>>();
                                                            // Value-type and string properties of vinventory,
                                                            // sorted by name, give a fixed field order for the
                                                            // key. They are also the fields copied onto each new
                                                            // row.
                                                            var vinventoryProps = typeof(vinventory).GetProperties().Where(q => q.PropertyType.IsValueType || q.PropertyType.Name.StartsWith("String")).OrderBy(q => q.Name);
                                                            foreach (var vinvitem in stockup_vinventories)
                                                            {
                                                                var key2 = string.Empty;
                                                                // The key joins every non-null value in that order
                                                                // with no separator, cutting dates to yyyy-MM-dd.
                                                                // Two rows that differ only in the time of day of a
                                                                // date share a key; a difference in any other field
                                                                // gives separate keys.
                                                                foreach (var fielditem in vinventoryProps)
                                                                {
                                                                    if (fielditem.GetValue(vinvitem) != null)
                                                                    {
                                                                        if (fielditem.PropertyType == typeof(DateTime?) || fielditem.PropertyType == typeof(DateTime))
                                                                        {
                                                                            key2 = key2 + Convert.ToDateTime(fielditem.GetValue(vinvitem)).ToString("yyyy-MM-dd");
                                                                        }
                                                                        else
                                                                        {
                                                                            key2 = key2 + fielditem.GetValue(vinvitem)?.ToString();
                                                                        }
                                                                    }
                                                                }
                                                                // Matches the row to its copy by LOC, LOT, LPN_ID
                                                                // and CASE_ID. If no copy matches, .Value throws and
                                                                // the catch below ends the stockup phase.
                                                                var invAvailableQty = inventoryInListCopy.FirstOrDefault(x => x.LOC == vinvitem.LOC && x.LOT == vinvitem.LOT && x.LPN_ID == vinvitem.LPN_ID && x.CASE_ID == vinvitem.CASE_ID)?.AVAILABLE_QTY;
                                                                if (!key.ContainsKey(key2))
                                                                {
                                                                    key.Add(key2, new Dictionary<vinventory, decimal>
                                                                    {
                                                                        {
                                                                            vinvitem,
                                                                            invAvailableQty.Value
                                                                        }
                                                                    });
                                                                }
                                                                else
                                                                {
                                                                    key[key2].Add(vinvitem, invAvailableQty.Value);
                                                                }
                                                            }
                                                            // Reads the order's trade partner by order id. Its
                                                            // CUSTOMER_ID goes onto each row and stays null when
                                                            // there is no partner.
                                                            var owner1 = _repo.GetByID<shipping_trade_partner>(shippingmodel.SHIPPING_ORDER_ID);
                                                            // 遍历分配库存
                                                            filter.Init(key);
                                                            while (processedQty > 0m)
                                                            {
                                                                var strowinvqty = filter.Calculator(processedQty);
                                                                if (strowinvqty == null)
                                                                {
                                                                    break;
                                                                }

                                                                // Each row takes its owner, SKU, pack, unit and wave
                                                                // data from the order line and order. Its status is
                                                                // New, and its quantity comes from the calculator.
                                                                shipping_stockup_detail stockup_model = new shipping_stockup_detail();
                                                                stockup_model.OWNER_ID = shippingitem.OWNER_ID;
                                                                stockup_model.SKU_OWNER_ID = shippingitem.SKU_OWNER_ID;
                                                                stockup_model.SKU_ID = shippingitem.SKU_ID;
                                                                stockup_model.SKU_NAME = shippingitem.SKU_NAME;
                                                                stockup_model.WH_ID = shippingitem.WH_ID;
                                                                stockup_model.SHIPPING_ORDER_ID = shippingitem.SHIPPING_ORDER_ID;
                                                                stockup_model.ORDER_LINE_ID = shippingitem.LINE_ID;
                                                                stockup_model.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                                                                stockup_model.PACK_ID = shippingitem.PACK_ID;
                                                                stockup_model.UOM_ID = shippingitem.UOM_ID;
                                                                stockup_model.EA_UOM_ID = shippingitem.EA_UOM_ID;
                                                                stockup_model.PACK_QTY = shippingitem.PACK_QTY;
                                                                stockup_model.STOCKUP_QTY = strowinvqty.StockupQty;
                                                                stockup_model.WAVE_ID = shippingmodel.WAVE_ID;
                                                                stockup_model.CUSTOMER_ID = owner1?.CUSTOMER_ID;
                                                                // LPN_ID and LOT of the chosen inventory are kept in
                                                                // SSD_UDF2 and SSD_UDF3.
                                                                stockup_model.SSD_UDF2 = strowinvqty.Vinventory.LPN_ID;
                                                                stockup_model.SSD_UDF3 = strowinvqty.Vinventory.LOT;
                                                                var localmodel = locationlist.FirstOrDefault(x => x.LOC == strowinvqty.Vinventory.LOC);
                                                                var zonemodel = zonelist.FirstOrDefault(x => x.ZONE_ID == localmodel?.ZONE_ID);
                                                                // SSD_UDF1 is Y only when the inventory location
                                                                // lies in a zone whose Z_UDF1 is "A". An unknown
                                                                // location or zone gives N.
                                                                stockup_model.SSD_UDF1 = zonemodel?.Z_UDF1 == "A" ? "Y" : "N";
                                                                // A non-positive quantity adds no row and leaves
                                                                // processedQty and the line number as they were. The
                                                                // next Calculator call then starts from the same
                                                                // remaining quantity.
                                                                if (stockup_model.STOCKUP_QTY <= 0m)
                                                                {
                                                                    continue;
                                                                }
                                                                stockup_model.PICKED_QTY = 0m;
                                                                stockup_model.LINE_ID = moStockupLineId + 1;
                                                                stockup_model.IS_CREATE_DEVICE_TASK = stockupRule?.IS_GENERATE_DEVICE_TASK;

                                                                // Copies every same-named inventory field onto the
                                                                // row, null values included. This runs after the
                                                                // fields set above, so any of them that shares a
                                                                // name with a vinventory property ends up with the
                                                                // inventory's value.
                                                                foreach (var fielditem in vinventoryProps)
                                                                {
                                                                    var property = shippingprops.FirstOrDefault(f => f.Name == fielditem.Name);
                                                                    if (property != null)
                                                                    {
                                                                        property.SetValue(stockup_model, fielditem.GetValue(strowinvqty.Vinventory));
                                                                    }
                                                                }
                                                                // Takes the new row's quantity off what the line
                                                                // still needs.
                                                                processedQty = CommonMethod.GetDecReduce(new decimal?[]
                                                                {
                                                                    processedQty,
                                                                    stockup_model.STOCKUP_QTY
                                                                });
                                                                AutoFillModelData(stockup_model);
                                                                // The row goes into this line's list, which is
                                                                // committed below, and also into the template-wide
                                                                // list that the wave phase sums.
                                                                stockupDetailList.Add(stockup_model);
                                                                stockupdetaillist.Add(stockup_model);
                                                                moStockupLineId++;
                                                            }
                                                            // Once the line's quantity is covered, no further
                                                            // rule details are tried.
                                                            if (processedQty <= 0m)
                                                            {
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // If rule details existed but none of them produced a row,
                                        // the line is left unchanged and nothing is committed for
                                        // it.
                                        if (stockupDetailList.Count == 0)
                                        {
                                            continue;
                                        }
                                    }
                                    // When the line summarizes others, the new rows are handed out
                                    // over those lines in list order, each line taking up to its
                                    // own remaining quantity.
                                    if (summaryDetails != null && summaryDetails.Count > 0 && summaryDetails.ContainsKey(shippingitem))
                                    {
                                        // Reloads the summarized lines by order and LINE_ID from
                                        // the repository before changing them.
                                        var lineIds = summaryDetails[shippingitem].Select(n => n.LINE_ID).ToArray();
                                        var shippingorders = _repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingitem.SHIPPING_ORDER_ID && lineIds.Contains(n.LINE_ID)).ToList();
                                        int detailIndex = 0;
                                        foreach (var shippingdslitem in shippingorders)
                                        {
                                            // Uses the same formula as processedQty, but reads
                                            // each line's open stockup quantity from the database
                                            // again at this point.
                                            decimal remainingQty = CommonMethod.GetDecReduce(new decimal?[]
                                            {
                                                shippingdslitem.ORDER_QTY,
                                                shippingdslitem.ALLOCATED_QTY,
                                                shippingdslitem.PICKED_QTY,
                                                shippingdslitem.SHIPPED_QTY,
                                                _repo.GetByQuery<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == shippingdslitem.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == (decimal?)shippingdslitem.LINE_ID && new int[]
                                                {
                                                    10,
                                                    20
                                                }.Contains(p.STOCKUP_STATUS_SC) && p.STOCKUP_QTY - p.PICKED_QTY > 0).ToList().Sum(p => p.STOCKUP_QTY - p.PICKED_QTY)
                                            });
                                            decimal stockupQty = 0m;
                                            // Example: lines needing 5 and 4 with rows of 3 and 5.
                                            // The first line takes the row of 3, then takes 2 of
                                            // the row of 5. The leftover 3 becomes a new row that
                                            // the second line takes next.
                                            while (remainingQty > 0m && stockupDetailList.Count > detailIndex)
                                            {
                                                shipping_stockup_detail stockupDetail = stockupDetailList[detailIndex];
                                                // The row is rebooked to the summarized line it is
                                                // given to.
                                                stockupDetail.ORDER_LINE_ID = shippingdslitem.LINE_ID;
                                                if (remainingQty >= stockupDetail.STOCKUP_QTY)
                                                {
                                                    stockupQty += stockupDetail.STOCKUP_QTY.GetValueOrDefault();
                                                    remainingQty -= stockupDetail.STOCKUP_QTY.GetValueOrDefault();
                                                }
                                                else
                                                {
                                                    stockupQty += remainingQty;
                                                    // On a partial fit, the row keeps the amount that
                                                    // fits and a copy holding the rest is appended. The
                                                    // copy gets a LINE_ID one above the highest in the
                                                    // list, so the next line can take it.
                                                    shipping_stockup_detail splitDetail = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(stockupDetail);
                                                    splitDetail.STOCKUP_QTY = stockupDetail.STOCKUP_QTY - remainingQty;
                                                    stockupDetail.STOCKUP_QTY = remainingQty;
                                                    stockupDetailList.Add(splitDetail);
                                                    splitDetail.LINE_ID = stockupDetailList.Max(n => n.LINE_ID) + 1;
                                                    remainingQty = 0m;
                                                }
                                                detailIndex++;
                                            }
                                            // Adds the amount this line received to its
                                            // STOCKUP_QTY. Status becomes Stockup once that
                                            // reaches ORDER_QTY, and PartStockup otherwise; for
                                            // example, 60 ordered with 40 already stocked plus 20
                                            // now gives Stockup.
                                            shippingdslitem.STOCKUP_QTY = CommonMethod.GetDecPlus(new decimal?[]
                                            {
                                                shippingdslitem.STOCKUP_QTY,
                                                stockupQty
                                            });
                                            shippingdslitem.STOCKUP_STATUS_SC = ((shippingdslitem.STOCKUP_QTY >= shippingdslitem.ORDER_QTY) ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup);
                                            // Only the line being processed gets a new transaction
                                            // id.
                                            if (shippingdslitem.LINE_ID == shippingitem.LINE_ID)
                                            {
                                                shippingdslitem.TRANSACTION_ID = LogEx.GetTransactionId();
                                            }
                                            CommonMethod.ConvertNULL<shipping_order_detail>(shippingdslitem, true);
                                            _repo.Update<shipping_order_detail>(shippingdslitem);
                                            // Stops once every row, split copies included, has
                                            // been handed out. Summarized lines not reached keep
                                            // their values.
                                            if (detailIndex == stockupDetailList.Count)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Without a summary entry, the line itself gets the sum of
                                        // its new rows. An empty list adds nothing, but the status
                                        // is still recomputed and saved.
                                        var shippingorderfirst = _repo.GetByID<shipping_order_detail>(shippingitem.SHIPPING_ORDER_ID, shippingitem.LINE_ID);
                                        shippingorderfirst.STOCKUP_QTY = CommonMethod.GetDecPlus(new decimal?[]
                                        {
                                            shippingorderfirst.STOCKUP_QTY,
                                            stockupDetailList.Sum(n => n.STOCKUP_QTY)
                                        });
                                        shippingorderfirst.STOCKUP_STATUS_SC = ((shippingorderfirst.STOCKUP_QTY >= shippingorderfirst.ORDER_QTY) ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup);
                                        shippingorderfirst.TRANSACTION_ID = LogEx.GetTransactionId();
                                        CommonMethod.ConvertNULL<shipping_order_detail>(shippingorderfirst, true);
                                        _repo.Update<shipping_order_detail>(shippingorderfirst);
                                    }
                                    // Stages the new rows and commits once per detail line, so
                                    // each line's rows and its quantity update are saved together.
                                    _unitofWork.DataContext.shipping_stockup_detail.AddRange(stockupDetailList);
                                    _unitofWork.Commit(true);
                                }
                                // Runs only if every line finished without an exception. It marks
                                // every reloaded candidate order as past the stockup step with a Y
                                // result, whether or not rows were made for it.
                                _outboundFunction.UpdateOrderStatus(string.Join(",", shippinglist.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray()), OrderOptionStep.Stockup, false, shippinglist.Select(s => s.SHIPPING_ORDER_ID).Distinct().Select(s => new SyncResult
                                {
                                    DATA_ID = s,
                                    IS_OK = "Y"
                                }).ToList(), _whModel, null, null);
                            }
                            catch (Exception ex)
                            {
                                // Any failure in the stockup phase, including the rule exceptions
                                // above, is logged with its message only. The wave phase then runs
                                // with whatever rows were created before the failure.
                                LogEx.LogDebug(ex.Message);
                            }

                            // The wave phase considers only the orders noted in processids.
                            try
                            {
                                OutboundInfoService outboundInfoService = _unity.Resolve<OutboundInfoService>();
                                var claimstockuplist = new List<string>();
                                var stockupfalseidlist = new List<string>();
                                // A noted order whose rows from this run add up exactly to
                                // TOTAL_ORDER_QTY goes to a wave. Every other noted order,
                                // including one with no new rows, has its stockup cancelled.
                                foreach (var itemid in processids)
                                {
                                    var claimqtys = stockupdetaillist.FindAll(x => x.SHIPPING_ORDER_ID == itemid).Sum(x => x.STOCKUP_QTY);
                                    var qtys = shippinglist.FirstOrDefault(x => x.SHIPPING_ORDER_ID == itemid)?.TOTAL_ORDER_QTY;
                                    if (claimqtys == qtys)
                                    {
                                        claimstockuplist.Add(itemid);
                                    }
                                    else
                                    {
                                        stockupfalseidlist.Add(itemid);
                                    }
                                }
                                // Groups the waved orders by carrier and by the calendar date of
                                // the requested ship date. A missing date counts as the default
                                // DateTime date.
                                var groupedOrders = shippinglist.Where(x => claimstockuplist.Contains(x.SHIPPING_ORDER_ID)).GroupBy(x => new { x.CARRIER_ID, REQUEST_SHIP_DATE = x.REQUEST_SHIP_DATE.GetValueOrDefault().Date }).ToDictionary(x => x.Key, v => v.ToList());
                                if (groupedOrders != null && groupedOrders.Count > 0)
                                {
                                    // A non-zero WAVE_MAX_ORDERCOUNT caps the number of orders in
                                    // each wave. A null or zero value puts each whole group into
                                    // one wave.
                                    var MAX_ORDER_COUNT = wplist.FirstOrDefault(x => x.WAVE_TEMPLATE_ID == waveTemplateid)?.WAVE_MAX_ORDERCOUNT;
                                    if (MAX_ORDER_COUNT != null && MAX_ORDER_COUNT != decimal.Zero)
                                    {
                                        int maxordercount = Convert.ToInt32(MAX_ORDER_COUNT);
                                        foreach (var item in groupedOrders)
                                        {
                                            // A group larger than the cap is cut into batches in
                                            // list order. For example, a cap of 3 and 7 orders
                                            // gives waves of 3, 3 and 1.
                                            if (item.Value.Count > maxordercount)
                                            {
                                                List<string> shipids = new List<string>();
                                                foreach (var item2 in item.Value)
                                                {
                                                    if (shipids.Count < MAX_ORDER_COUNT)
                                                    {
                                                        shipids.Add(item2.SHIPPING_ORDER_ID);
                                                    }
                                                    else
                                                    {
                                                        // When a batch is full, it is waved and its
                                                        // allocation cancelled, and the current order starts
                                                        // the next batch. The last batch is waved after the
                                                        // inner loop ends.
                                                        outboundInfoService.ExecWave(waveTemplateid, null, shipids);
                                                        outboundInfoService.CancelAllocate(String.Join(",", shipids), null, null, null);
                                                        shipids = new List<string>();
                                                        shipids.Add(item2.SHIPPING_ORDER_ID);
                                                    }
                                                }
                                                outboundInfoService.ExecWave(waveTemplateid, null, shipids);
                                                outboundInfoService.CancelAllocate(String.Join(",", shipids), null, null, null);
                                            }
                                            else
                                            {
                                                // A group within the cap becomes a single wave,
                                                // followed by CancelAllocate on the same orders.
                                                List<string> shipids = item.Value.Select(x => x.SHIPPING_ORDER_ID).ToList();
                                                outboundInfoService.ExecWave(waveTemplateid, null, shipids);
                                                outboundInfoService.CancelAllocate(String.Join(",", shipids), null, null, null);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        foreach (var item in groupedOrders)
                                        {
                                            List<string> shipids = new List<string>();
                                            foreach (var item2 in item.Value)
                                            {
                                                shipids.Add(item2.SHIPPING_ORDER_ID);
                                            }
                                            outboundInfoService.ExecWave(waveTemplateid, null, shipids);
                                            outboundInfoService.CancelAllocate(String.Join(",", shipids), null, null, null);
                                        }
                                    }
                                }
                                if (stockupfalseidlist != null && stockupfalseidlist.Count > 0)
                                {
                                    foreach (var item in stockupfalseidlist)
                                    {
                                        // Cancels the stockup of each noted order that did not
                                        // reach its full total.
                                        outboundInfoService.CancelStockup(item, null, null);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Failures in the wave phase are rethrown to the caller, unlike
                                // those in the stockup phase.
                                throw;
                            }
                        }
                    }
                }
            }
        }
    }
}
