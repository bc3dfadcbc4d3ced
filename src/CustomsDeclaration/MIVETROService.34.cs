/*
 * Creates stockup detail records for outbound shipping order lines and saves them along with
 * updated stockup quantities on the lines. For each line it picks an allocation rule and a stockup
 * rule from the line, the SKU rule or the owner. It then works out the quantity still to stock up
 * and runs the inventory query of each allocation rule detail. Matching inventory is sorted by
 * production month or day, zone rank, quantity and LPN, then grouped by the stockup rule's tracked
 * fields. A calculator builder turns the groups into stockup quantities until the line is covered.
 * The new details are either spread over a group of merged order lines or booked to the single
 * line, inserted and committed per line, and finally the status of every order involved is
 * updated.
 */
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud;
using SCM.Contract.Common;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Request;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Order.CalculatorStockupInfo;
using SCM.WMS7.Service.Common.WorkOrderFac.Base;
using SCM.WMS7.Service.Common.WorkOrderFac.CheckOut;
using SCM.WMS7.Service.Common.WorkOrderFac.CheckOut.WorkOrderStrategy;
using SCM.WMS7.Service.DataHandling;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.WMSCloud;
using SCM.WMS7.Service.WMSCloud.RequestParams;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        public void DimensionalAutoStockup(List<string> shippingids, List<string> shippinglines)
        {
            // Production-date ordering flags shared by the whole call: "moon" means monthly
            // ordering and "day" means daily ordering. Keys are only ever added, so a mode set by
            // one line's stockup rule stays present for every later line and rule detail.
            Dictionary<string, bool> moonorday = new Dictionary<string, bool>();
            List<shipping_order_detail> shippingitemlist = new List<shipping_order_detail>();
            if (shippinglines == null || shippinglines.Count == 0)
            {
                shippingitemlist = _repo.GetByQuery<shipping_order_detail>(x => shippingids.Contains(x.SHIPPING_ORDER_ID));
            }
            else if (shippinglines != null && shippinglines.Count > 0)
            {
                shippingitemlist = _repo.GetByQuery<shipping_order_detail>(x => shippingids.Contains(x.SHIPPING_ORDER_ID) &&
                shippinglines.Contains(x.LINE_ID.ToString()));
            }
            if (shippingitemlist == null || shippingitemlist.Count == 0)
            {
                throw new BusinessException("未查询到出库明细");
            }
            // Looked up before any line is processed. When it maps a line to a group of order
            // lines, that line's new stockup details are later spread over the group instead of
            // being booked to the line alone.
            var ShippingOrderDetails = SummaryStockupShippingOrderDetails(_repo, shippingids, shippingitemlist);
            if (shippingitemlist != null && shippingitemlist.Any())
            {
                try
                {
                    var owneridlist = shippingitemlist.Select(x => x.OWNER_ID).ToList();
                    var ownerlist = _repo.GetByQuery<owner>(x => owneridlist.Contains(x.OWNER_ID));
                    // Created once per SKU and reused for every line of that SKU in this call. The
                    // same dictionary instance is handed to the calculator builder for each of
                    // those lines.
                    var invqtylist = new Dictionary<string, Dictionary<InvKey, decimal>>();
                    foreach (var shippingitem in shippingitemlist)
                    {
                        var skumodel = _repo.GetByID<sku>(shippingitem.SKU_OWNER_ID, shippingitem.SKU_ID);

                        if (!invqtylist.ContainsKey(shippingitem.SKU_ID))
                        {
                            invqtylist.Add(shippingitem.SKU_ID, new Dictionary<InvKey, decimal>());
                        }
                        // Holds only this line's new stockup details. It gathers results across
                        // all allocation rule details and is what gets distributed, inserted and
                        // committed at the end of the iteration.
                        var stockupdetaillist = new List<shipping_stockup_detail>();
                        const decimal sizeWeight = 100M;
                        var invQty = invqtylist[shippingitem.SKU_ID];
                        var traceId = shippingitem.SHIPPING_ORDER_ID + "-" + shippingitem.LINE_ID;
                        // The owner must match both owner ID and warehouse. If the owner has no
                        // record for the line's warehouse, this is null and only SKU-level rules
                        // can apply.
                        var owner = ownerlist.FirstOrDefault(x => x.OWNER_ID == shippingitem.OWNER_ID && x.WH_ID == shippingitem.WH_ID);

                        // The allocation rule is taken from the line itself, then the SKU's rule,
                        // then the owner, in that order. The chosen ID is written onto the line
                        // object, so later calls in this iteration see it. If none is set, the
                        // whole call stops with a BusinessException.
                        if (string.IsNullOrEmpty(shippingitem.ALLOCATE_RULE_ID))
                        {
                            //读取货主 SKU配置
                            if (skumodel != null && skumodel.sku_rule != null && !string.IsNullOrEmpty(skumodel.sku_rule.ALLOCATE_RULE_ID))
                            {
                                shippingitem.ALLOCATE_RULE_ID = skumodel.sku_rule.ALLOCATE_RULE_ID;
                            }
                            //读取货主配置
                            else if (owner != null && !string.IsNullOrEmpty(owner.ALLOCATE_RULE_ID))
                            {
                                shippingitem.ALLOCATE_RULE_ID = owner.ALLOCATE_RULE_ID;
                            }
                            else
                            {
                                throw new BusinessException(C.R("Outbound_000165"));
                            }
                        }

                        var stockuoruleid = string.Empty;
                        // The stockup rule comes from a separately loaded sku_rule keyed by SKU
                        // owner and SKU, falling back to the owner. If neither has one, the call
                        // aborts.
                        var skurule = _repo.GetByID<sku_rule>(shippingitem.SKU_OWNER_ID, shippingitem.SKU_ID);
                        if (skurule != null && !string.IsNullOrEmpty(skurule.STOCKUP_RULE_ID))
                        {
                            stockuoruleid = skurule.STOCKUP_RULE_ID;
                        }
                        else if (owner != null && !string.IsNullOrEmpty(owner.STOCKUP_RULE_ID))
                        {
                            stockuoruleid = owner.STOCKUP_RULE_ID;
                        }
                        else
                        {
                            throw new BusinessException(C.R("Outbound_000198"));
                        }
                        //查询备货明细
                        List<shipping_stockup_detail> stockupDetailList = _repo.GetByQuery<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == shippingitem.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == shippingitem.LINE_ID && (p.STOCKUP_STATUS_SC == 10 || p.STOCKUP_STATUS_SC == 20) && p.STOCKUP_QTY - p.PICKED_QTY > 0);
                        //查询已经分配的明细
                        var remaineQty = CommonMethod.GetDecReduce(shippingitem.ORDER_QTY, shippingitem.ALLOCATED_QTY, shippingitem.PICKED_QTY, shippingitem.SHIPPED_QTY, stockupDetailList.Sum(p => p.STOCKUP_QTY - p.PICKED_QTY));//待分配数量
                        // remaineQty is the order quantity reduced by the allocated, picked and
                        // shipped quantities and by the unpicked part of open stockup details
                        // (status 10 or 20). Example: order 100, allocated 20, open stockup 50 of
                        // which 10 is picked gives 100 - 20 - 40 = 40. The allocation call returns
                        // each rule detail with its inventory query text. If it returns null, no
                        // details are built and the line goes straight to the quantity update with
                        // nothing new.
                        var stockupAllocateRuleDetails = _outboundCommonMethod.PublicAllocateFunc(shippingitem.ALLOCATE_RULE_ID, shippingitem, remaineQty, _unity, _unitofWork, LoginUser.UserID, null, "", "", "Stockup") as Dictionary<allocate_rule_detail, string>;
                        if (stockupAllocateRuleDetails != null)
                        {
                            // Properties of shipping_stockup_detail, used later to copy tracked
                            // fields by name from the chosen inventory row.
                            var stockUpProps = typeof(shipping_stockup_detail).GetProperties();
                            var order = _repo.GetByQuery<v_shipping_list>(x => x.SHIPPING_ORDER_ID == shippingitem.SHIPPING_ORDER_ID).FirstOrDefault();
                            var skudetail = _repo.GetByQuery<v_shipping_detail_list>(x => x.SHIPPING_ORDER_ID == shippingitem.SHIPPING_ORDER_ID && x.LINE_ID == shippingitem.LINE_ID).FirstOrDefault();
                            // One builder per line, created from the order view and the shared
                            // per-SKU dictionary. It is initialised later with the grouped
                            // inventory of each rule detail.
                            var builder = CalculatorStockupInfoBuilder.Create(_unity, order, invQty);
                            // 各个集合中获取
                            foreach (var item in stockupAllocateRuleDetails)
                            {
                                List<string> loclist;
                                List<location> locationlist;
                                string[] zoneidlist;
                                List<string> stockupfieldList;
                                List<string> localzoneidlist;
                                // 根据查询条件分配
                                if (order != null && !_outboundCommonMethod.AllocateOrderFilter(_unity, item.Key, order))
                                {
                                    LogEx.LogInfo(string.Format(C.R("Outbound_000199"), shippingitem.ALLOCATE_RULE_ID, shippingitem.LINE_ID));
                                    continue;
                                }
                                // 根据查询条件分配
                                if (skudetail != null && !_outboundCommonMethod.AllocateSkuFilter(_unity, item.Key, skudetail))
                                {
                                    LogEx.LogInfo(string.Format(C.R("Outbound_000200"), shippingitem.ALLOCATE_RULE_ID, shippingitem.LINE_ID));
                                    continue;
                                }

                                //查询符合规则库存     符合分配规则库存 = 开启项>库存
                                var invtorySqlItem = CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, item.Value
                                );

                                // 定义一个查询日志列表sql
                                LogEx.LogInfo($"查询sql:{item.Value}");
                                
                                #region 备货条件过滤，存在生产日期为空的库存时跳过
                                //备货条件过滤，存在生产日期为空的库存时跳过该分配规则
                                if (invtorySqlItem == null || invtorySqlItem.Count == 0 || invtorySqlItem.Any(x => x.PRODUCE_DATE == null))
                                {
                                    continue;
                                }
                                // The JSON round trip produces separate copies of the rows as
                                // queried. Their AVAILABLE_QTY values are the quantities recorded
                                // per row in the grouping below, whatever the next step does to
                                // the original row objects.
                                var beforefilterInv = JsonConvert.DeserializeObject<List<vinventory>>(JsonConvert.SerializeObject(invtorySqlItem));
                                // Narrows the rows for this line, passing an empty list as the
                                // last argument. If no row survives, the rule detail is skipped.
                                invtorySqlItem = IxdezaStockVinventory(
                                    shippingitem,
                                    invtorySqlItem,
                                    _outboundCommonMethod,
                                    _unity,
                                    _unitofWork,
                                    new List<string>());
                                //第一种情况，如果智能分配规则条件过滤掉了满足客户单的会进入到这里
                                if (invtorySqlItem.Count == 0)
                                {
                                    continue;
                                }
                                // ST_UDF1 on the stockup rule must be 月 (monthly) or 日 (daily);
                                // any other value aborts the whole call. A flag is added only if
                                // its key is not already present.
                                var stockuprule = CacheMethod.GetStockupRule(stockuoruleid, _unity);
                                if (stockuprule?.ST_UDF1 == "月")
                                {
                                    if (!moonorday.ContainsKey("moon"))
                                    {
                                        moonorday.Add("moon", true);
                                    }
                                }
                                else if (stockuprule?.ST_UDF1 == "日")
                                {
                                    if (!moonorday.ContainsKey("day"))
                                    {
                                        moonorday.Add("day", true);
                                    }
                                }
                                else
                                {
                                    throw new BusinessException("备货规则" + stockuprule.STOCKUP_RULE_ID + "自定义1不是有效的月日类型");
                                }
                                #endregion

                                if (invtorySqlItem != null && invtorySqlItem.Count > 0)
                                {
                                    // Collects the locations of the remaining rows and their
                                    // zones. Only zones with a non-empty Z_UDF1 are ranked, in
                                    // ascending Z_UDF1 order, so a zone marked "A" ranks ahead of
                                    // one marked "B".
                                    loclist = invtorySqlItem.Select(x => x.LOC).Distinct().ToList();
                                    locationlist = _repo.GetByQuery<location>(x => loclist.Contains(x.LOC));
                                    //添加备货库区的限制no zonetype,只是取到可用列表
                                    localzoneidlist = locationlist.Select(x => x.ZONE_ID).Distinct().ToList();
                                    var localzonelist = _repo.GetByQuery<zone>(x => localzoneidlist.Contains(x.ZONE_ID) && x.Z_UDF1 != null && x.Z_UDF1 != "");
                                    zoneidlist = localzonelist.OrderBy(x => x.Z_UDF1).Select(x => x.ZONE_ID).Distinct().ToArray();


                                    // All flag values are true, so this returns the first entry in
                                    // the dictionary. Once both "moon" and "day" exist, the chosen
                                    // mode no longer depends on the current line's rule.
                                    var moonorday_ = moonorday.FirstOrDefault(x => x.Value);
                                    // Monthly ordering sorts by production year and month first. Ties are
                                    // broken by zone rank, then smaller inventory quantity first,
                                    // then LPN. Array.IndexOf returns -1 for a location whose zone
                                    // has no Z_UDF1, so those rows sort ahead of ranked zones.
                                    if (moonorday_.Key == "moon")
                                    {
                                        //添加备货 上架库区的 优先级
                                        invtorySqlItem = invtorySqlItem.OrderBy(x => x.PRODUCE_DATE.Value.Year).ThenBy(x => x.PRODUCE_DATE.Value.Month).
                                        ThenBy(x => Array.IndexOf(zoneidlist, locationlist.FirstOrDefault(l => l.LOC == x.LOC)?.ZONE_ID)).ThenBy(x => x.INV_QTY).ThenBy(x => x.LPN_ID).ToList();
                                    }
                                    else if (moonorday_.Key == "day")
                                    {
                                        // Daily mode sorts by the calendar date of production,
                                        // then uses the same zone rank, quantity and LPN
                                        // tie-breakers as monthly mode.
                                        invtorySqlItem = invtorySqlItem.OrderBy(x => x.PRODUCE_DATE.Value.Date).
                                        ThenBy(x => Array.IndexOf(zoneidlist, locationlist.FirstOrDefault(l => l.LOC == x.LOC)?.ZONE_ID)).
                                        ThenBy(x => x.INV_QTY).ThenBy(x => x.LPN_ID).ToList();
                                    }

                                    var lastskulist = new List<vinventory>();

                                    // If total available quantity does not exceed the line's
                                    // ORDER_QTY, every row is a candidate. Otherwise
                                    // mllyautostockup picks from the sorted rows using the
                                    // locations, zones and mode. The comparison uses ORDER_QTY,
                                    // not remaineQty.
                                    var availblesumqty = invtorySqlItem.Sum(x => x.AVAILABLE_QTY);
                                    if (availblesumqty <= shippingitem.ORDER_QTY)
                                    {
                                        lastskulist.AddRange(invtorySqlItem);
                                    }
                                    else
                                    {
                                        lastskulist = mllyautostockup(invtorySqlItem, shippingitem, locationlist, localzonelist, moonorday_);
                                    }
                                    // Base for the LINE_ID of new stockup details. If the line
                                    // already has open or newly created details, numbering continues after their
                                    // highest LINE_ID. Otherwise it is the order line number times
                                    // 100, so for line 3 the base is 300 and the first new detail
                                    // gets 301.
                                    decimal level = sizeWeight;
                                    // sizeWeight is a constant 100, so this branch always runs.
                                    // With an existing highest LINE_ID of 305, level becomes 306;
                                    // since each new detail takes level + 1, the first new detail
                                    // gets 307.
                                    if (sizeWeight > 0)
                                    {
                                        var stockupmodel = stockupDetailList.Concat(stockupdetaillist).Where(s => s.ORDER_LINE_ID == shippingitem.LINE_ID);

                                        if (stockupmodel != null && stockupmodel.Count() > 0)
                                        {
                                            level = CommonMethod.GetDecValue(stockupmodel.Max(s => s.LINE_ID));
                                            level++;
                                        }
                                        else
                                        {
                                            level = CommonMethod.GetDecValue(shippingitem.LINE_ID) * level;//根据订单行的原始行号取
                                        }

                                    }
                                    // Called with the final candidate rows, an empty dictionary
                                    // and the trace ID, before the rows are grouped.
                                    _outboundFunction.UpdateInvQty(shippingitem, lastskulist, new Dictionary<string, List<string>>(), traceId, _unity);
                                    stockupfieldList = new List<string>();

                                    // Tracked fields are the stockup rule detail FIELD_IDs flagged
                                    // IS_STOCKUP_TRACKING "Y". Without a rule the list stays
                                    // empty, and every row falls into a single group with an empty
                                    // key.
                                    if (stockuprule != null)
                                    {
                                        var ruleFiledSetup = CacheMethod.GetStockupRuleDetailList(stockuoruleid, _unity).Where(w => w.IS_STOCKUP_TRACKING.Equals("Y")).ToList();
                                        stockupfieldList = ruleFiledSetup.Select(s => s.FIELD_ID).ToList();
                                    }

                                    var dicvinvqty = new Dictionary<string, Dictionary<vinventory, decimal>>();
                                    // Only vinventory properties whose names match a tracked field
                                    // take part. They are sorted by name so the group key is
                                    // always built in the same field order.
                                    var vinvproper = typeof(vinventory).GetProperties().Where(q => stockupfieldList.Contains(q.Name)).OrderBy(q => q.Name);
                                    foreach (var vinvitem in lastskulist)
                                    {
                                        // The group key joins the non-null tracked values with no
                                        // separator, with dates written as yyyy-MM-dd. Example:
                                        // tracked LOT "L1" and LPN_ID "P9" sort as LOT, LPN_ID and
                                        // give the key "L1P9".
                                        var str1 = string.Empty;
                                        foreach (var field in vinvproper)
                                        {
                                            if (field.GetValue(vinvitem) != null)
                                            {
                                                if (field.PropertyType == typeof(DateTime?) || field.PropertyType == typeof(DateTime))
                                                {
                                                    str1 += Convert.ToDateTime(field.GetValue(vinvitem)).ToString("yyyy-MM-dd");
                                                }
                                                else
                                                {
                                                    str1 += field.GetValue(vinvitem)?.ToString();
                                                }
                                            }
                                        }
                                        // Each row's quantity comes from the snapshot row with the
                                        // same location, lot, LPN and case, i.e. the AVAILABLE_QTY
                                        // as originally queried.
                                        var numqty = beforefilterInv.FirstOrDefault(x => x.LOC == vinvitem.LOC
                                        && x.LOT == vinvitem.LOT && x.LPN_ID == vinvitem.LPN_ID && x.CASE_ID == vinvitem.CASE_ID)?.AVAILABLE_QTY;
                                        // Each group key maps its rows to their snapshot
                                        // quantities. Later rows with the same key join the
                                        // existing group.
                                        if (!dicvinvqty.ContainsKey(str1))
                                        {
                                            dicvinvqty.Add(str1, new Dictionary<vinventory, decimal>() {
                                            {
                                                vinvitem,(decimal)numqty
                                            } });
                                        }
                                        else
                                        {
                                            dicvinvqty[str1].Add(vinvitem, (decimal)numqty);
                                        }
                                    };
                                    // The order's trading partner record supplies CUSTOMER_ID for
                                    // each detail, which is null when there is no record.
                                    var ordertrade = _repo.GetByID<shipping_trade_partner>(order.SHIPPING_ORDER_ID);
                                    builder.Init(dicvinvqty);
                                    // Each Calculator call, given the remaining quantity, yields
                                    // one inventory row and a stockup quantity. The loop ends when
                                    // the remaining quantity reaches zero or the builder returns
                                    // null.
                                    while (remaineQty > decimal.Zero)
                                    {
                                        var info = builder.Calculator(remaineQty);
                                        if (info == null)
                                        {
                                            break;
                                        }
                                        // Header fields are copied from the order line. The wave
                                        // comes from the order view, and status starts as New.
                                        var stockupdetail = new shipping_stockup_detail();
                                        stockupdetail.OWNER_ID = shippingitem.OWNER_ID;
                                        stockupdetail.SKU_OWNER_ID = shippingitem.SKU_OWNER_ID;
                                        stockupdetail.SKU_ID = shippingitem.SKU_ID;
                                        stockupdetail.SKU_NAME = shippingitem.SKU_NAME;
                                        stockupdetail.WH_ID = shippingitem.WH_ID;
                                        stockupdetail.SHIPPING_ORDER_ID = shippingitem.SHIPPING_ORDER_ID;
                                        stockupdetail.ORDER_LINE_ID = shippingitem.LINE_ID;
                                        stockupdetail.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                                        stockupdetail.PACK_ID = shippingitem.PACK_ID;
                                        stockupdetail.UOM_ID = shippingitem.UOM_ID;
                                        stockupdetail.EA_UOM_ID = shippingitem.EA_UOM_ID;
                                        stockupdetail.PACK_QTY = shippingitem.PACK_QTY;
                                        stockupdetail.STOCKUP_QTY = info.StockupQty;
                                        stockupdetail.WAVE_ID = order.WAVE_ID;
                                        stockupdetail.CUSTOMER_ID = ordertrade?.CUSTOMER_ID;
                                        // SSD_UDF2 holds the LPN and SSD_UDF3 the lot. SSD_UDF1 is
                                        // "Y" only when the row's location lies in a zone whose
                                        // Z_UDF1 is "A"; it is "N" otherwise, including when the
                                        // location or zone is not found.
                                        stockupdetail.SSD_UDF2 = info.Vinventory.LPN_ID;
                                        stockupdetail.SSD_UDF3 = info.Vinventory.LOT;
                                        var localmodel = locationlist.FirstOrDefault(x => x.LOC == info.Vinventory.LOC);
                                        var zonemodel = localzonelist.FirstOrDefault(x => x.ZONE_ID == localmodel?.ZONE_ID);
                                        stockupdetail.SSD_UDF1 = zonemodel?.Z_UDF1 == "A" ? "Y" : "N";

                                        // Only a positive quantity produces a detail. Its LINE_ID
                                        // is level + 1 and level then advances, so details on this
                                        // line are numbered consecutively across rule details.
                                        if (stockupdetail.STOCKUP_QTY > 0)
                                        {
                                            stockupdetail.PICKED_QTY = 0;
                                            stockupdetail.LINE_ID = level + 1;
                                            stockupdetail.IS_CREATE_DEVICE_TASK = stockuprule?.IS_GENERATE_DEVICE_TASK;
                                            // Copies each tracked field from the chosen inventory
                                            // row onto the stockup detail property of the same
                                            // name, so the detail carries its grouping values.
                                            foreach (var fielditem in vinvproper)
                                            {
                                                var stockProp = stockUpProps.FirstOrDefault(f => f.Name == fielditem.Name);
                                                if (stockProp != default)
                                                {
                                                    stockProp.SetValue(stockupdetail, fielditem.GetValue(info.Vinventory));
                                                }
                                            }
                                            // Reduces the quantity still open on the line by what
                                            // this detail covers.
                                            remaineQty = CommonMethod.GetDecReduce(remaineQty, stockupdetail.STOCKUP_QTY);
                                            AutoFillModelData(stockupdetail);
                                            stockupdetaillist.Add(stockupdetail);
                                            level = level + 1;
                                        }

                                    }

                                    // Once the line is covered, no further rule details are tried.
                                    // Otherwise the next rule detail continues with the current
                                    // remaining quantity and numbering level.
                                    if (remaineQty <= 0)
                                    {
                                        break;
                                    }

                                }
                            }
                            // When no details were produced, the line is skipped entirely: no
                            // quantity or status update, no insert and no commit.
                            if (stockupdetaillist.Count == 0)
                            {
                                continue;
                            }
                        }

                        // Merged-line branch. Group members are handled in the order the query
                        // returns them, and details are consumed in list order through maxindex,
                        // which is shared across members. Each member therefore starts where the
                        // previous one stopped.
                        if (ShippingOrderDetails != null && ShippingOrderDetails.Count > 0 && ShippingOrderDetails.ContainsKey(shippingitem))
                        {
                            var diffmodel = ShippingOrderDetails[shippingitem];
                            var lineIds = diffmodel.Select(n => n.LINE_ID).ToArray();

                            var difflinelist = _repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingitem.SHIPPING_ORDER_ID && lineIds.Contains(n.LINE_ID));
                            var maxindex = 0;
                            foreach (var difflineitem in difflinelist)
                            {
                                // Each member's remaining quantity subtracts its own open stockup
                                // quantity.
                                var difflineStockupList = _repo.GetByQuery<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == difflineitem.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == difflineitem.LINE_ID && (p.STOCKUP_STATUS_SC == 10 || p.STOCKUP_STATUS_SC == 20) && p.STOCKUP_QTY - p.PICKED_QTY > 0);
                                // Same remaining-quantity formula as for the processed line,
                                // applied to this member line and its own open stockup details.
                                var remaindiffQty = CommonMethod.GetDecReduce(difflineitem.ORDER_QTY, difflineitem.ALLOCATED_QTY, difflineitem.PICKED_QTY, difflineitem.SHIPPED_QTY, difflineStockupList.Sum(p => p.STOCKUP_QTY - p.PICKED_QTY));//待备货数量
                                #region "合并行生成备货多出来的明细处理"

                                var sumstockqty = 0M;
                                while (remaindiffQty > 0 && stockupdetaillist.Count > maxindex)
                                {
                                    // Each consumed detail is reassigned to the member line. If it
                                    // fits within the member's remaining quantity, its full
                                    // quantity counts toward the member.
                                    var olditem = stockupdetaillist[maxindex];
                                    olditem.ORDER_LINE_ID = difflineitem.LINE_ID;
                                    if (remaindiffQty >= olditem.STOCKUP_QTY)
                                    {
                                        sumstockqty += olditem.STOCKUP_QTY ?? 0;
                                        remaindiffQty -= olditem.STOCKUP_QTY ?? 0;
                                    }
                                    else
                                    {
                                        // Split case. Example: member remaining 30 and detail
                                        // quantity 50: the original becomes 30 for this member,
                                        // and a mapped copy holding 20 is appended with the next
                                        // highest LINE_ID for later members to consume.
                                        sumstockqty += remaindiffQty;
                                        var newAlloc = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(olditem);

                                        newAlloc.STOCKUP_QTY -= remaindiffQty;
                                        olditem.STOCKUP_QTY = remaindiffQty;

                                        stockupdetaillist.Add(newAlloc);
                                        newAlloc.LINE_ID = stockupdetaillist.Max(n => n.LINE_ID) + 1;
                                        remaindiffQty = 0;
                                    }
                                    maxindex = maxindex + 1;
                                }

                                // The member's stockup quantity grows by what it received. Its
                                // status becomes Stockup once that reaches ORDER_QTY and
                                // PartStockup otherwise, even if it received nothing. Only the
                                // member that is the processed line itself gets a new
                                // TRANSACTION_ID.
                                difflineitem.STOCKUP_QTY = CommonMethod.GetDecPlus(difflineitem.STOCKUP_QTY, sumstockqty);
                                difflineitem.STOCKUP_STATUS_SC = (difflineitem.STOCKUP_QTY >= difflineitem.ORDER_QTY) ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
                                if (difflineitem.LINE_ID == shippingitem.LINE_ID)
                                {
                                    difflineitem.TRANSACTION_ID = LogEx.GetTransactionId();
                                }
                                CommonMethod.ConvertNULL(difflineitem, true);
                                _repo.Update<shipping_order_detail>(difflineitem);

                                // Once every detail is consumed, the remaining members are left
                                // untouched. Details still unconsumed when the members run out
                                // keep the processed line's ORDER_LINE_ID.
                                if (maxindex == stockupdetaillist.Count)
                                {
                                    //备货明细过多，比如10条订单行分别备货100个，100个stockup_detail，
                                    //总共只有20条货,那么就分配这20个货,默认获取stockupdetaillist的20个数量即可
                                    break;
                                }
                                #endregion
                            }
                        }
                        else
                        {
                            // Single-line branch: reloads the line by order and line ID and adds
                            // the total of all new details to its stockup quantity.
                            var shippingitemmodel = _repo.GetByID<shipping_order_detail>(shippingitem.SHIPPING_ORDER_ID, shippingitem.LINE_ID);
                            shippingitemmodel.STOCKUP_QTY = CommonMethod.GetDecPlus(shippingitemmodel.STOCKUP_QTY, stockupdetaillist.Sum(n => n.STOCKUP_QTY));
                            shippingitemmodel.STOCKUP_STATUS_SC = (shippingitemmodel.STOCKUP_QTY >= shippingitemmodel.ORDER_QTY) ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
                            shippingitemmodel.TRANSACTION_ID = LogEx.GetTransactionId();
                            CommonMethod.ConvertNULL(shippingitemmodel, true);
                            _repo.Update<shipping_order_detail>(shippingitemmodel);
                        }

                        // New details are inserted and committed once per line, inside the loop
                        // over lines.
                        _unitofWork.DataContext.shipping_stockup_detail.AddRange(stockupdetaillist);
                        _unitofWork.Commit(true);
                    }

                    //更新订单状态
                    _outboundFunction.UpdateOrderStatus(string.Join(",", shippingitemlist.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray()), OrderOptionStep.Stockup, false, shippingitemlist.Select(s => s.SHIPPING_ORDER_ID).Distinct().Select(s => new SyncResult { DATA_ID = s, IS_OK = "Y" }).ToList(), _whModel);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
