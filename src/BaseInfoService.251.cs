/*
 * Builds picking data for outbound waves. SortShippingStockupDetails orders stockup detail rows by
 * location fields and can rotate the list so it starts just after a given location.
 * GenterateWaveStockupDatas matches each requested stockup line to shipping_stockup_detail records
 * on the SKU's tracking fields and spreads the requested quantity over them. If those records
 * cannot take it all, it tops up from vinventory and throws a BusinessException when quantity is
 * still left. BuildShippingWaveStockupSummary totals a wave's order, stockup and picked quantities
 * and derives its status from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Auto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 批量得到出库拣货细单（按指定优先级生成）
        /// <summary>
        /// 批量得到出库拣货细单（按指定优先级生成）
        /// </summary>
        /// <param name="stockupDetails"></param>
        /// <param name="startLoc"></param>
        /// <param name="sortField"></param>
        /// <returns></returns>
        private List<ShippingStockupDetailQueryDTO> SortShippingStockupDetails(List<ShippingStockupDetailQueryDTO> stockupDetails, string startLoc, string sortField = null)
        {
            // With no sortField, rows are ordered by logical pick location, then location, LPN and
            // SKU; otherwise the given comma-separated field list is handed to
            // CommonMethod.OrderBy unchanged.
            stockupDetails = CommonMethod.OrderBy(stockupDetails.AsQueryable(), string.IsNullOrWhiteSpace(sortField) ? $"{nameof(WaveQueryDetailDTO.PK_LOGICAL_LOC)},{nameof(WaveQueryDetailDTO.LOC)},{nameof(WaveQueryDetailDTO.LPN_ID)},{nameof(WaveQueryDetailDTO.SKU_ID)}" : sortField).ToList();

            // 统一获取moveloc后面的记录集
            if (!string.IsNullOrEmpty(startLoc))
            {
                // len is one past the last row at startLoc, so every row at that location falls
                // into the tail; it is 0 when startLoc is absent because FindLastIndex returns -1.
                var len = stockupDetails.FindLastIndex(n => n.LOC == startLoc) + 1;
                if (len > 0)
                {
                    // Rotates the sorted list so picking resumes after startLoc and wraps around:
                    // locations A,B,C,D with startLoc B give len 2 and the order C,D,A,B.
                    var newStockupDetails = new List<ShippingStockupDetailQueryDTO>();
                    newStockupDetails.AddRange(stockupDetails.Skip(len));
                    newStockupDetails.AddRange(stockupDetails.Take(len));
                    stockupDetails = newStockupDetails;
                }
            }
            // The list is returned unrotated when startLoc is empty or not found.
            return stockupDetails;
        }
        #endregion

        #region 生成出库订单波次拣货细单
        /// <summary>
        /// 生成出库订单波次拣货细单
        /// </summary>
        /// <param name="stockups"></param>
        /// <param name="waveid"></param>
        /// <param name="shippingorderid"></param>
        /// <returns></returns>
        private List<ShippingWaveStockupDTO> GenterateWaveStockupDatas(List<ShippingWaveStockupDTO> stockups, string waveid, string shippingorderid)
        {
            // The property list is read once and reused for the reflection lookups of tracking and
            // scan fields on every stockup line.
            var query = unity.Resolve<CrudRepositoryBase>();
            var skuService = unity.Resolve<ISkuService>();
            var props = typeof(ShippingWaveStockupDTO).GetProperties();
            var restamess = new List<ShippingWaveStockupDTO>();
            foreach (var item in stockups)
            {
                var occupies = new List<ShippingWaveStockupDTO>();
                // The SKU's valid rule decides which fields must match (tracking) and which are
                // copied from the request (scan); with no stockup rule both lists stay empty.
                var rule = skuService.GetValidRule(item.OWNER_ID, item.SKU_ID);
                List<string> trackFields = new List<string>();
                List<string> stockupScanFields = new List<string>();
                if (!string.IsNullOrEmpty(rule?.STOCKUP_RULE_ID))
                { 
                    var ruleList = query.GetByQuery<stockup_rule_detail>(q => q.STOCKUP_RULE_ID == rule.STOCKUP_RULE_ID && (q.IS_STOCKUP_TRACKING == "Y" || q.IS_STOCKUP_SCAN == "Y"));
                    trackFields = ruleList.Where(w => w.IS_STOCKUP_TRACKING == "Y").Select(s => s.FIELD_ID).ToList();
                    // The field order of the rule details is kept, and scan values are later
                    // applied in this order.
                    stockupScanFields = ruleList.Where(w => w.IS_STOCKUP_SCAN == "Y").Select(s => s.FIELD_ID).ToList(); // 根据定义的顺序存储
                }
                var searchParams = new SearchParameters();
                // Conditions are first built from every populated property of the requested line.
                CommonMethod.GetSqlWhereByModel<ShippingWaveStockupDTO, shipping_stockup_detail>(searchParams, item);
                // 指定波次
                if (!string.IsNullOrEmpty(waveid))
                {
                    searchParams.QueryModel.Items.Add(new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.Equal, Value = waveid });
                }
                // Only conditions on tracking fields survive this filter; the shipping order
                // condition is added after it and is not affected.
                searchParams.QueryModel.Items.RemoveAll(r => !trackFields.Contains(r.Field));
                foreach (var ritem in trackFields)
                {
                    var prop = props.FirstOrDefault(f => f.Name == ritem);
                    if (prop != null && prop.PropertyType == typeof(string))
                    {
                        // An empty string tracking value on the request is matched as null or
                        // empty. Both conditions share the field name as OrGroup, so a stored null
                        // and a stored empty string both qualify.
                        if (prop.GetValue(item, null) == null || prop.GetValue(item, null)?.ToString() == string.Empty)
                        {
                            searchParams.QueryModel.Items.Add(new ConditionItem { Field = ritem, Method = QueryMethod.Equal, Value = null, OrGroup = ritem });
                            searchParams.QueryModel.Items.Add(new ConditionItem { Field = ritem, Method = QueryMethod.Equal, Value = string.Empty, OrGroup = ritem });
                        }
                    }
                    if (prop != null)
                    {
                        if (prop.PropertyType == typeof(DateTime) || prop.PropertyType == typeof(DateTime?))
                        {
                            // A DateTime tracking field that is null or DateTime.MinValue on the
                            // request is matched only against stored nulls.
                            if (prop.GetValue(item, null) == null || (DateTime)prop.GetValue(item, null) == DateTime.MinValue)
                            {
                                searchParams.QueryModel.Items.Add(new ConditionItem { Field = ritem, Method = QueryMethod.Equal, Value = null });
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(shippingorderid))
                {
                    searchParams.QueryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Equal, Value = shippingorderid });
                }
                // 查找细单
                var details = query.GetQueryableByQuery<shipping_stockup_detail>(q => true).Where(searchParams.QueryModel).ToList();
                // When no detail matches, occupies stays empty: nothing is added for this line and
                // no exception is raised.
                if (details != null && details.Any())
                {
                    // Within a wave, details are regrouped by the LINE_ID order of wave_detail, so
                    // earlier order lines are filled first.
                    if (!string.IsNullOrEmpty(waveid))
                    {
                        // 得到波次包含的订单
                        var orderids = details.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        // 得到出库订单行优先级排序
                        var waveDetails = query.GetQueryableByQuery<wave_detail>(q => q.WAVE_ID == waveid && orderids.Contains(q.SHIPPING_ORDER_ID)).OrderBy(o => o.LINE_ID).ToList();
                        var orderSortDetails = new List<shipping_stockup_detail>();
                        foreach (var wditem in waveDetails)
                        {
                            orderSortDetails.AddRange(details.Where(w => w.SHIPPING_ORDER_ID == wditem.SHIPPING_ORDER_ID));
                        }
                        details = orderSortDetails;
                    }
                    // The requested quantity is spread greedily over the details. With a request
                    // of 10 and open quantities of 4 and 8, the first line gets 4, the second gets
                    // 6, and the loop stops.
                    var stockupqty = item.PICKED_QTY;
                    var counttotal = details.Count;
                    foreach (var ditem in details)
                    {
                        counttotal--;
                        var newitem = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(ditem);
                        newitem.IsPLU = item.IsPLU;
                        newitem.ORDER_LINE_ID = ditem.ORDER_LINE_ID ?? 0;
                        // tq is the quantity still open on this detail, taken from its STOCKUP_QTY
                        // and PICKED_QTY.
                        var tq = CommonMethod.GetDecReduce(ditem.STOCKUP_QTY, ditem.PICKED_QTY);
                        if (stockupqty > tq)
                        {
                            newitem.PICKED_QTY = tq;
                            stockupqty = CommonMethod.GetDecReduce(stockupqty, tq);
                        }
                        else
                        {
                            newitem.PICKED_QTY = stockupqty;
                            stockupqty = 0;
                        }
                        occupies.Add(newitem);
                        if (stockupqty == 0) { break; }
                    }

                    // 拣货量大于当严格控制可拣货量时，提示异常
                    if (stockupqty > 0)
                    {
                        // 缓存库存服务，
                        var inventoryCache = new Dictionary<string, decimal>();
                        foreach (var invitem in occupies)
                        {
                            var ssearchParams = new SearchParameters();
                            CommonMethod.GetSqlWhereByModel<ShippingWaveStockupDTO, vinventory>(ssearchParams, invitem);
                            var invs = query.GetQueryableByQuery<vinventory>(q => true).Where(ssearchParams.QueryModel).ToList();
                            // The line's current picked quantity is first charged against
                            // inventory before any extra is added.
                            var tmpInvQty = invitem.PICKED_QTY;
                            foreach (var inv in invs)
                            {
                                // 指定位置库存量-当前库存服务得到的库存量
                                var invkey = CommonMethod.GenerateUniqueKey(inv.LOT, inv.LOC, inv.LPN_ID, inv.CASE_ID);
                                var tmpinv = inv.AVAILABLE_QTY ?? 0;
                                if (inventoryCache.ContainsKey(invkey))
                                {
                                    tmpinv = inventoryCache[invkey];
                                }
                                // A row is skipped when nothing is left or when it cannot cover
                                // the line's own quantity plus more. For example, available 5 with
                                // picked 5 is skipped.
                                if (tmpinv == 0 || tmpInvQty >= tmpinv) { continue; }
                                tmpinv = CommonMethod.GetDecReduce(tmpinv, tmpInvQty);
                                // The line's own quantity is charged to only one inventory row, so
                                // later rows offer their full availability.
                                tmpInvQty = 0;
                                // 库存量-拣货量还有剩余量，减去之前欠缺的拣货量
                                if (tmpinv > stockupqty)
                                {
                                    invitem.PICKED_QTY = CommonMethod.GetDecPlus(invitem.PICKED_QTY, stockupqty);
                                    tmpinv = (tmpinv - stockupqty) ?? 0;
                                    stockupqty = 0;
                                }
                                else
                                {
                                    invitem.PICKED_QTY = CommonMethod.GetDecPlus(invitem.PICKED_QTY, tmpinv);
                                    stockupqty = CommonMethod.GetDecReduce(stockupqty, tmpinv);
                                    tmpinv = 0;
                                }
                                if (stockupqty == 0) { break; }

                                if (inventoryCache.ContainsKey(invkey))
                                {
                                    inventoryCache[invkey] = tmpinv;
                                }
                                else
                                {
                                    inventoryCache.Add(invkey, tmpinv);
                                }
                            }
                        }
                    }

                    if (stockupqty > 0)
                    {
                        // Thrown when the matched details and available inventory together still
                        // cannot cover the requested quantity.
                        throw new BusinessException(C.R("拣货量大于库存可拣货量"));
                    }
                }

                // 补充扫描数据
                if (occupies.Any())
                {
                    // Each non-empty scan field value on the request overwrites that field on
                    // every generated line.
                    foreach (var sitem in stockupScanFields)
                    {
                        var prop = props.FirstOrDefault(f => f.Name == sitem);
                        if (prop != null && prop.GetValue(item, null) != null && prop.GetValue(item, null)?.ToString() != string.Empty)
                        {
                            occupies.ForEach(f =>
                            {
                                prop.SetValue(f, prop.GetValue(item, null));
                            });
                        }
                    }
                }
                // Results from all requested lines are gathered in input order.
                restamess.AddRange(occupies);
            }
            return restamess;
        }
        #endregion

        #region 根据波次详情生成单个波次信息
        /// <summary>
        /// 根据波次详情生成单个波次信息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="waveId"></param>
        /// <param name="customerId"></param>
        /// <param name="shippingOrders"></param>
        /// <param name="stockupDetails"></param>
        /// <returns></returns>
        private WaveQueryDetailSummaryDTO BuildShippingWaveStockupSummary(Quantum.Framework.IWmsWorkContext unity, string waveId, string customerId, List<ShippingOrderQueryDTO> shippingOrders, List<ShippingStockupDetailQueryDTO> stockupDetails)
        {
            #region 构建汇总信息
            // Quantities come from the orders and locations from the stockup details, so the two
            // lists should belong to the same wave.
            WaveQueryDetailSummaryDTO s = new WaveQueryDetailSummaryDTO();
            // 波次头部信息
            s.WAVE_ID = waveId;
            s.CUSTOMER_ID = customerId;
            // 订单量、拣货量
            s.ORDER_QTY = shippingOrders.Sum(n => n.TOTAL_ORDER_QTY);
            s.STOCKUP_QTY = shippingOrders.Sum(n => n.TOTAL_STOCKUP_QTY);
            // Allocated and picked quantities are counted together as picked.
            s.PICKED_QTY = shippingOrders.Sum(n => n.TOTAL_ALLOCATED_QTY + n.TOTAL_PICKED_QTY);
            // 统计可拣位置数
            s.LOC_QTY = stockupDetails.Select(n => n.LOC).Distinct().Count();
            // 统计商品
            s.SKU_IDS = string.Join(",", stockupDetails.Select(n => n.SKU_ID).Distinct().ToArray());
            // 统计区域
            s.AREA_IDS = string.Join(",", GetAreaIDsByLocs(unity, stockupDetails.Select(n => n.LOC).Distinct().ToList()).ToArray());
            #endregion

            // 设置波次状态：新建、部分拣货、全部拣货
            var status = WaveStatus.New;
            // Status is chosen from the totals. Nothing stocked up gives New. Any picked quantity
            // gives Picked when it equals stockup, otherwise PartPicked. With nothing picked, the
            // result is Stockup when stockup equals the ordered quantity, otherwise PartStockup.
            // For example, order 10, stockup 10 and picked 4 give PartPicked.
            if (s.STOCKUP_QTY == decimal.Zero)
            {
                status = WaveStatus.New;
            }
            else
            {
                if (s.PICKED_QTY > decimal.Zero)
                {
                    status = s.PICKED_QTY == s.STOCKUP_QTY ? WaveStatus.Picked : WaveStatus.PartPicked;
                }
                else
                {
                    status = s.STOCKUP_QTY == s.ORDER_QTY ? WaveStatus.Stockup : WaveStatus.PartStockup;
                }
            }
            // The status is stored by its enum member name.
            s.STATUS = status.ToString();
            return s;
        }
        #endregion
    }
}
