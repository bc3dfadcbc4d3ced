/*
 * Plans and books stock-up allocations for the open orders of one vehicle and sort number on a
 * shipping date. SetParam supplies the vehicle and sort keys. Stockup then locks, loads the orders
 * and the stockup rule, gathers available inventory for the orders' owners and SKUs, and deducts
 * stock already claimed by unfinished stockup lines. PreData decides which stock pool to plan
 * from: stock produced before a cutoff first when the rule sets one, then a single area able to
 * cover all demand, else an order-by-order all-or-nothing fallback. Planned lines collect per
 * order in processData; StockupProcessor executes and commits each order, and outcomes go to
 * processResult.
 */
using FunctionStatusProxyService;
using Autofac;
using Autofac.Features.AttributeFilters;
using FluentFTP.Helpers;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications.Attachment.FTP;
using Quantum.Applications.FTP;
using Quantum.Applications.QuantumAppSync;
using Quantum.Applications.QuantumLock;
using Quantum.Applications.SingleSignOn;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Configuration;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.ConvertEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FileEx;
using Quantum.FrameWorkCore.FileEx.Csv;
using Quantum.FrameWorkCore.FileEx.Excel;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MultiTenantEx;
using SCM.Contract.Cloud.DTO;
using SCM.Contract.Common.DTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.View.Export;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.IOC;
using SCM.WMS7.Service.Common.Notifications;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Reports;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.Devices.Common;
using SCM.WMS7.Service.Manager.BasisData;
using SCM.WMS7.Service.Manager.Sys;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex
{
    public partial class AutoStockup : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// The work context every service below is resolved from; it is also passed to
        /// AutoFillModelData, the event log and the background check.
        /// </summary>
        IWmsWorkContext unity;

        /// <summary>
        /// Repository behind every query here: orders, rule, inventory, locations, area details and
        /// existing stockup lines.
        /// </summary>
        CrudRepositoryBase repo;

        UnitOfWork<scmwmsContext> unitofWork;

        WHConfigQueryDTO whModel;

        /// <summary>
        /// Gates commits: Stockup prohibits them while an order is processed, then resets and
        /// commits once that order's steps have all run.
        /// </summary>
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// Set by SetParam; selects the orders in SetVorder and keys the first lock taken in
        /// Stockup.
        /// </summary>
        string vehicleNumber;

        /// <summary>
        /// Set by SetParam; matched against each order's SO_UDF12.
        /// </summary>
        string sortNo;

        CacheOwnerInfo ownerInfo;

        /// <summary>
        /// Shared order cache: Fill loads headers, processes and details for all orders, then
        /// Register and SetData point it at one order at a time for the processor and
        /// UpdateOrderUdf.
        /// </summary>
        ShippingOrderRelatedData relatedData;
        /// <summary>
        /// Executes the planned lines of one order at a time; configured once in Stockup with its
        /// options and relatedData.
        /// </summary>
        StockupProcessor process;

        /// <summary>
        /// Unfinished stockup lines keyed by owner, then SKU; filled by CacheStockupInfo and read
        /// by GetAvailableInvs to hold back stock those lines already claim.
        /// </summary>
        Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>> stockupeds;

        List<SyncResult> orderDetailFails;

        WaveStockupOptions options;

        /// <summary>
        /// Working inventory rows: loaded by CacheInvs, narrowed by FilterInvs, GetAvailableInvs
        /// and FilterInv. Planning lowers AVAILABLE_QTY on these same row objects.
        /// </summary>
        List<vinventory> invs;

        // 已备货的map
        Dictionary<string, decimal> stockupedMap;

        // 可用库存
        Dictionary<string, decimal> invMap;

        /// <summary>
        /// Planned stockup lines per shipping order id; GetCanStockupQty and GetMaxLineId index it
        /// by order, so an order's entry must exist before its lines are read.
        /// </summary>
        Dictionary<string, List<shipping_stockup_detail>> processData;

        // 备货明细对应的库存及需求键
        Dictionary<shipping_stockup_detail, (vinventory inv, string key)> stockupInvs = new Dictionary<shipping_stockup_detail, (vinventory inv, string key)>();

        /// <summary>
        /// Id of the stockup rule that SetStockupRule loads.
        /// </summary>
        string stockupRuleId;

        /// <summary>
        /// Its ST_UDF1, parsed as a day count, sets the produce-date cutoff in PreData; its
        /// IS_GENERATE_DEVICE_TASK is copied onto each planned line.
        /// </summary>
        stockup_rule stockupRule;

        /// <summary>
        /// Orders of the vehicle and sort number, largest TOTAL_ORDER_QTY first; this sequence
        /// decides which orders claim scarce stock first.
        /// </summary>
        List<v_shipping_list> vorders;

        /// <summary>
        /// Rule detail rows; those with IS_STOCKUP_TRACKING = Y provide stockupTrackFields.
        /// </summary>
        List<stockup_rule_detail> stockupRuleDetails;

        /// <summary>
        /// One SyncResult per order outcome, recreated at the start of each Stockup call.
        /// </summary>
        List<SyncResult> processResult;

        /// <summary>
        /// Shipping date compared, as yyyy-MM-dd, with the first ten characters of SO_UDF26 in
        /// SetVorder and GetMinSortArea.
        /// </summary>
        DateTime date;

        /// <summary>
        /// Field ids whose values must match between a stock row and a stockup line; passed to
        /// GenerateUniqueKey and Extend.
        /// </summary>
        string[] stockupTrackFields;
        // 缓存库位内容，用以获取库位类型
        CacheLocationData locationData;

        /// <summary>Takes the work context and the services the fields hold from it (nothing set them).</summary>
        public AutoStockup(IWmsWorkContext unity)
        {
            // Each service is resolved once here and kept, so every step of a run on this instance
            // works through the same repository, unit of work and caches.
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            whModel = unity.Resolve<WHConfigQueryDTO>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            relatedData = unity.Resolve<ShippingOrderRelatedData>();
            process = unity.Resolve<StockupProcessor>();
            locationData = unity.Resolve<CacheLocationData>();
        }

        /// <summary>
        /// Must run before Stockup, because SetVorder and the first lock read both values.
        /// </summary>
        public void SetParam(string vehicleNumber, string sortNo)
        {
            this.vehicleNumber = vehicleNumber;
            this.sortNo = sortNo;
        }

        /// <summary>
        /// 构建区域库存
        /// </summary>
        /// <param name="tempInvs"></param>
        /// <param name="areaDetails"></param>
        private Dictionary<string, List<vinventory>> BuildAreaInvs(List<vinventory> tempInvs, List<area_detail> areaDetails)
        {
            // Builds a map from each area id to the stock rows lying in that area's zones, keeping
            // only areas that hold at least one row. A zone listed under two areas puts its rows
            // into both lists.
            Dictionary<string, List<vinventory>> areaWithInvs = new Dictionary<string, List<vinventory>>();
            // Null stock or null area details yield an empty map rather than an exception.
            if (tempInvs == null || areaDetails == null)
            {
                return areaWithInvs;
            }
            List<string> zoneIds = tempInvs.Select(n => n.ZONE_ID).Distinct().ToList();
            // Area details are first narrowed to zones that actually hold stock, so areas without
            // stock never become keys.
            foreach (IGrouping<string, area_detail> areaItem in areaDetails.Where(n => zoneIds.Contains(n.ZONE_ID)).ToList().GroupBy(n => n.AREA_ID))
            {
                // zoneIds is reassigned per area; from here it holds only the current area's
                // zones.
                zoneIds = areaItem.Select(n => n.ZONE_ID).Distinct().ToList();
                List<vinventory> areaInvs = tempInvs.Where(n => zoneIds.Contains(n.ZONE_ID)).ToList();
                if (areaInvs != null && areaInvs.Any())
                {
                    areaWithInvs.Add(areaItem.Key, areaInvs);
                }
            }
            return areaWithInvs;
        }

        /// <summary>
        /// 取出优先级数字最小的区域
        /// </summary>
        /// <param name="successAreaIds"></param>
        /// <param name="areaDetails"></param>
        /// <param name="date"></param>
        /// <param name="orderFeature"></param>
        /// <returns></returns>
        private string GetMinSortArea(List<string> successAreaIds, List<area_detail> areaDetails, DateTime date, string orderFeature)
        {
            // A single candidate needs no ranking and no queries.
            if (successAreaIds.Count == 1)
            {
                return successAreaIds.First();
            }
            // Ranks candidate areas by how many distinct vehicles already have new stockup lines
            // in them, counting only orders in stock-up status, not flagged SO_UDF13, on the same
            // shipping date and with the same order feature.
            List<area_detail> areaItems = areaDetails.Where(n => successAreaIds.Contains(n.AREA_ID)).ToList();
            List<string> zoneIds = areaItems.Select(n => n.ZONE_ID).Distinct().ToList();
            List<location> locations = repo.GetQueryableByQuery<location>(n => zoneIds.Contains(n.ZONE_ID) && n.IS_ACTIVE == "Y", false).ToList();
            List<string> locs = locations.Select(n => n.LOC).ToList();
            List<shipping_stockup_detail> stockupDetails = repo.GetQueryableByQuery<shipping_stockup_detail>(n => locs.Contains(n.LOC) && n.STOCKUP_STATUS_SC == OrderStockupStatus.New, false).ToList();
            List<string> orderIds = stockupDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // This local vorders is separate from the field; it holds the other orders already
            // stocking up from these locations.
            List<v_shipping_list> vorders = repo.GetQueryableByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.STOCKUP_STATUS_SC == OrderStockupStatus.Stockup && n.SO_UDF13 != "Y" && !string.IsNullOrEmpty(n.SO_UDF26) && n.SO_UDF26.Substring(0, 10) == date.ToString("yyyy-MM-dd") && n.ORDER_FEATURE == orderFeature, false).ToList();
            orderIds = vorders.Select(n => n.SHIPPING_ORDER_ID).ToList();
            stockupDetails = stockupDetails.Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();

            // Keeps the area with the fewest distinct VEHICLE_NUMBER values; the strict comparison
            // keeps the earliest candidate on ties. Example: counts A=3, B=1, C=1 give B.
            string areaId = successAreaIds.First();
            int count = int.MaxValue;
            foreach (var area in successAreaIds)
            {
                zoneIds = areaItems.Where(n => n.AREA_ID == area).Select(n => n.ZONE_ID).Distinct().ToList();
                locs = locations.Where(n => zoneIds.Contains(n.ZONE_ID)).Select(n => n.LOC).ToList();
                orderIds = stockupDetails.Where(n => locs.Contains(n.LOC)).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                int tempVehicle = vorders.Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).Select(n => n.VEHICLE_NUMBER).Distinct().Count();
                if (count > tempVehicle)
                {
                    areaId = area;
                    count = tempVehicle;
                }
            }

            return areaId;
        }


        /// <summary>
        /// 过滤库存
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="areaDetails"></param>
        private void FilterInv(string areaId, List<area_detail> areaDetails)
        {
            // Replaces the invs field itself, so every later use of invs sees only this area's
            // zones.
            List<string> zoneIds = areaDetails.Where(n => areaId == n.AREA_ID).Select(n => n.ZONE_ID).Distinct().ToList();
            invs = invs.Where(n => zoneIds.Contains(n.ZONE_ID)).ToList();
        }

        /// <summary>
        /// 目的区域的库存能备齐订单
        /// </summary>
        /// <param name="details"></param>
        /// <param name="tempInvs"></param>
        private bool CheckOrderInv(List<shipping_order_detail> details, List<vinventory> tempInvs)
        {
            bool result = false;
            foreach (IGrouping<string, shipping_order_detail> skuItem in details.GroupBy(n => n.SKU_ID))
            {
                // Stock is summed over rows of the SKU that belong to the owner of the group's
                // first line.
                decimal invQty = tempInvs.Where(n => n.SKU_ID == skuItem.Key && skuItem.First().OWNER_ID == n.OWNER_ID)
                                                .Sum(n => n.AVAILABLE_QTY).GetValueOrDefault();
                // A line with a null ORDER_QTY or STOCKUP_QTY adds nothing to the remaining
                // quantity.
                decimal detailQty = skuItem.Sum(n =>
                {
                    if (n.ORDER_QTY == null || n.STOCKUP_QTY == null) return (decimal?)null;
                    return n.ORDER_QTY - n.STOCKUP_QTY;
                }).GetValueOrDefault();
                result = invQty >= detailQty;
            }

            return result;
        }


        /// <summary>
        /// 库存不足级数单号的情况下，尽个数单出库单进行匹配
        /// </summary>
        /// <param name="details"></param>
        /// <param name="tempInvs"></param>
        private void BuildStockupDetailWhenInvShortage(List<shipping_order_detail> details, List<vinventory> tempInvs)
        {
            // Same allocation as BuildStockupDetail, but orders are all-or-nothing: if any line of
            // an order cannot be filled, all of that order's planned lines are undone and the
            // order is reported short of stock.
            if (tempInvs == null || !tempInvs.Any())
            {
                return;
            }

            var orderId = string.Empty;

            // Orders are taken in vorders sequence, so larger orders claim stock before smaller
            // ones.
            foreach (var order in vorders)
            {
                orderId = order.SHIPPING_ORDER_ID;
                var temps = details.Where(n => n.SHIPPING_ORDER_ID == orderId);
                foreach (var detail in temps)
                {

                    if (!processData.ContainsKey(orderId))
                    {
                        processData.Add(orderId, new List<shipping_stockup_detail>());
                    }

                    // Remaining quantity after what is already planned for this line, including
                    // lines planned by an earlier pass in PreData.
                    var toTdemandQty = GetCanStockupQty(detail);

                    if (toTdemandQty == 0)
                    {
                        continue;
                    }

                    var tempInvItems = tempInvs.Where(n => n.SKU_ID == detail.SKU_ID && n.OWNER_ID == detail.OWNER_ID && n.AVAILABLE_QTY > 0);
                    foreach (var inv in tempInvItems)
                    {
                        var stockup = new shipping_stockup_detail()
                        {
                            OWNER_ID = detail.OWNER_ID,
                            SKU_OWNER_ID = detail.SKU_OWNER_ID,
                            SKU_ID = detail.SKU_ID,
                            SKU_NAME = detail.SKU_NAME,
                            WH_ID = detail.WH_ID,
                            SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = detail.LINE_ID,
                            STOCKUP_STATUS_SC = OrderStockupStatus.New,
                            PACK_ID = detail.PACK_ID,
                            UOM_ID = detail.UOM_ID,
                            EA_UOM_ID = detail.EA_UOM_ID,
                            PACK_QTY = detail.PACK_QTY,
                            STOCKUP_QTY = toTdemandQty > inv.AVAILABLE_QTY ? inv.AVAILABLE_QTY : toTdemandQty,
                            CUSTOMER_ID = order?.CUSTOMER_ID,
                            IS_CREATE_DEVICE_TASK = stockupRule?.IS_GENERATE_DEVICE_TASK
                        };
                        if (stockup.STOCKUP_QTY <= 0)
                        {
                            // 由于存在排除备货的情况，应该跳过此情况
                            continue;
                        }
                        stockup.PICKED_QTY = 0;

                        #region 计算对应的行号

                        stockup.LINE_ID = GetMaxLineId(detail);

                        #endregion
                        // 赋创建组织
                        stockup.Extend(inv, string.Empty, false, null, stockupTrackFields);
                        stockup.AutoFillModelData(unity);
                        processData[orderId].Add(stockup);
                        stockupInvs[stockup] = (inv, detail.OWNER_ID + "|" + detail.SKU_ID);

                        // Lowering the demand map and the row's AVAILABLE_QTY as each line is
                        // planned keeps later orders from counting the same stock.
                        stockupedMap[detail.OWNER_ID + "|" + detail.SKU_ID] -= stockup.STOCKUP_QTY.GetValueOrDefault();

                        inv.AVAILABLE_QTY = CommonMethod.GetDecReduce(inv.AVAILABLE_QTY, stockup.STOCKUP_QTY);
                        toTdemandQty = CommonMethod.GetDecReduce(toTdemandQty, stockup.STOCKUP_QTY);
                        if (toTdemandQty < 0)
                        {
                            toTdemandQty = 0;
                        }

                        if (toTdemandQty == 0)
                        {
                            break;
                        }
                    }

                    // A line still short after all matching rows, or with no matching row at all,
                    // fails the whole order.
                    if (toTdemandQty > 0)
                    {
                        // The stock already taken for the removed lines is given back to
                        // AVAILABLE_QTY and stockupedMap.
                        foreach (var taken in processData[orderId])
                        {
                            // Covers every planned line of the order, including lines from an
                            // earlier PreData pass, because each planned line was recorded in
                            // stockupInvs.
                            if (stockupInvs.TryGetValue(taken, out var source))
                            {
                                stockupedMap[source.key] += taken.STOCKUP_QTY.GetValueOrDefault();
                                source.inv.AVAILABLE_QTY += taken.STOCKUP_QTY;
                            }
                        }
                        // The failure is recorded here. Removing the order from processData keeps
                        // Stockup from executing it, and the break skips its remaining lines.
                        processResult.Add(new SyncResult() { DATA_ID = orderId, IS_OK = "N", ERROR_MSG = "库存不足" });
                        processData.Remove(orderId);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 构建出库订单备货信息
        /// </summary>
        /// <param name="details"></param>
        /// <param name="tempInvs"></param>
        private void BuildStockupDetail(List<shipping_order_detail> details, List<vinventory> tempInvs)
        {
            // Empty stock plans nothing.
            if (tempInvs == null || !tempInvs.Any())
            {
                return;
            }

            var orderId = string.Empty;

            // Orders are served in vorders sequence and each takes what it can, so a line may be
            // only partly covered and later orders may get nothing.
            foreach (var order in vorders)
            {
                orderId = order.SHIPPING_ORDER_ID;
                var temps = details.Where(n => n.SHIPPING_ORDER_ID == orderId);
                foreach (var detail in temps)
                {
                    if (!processData.ContainsKey(orderId))
                    {
                        processData.Add(orderId, new List<shipping_stockup_detail>());
                    }

                    // Zero remaining on a line moves on to the order's next line.
                    var toTdemandQty = GetCanStockupQty(detail);

                    // A line with nothing remaining moves on to the order's next line without
                    // touching stock.
                    if (toTdemandQty == 0)
                    {
                        continue;
                    }

                    // Rows are used in list sequence, and per row the line takes min(remaining,
                    // AVAILABLE_QTY). Example: 12 needed from rows holding 5 and 10 plans lines of
                    // 5 and 7 and leaves 3 on the second row.
                    var tempInvItems = tempInvs.Where(n => n.SKU_ID == detail.SKU_ID && n.OWNER_ID == detail.OWNER_ID && n.AVAILABLE_QTY > 0);
                    foreach (var inv in tempInvItems)
                    {
                        var stockup = new shipping_stockup_detail()
                        {
                            OWNER_ID = detail.OWNER_ID,
                            SKU_OWNER_ID = detail.SKU_OWNER_ID,
                            SKU_ID = detail.SKU_ID,
                            SKU_NAME = detail.SKU_NAME,
                            WH_ID = detail.WH_ID,
                            SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = detail.LINE_ID,
                            STOCKUP_STATUS_SC = OrderStockupStatus.New,
                            PACK_ID = detail.PACK_ID,
                            UOM_ID = detail.UOM_ID,
                            EA_UOM_ID = detail.EA_UOM_ID,
                            PACK_QTY = detail.PACK_QTY,
                            STOCKUP_QTY = toTdemandQty > inv.AVAILABLE_QTY ? inv.AVAILABLE_QTY : toTdemandQty,
                            CUSTOMER_ID = order?.CUSTOMER_ID,
                            IS_CREATE_DEVICE_TASK = stockupRule?.IS_GENERATE_DEVICE_TASK
                        };
                        // A negative remaining quantity, for example when STOCKUP_QTY exceeds
                        // ORDER_QTY, also yields a non-positive line that is skipped here.
                        if (stockup.STOCKUP_QTY <= 0)
                        {
                            // 由于存在排除备货的情况，应该跳过此情况
                            continue;
                        }
                        stockup.PICKED_QTY = 0;

                        #region 计算对应的行号

                        // Line ids continue the numbering of this order line's earlier splits.
                        stockup.LINE_ID = GetMaxLineId(detail);

                        #endregion
                        // 赋创建组织
                        stockup.Extend(inv, string.Empty, false, null, stockupTrackFields);
                        stockup.AutoFillModelData(unity);
                        processData[orderId].Add(stockup);
                        // Records the source row and demand key of each planned line so
                        // BuildStockupDetailWhenInvShortage can give the quantity back.
                        stockupInvs[stockup] = (inv, detail.OWNER_ID + "|" + detail.SKU_ID);

                        // The key exists because stockupedMap is built from the same detail list
                        // that Stockup passes to PreData.
                        stockupedMap[detail.OWNER_ID + "|" + detail.SKU_ID] -= stockup.STOCKUP_QTY.GetValueOrDefault();

                        // The row object is shared with invs, so later orders and later passes see
                        // only what is left on it.
                        inv.AVAILABLE_QTY = CommonMethod.GetDecReduce(inv.AVAILABLE_QTY, stockup.STOCKUP_QTY);
                        toTdemandQty = CommonMethod.GetDecReduce(toTdemandQty, stockup.STOCKUP_QTY);
                        // Clamps an overshoot so the line counts as filled and the loop stops.
                        if (toTdemandQty < 0)
                        {
                            toTdemandQty = 0;
                        }

                        if (toTdemandQty == 0)
                        {
                            break;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// 设置订单信息
        /// </summary>
        private void SetVorder()
        {
            // Only orders still in New stock-up status qualify.
            var validStatus = new int[] { OrderStockupStatus.New };
            try
            {
                // Also requires IS_ORDER_STOCKUP = Y and an SO_UDF26 whose first ten characters
                // equal date; the result is sorted by TOTAL_ORDER_QTY descending.
                vorders = repo
                    .GetQueryableByQuery<v_shipping_list>(n =>
                    n.VEHICLE_NUMBER == vehicleNumber &&
                    n.SO_UDF12 == sortNo &&
                    !string.IsNullOrEmpty(n.SO_UDF26) && n.SO_UDF26.Substring(0, 10) == date.ToString("yyyy-MM-dd") &&
                    n.IS_ORDER_STOCKUP == "Y" &&
                    validStatus.Contains(n.STOCKUP_STATUS_SC), true)
                    .OrderByDescending(n => n.TOTAL_ORDER_QTY)
                    .ToList();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// 初始化备货规则 @H202410090117
        /// </summary>
        private void SetStockupRule()
        {
            // Either result may come back empty; CheckStockupRule then stops the run.
            stockupRule = repo.GetByID<stockup_rule>(stockupRuleId);
            stockupRuleDetails = repo.GetByQuery<stockup_rule_detail>(n => n.STOCKUP_RULE_ID == stockupRuleId);
        }

        /// <summary>
        /// 判断单据信息 @H202410090118
        /// </summary>
        private void CheckOrder()
        {
            if (vorders == null || !vorders.Any())
            {
                // Throws before any order lock, inventory load or planning, so the whole Stockup
                // call ends here.
                throw new BusinessException("没有需要处理的订单");
            }
        }

        /// <summary>
        /// 验证备货规则
        /// </summary>
        private void CheckStockupRule()
        {
            // A rule without detail rows is refused too, because the tracking fields come from
            // those rows.
            if (stockupRule == null || stockupRuleDetails == null || !stockupRuleDetails.Any())
            {
                throw new BusinessException("没有设置有效的备货规则");
            }
        }

        /// <summary>
        /// 可分配数量
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        private decimal GetCanStockupQty(shipping_order_detail detail)
        {
            // Remaining = ORDER_QTY − STOCKUP_QTY − quantity already planned for this line in
            // processData. Example: order 10, stocked 2, planned 5 gives 3. processData must
            // already hold the order's key.
            return CommonMethod.GetDecReduce(
                    detail.ORDER_QTY,
                    detail.STOCKUP_QTY,
                    processData[detail.SHIPPING_ORDER_ID].Where(n => n.ORDER_LINE_ID == detail.LINE_ID)
                    .Sum(n => n.STOCKUP_QTY).GetValueOrDefault());
        }

        /// <summary>
        /// 获得最大的行号
        /// </summary>
        /// <returns></returns>
        private decimal GetMaxLineId(shipping_order_detail detail)
        {
            var lineId = detail.LINE_ID * 10000 + 1;
            var temps = processData[detail.SHIPPING_ORDER_ID]?.Where(n => n.ORDER_LINE_ID == detail.LINE_ID)?.ToList();

            if (temps != null && temps.Any())
            {
                lineId = temps.Max(n => n.LINE_ID) + 1;
            }
            return lineId;
        }

        /// <summary>
        /// Chooses which stock pool to plan from, trying narrower pools first and returning after
        /// the first branch that settles the plan.
        /// </summary>
        private void PreData(List<shipping_order_detail> details)
        {
            // 先预加载所有可用记录
            // 查询备货出库方式
            Int32.TryParse(stockupRule.ST_UDF1, out int batchResultRgeDate);

            // Area details are loaded only for zones that hold stock.
            List<string> zondIds = invs.Select(n => n.ZONE_ID).Distinct().ToList();
            List<area_detail> areaDetails = repo.GetByQuery<area_detail>(n => zondIds.Contains(n.ZONE_ID)).ToList();
            List<string> successAreaIds = new List<string>();

            var tempInvs = invs;
            // The first order's feature is used when ranking areas in GetMinSortArea.
            string orderFeature = vorders.First().ORDER_FEATURE;
            // 是否需要从一定保质期之外的地方进行赋值
            var useNotQuitTempInv = false;

            // 开始的日期
            DateTime proceceDate = DateTime.Now.Date.AddDays(1);

            Dictionary<string, List<vinventory>> areaWithInv = new Dictionary<string, List<vinventory>>();

            // ST_UDF1 is read as a day count; a non-numeric or non-positive value leaves it at 0
            // or below and skips the produce-date split.
            if (batchResultRgeDate > 0)
            {
                // Rows produced before today minus that many days are tried first. Example: 30
                // days sets the cutoff 30 days before today, and only rows produced earlier go
                // into tempInvs.
                proceceDate = DateTime.Now.Date.AddDays(-batchResultRgeDate);
                // 将这部分库存进行区分
                tempInvs = invs.Where(n => n.PRODUCE_DATE < proceceDate).ToList();
                useNotQuitTempInv = tempInvs != null && tempInvs.Any();

                // When the older rows alone cover every owner/SKU demand, the plan is built over
                // the whole inventory list and PreData ends.
                if (CheckInvs(tempInvs))
                {
                    BuildStockupDetail(details, invs);
                    return;
                }
                else
                {
                    // 首先计算区域具有准质期内的优先级
                    areaWithInv = BuildAreaInvs(tempInvs, areaDetails);
                    // Otherwise older stock is planned as far as it goes, which lowers
                    // stockupedMap, so later checks measure only what is still missing; the areas
                    // holding that stock are kept in areaWithInv.
                    BuildStockupDetail(details, tempInvs);
                }

            }

            // The next pool is rows produced on or after the cutoff when older stock existed,
            // otherwise all rows.
            tempInvs = useNotQuitTempInv ? invs.Where(n => n.PRODUCE_DATE >= proceceDate).ToList() : invs;
            // When the older stock lay in a single area and that area's newer stock covers the
            // rest, planning stays inside that area.
            if (areaWithInv.Keys?.Count == 1)
            {
                tempInvs = GetAreaInvs(tempInvs, areaWithInv.Keys.First(), areaDetails);
                if (CheckInvs(tempInvs))
                {
                    BuildStockupDetail(details, tempInvs);
                    return;
                }
            }

            // CheckInvs always runs here and rebuilds invMap; without older stock this condition
            // is false, so the area search below follows.
            if (CheckInvs(tempInvs) && useNotQuitTempInv)
            {
                BuildStockupDetail(details, tempInvs);
                return;
            }
            else
            {
                // Each area whose stock alone covers all remaining demand becomes a candidate.
                areaWithInv = BuildAreaInvs(tempInvs, areaDetails);
                foreach (var item in areaWithInv)
                {
                    if (CheckInvs(item.Value))
                    {
                        successAreaIds.Add(item.Key);
                    }
                }

                if (successAreaIds.Any())
                {
                    // 如果存在配置完毕的库存时
                    string areaId = GetMinSortArea(successAreaIds, areaDetails, date, orderFeature);
                    // FilterInv narrows the invs field, and the plan is then built over that
                    // narrowed list.
                    FilterInv(areaId, areaDetails);
                    BuildStockupDetail(details, invs);
                    return;
                }
                else
                {
                    // 当库存不足以应对区域的订单情况，按照订单的明细进行库存分配
                    BuildStockupDetailWhenInvShortage(details, invs);
                    return;
                }
            }

        }

        /// <summary>
        /// 取优先级中最小的区域库存
        /// </summary>
        /// <param name="tempInvs"></param>
        /// <param name="areaDetails"></param>
        /// <returns></returns>
        private List<vinventory> GetAreaInvs(List<vinventory> tempInvs, string areaId, List<area_detail> areaDetails)
        {
            // Returns the rows of tempInvs in one area's zones; unlike FilterInv it leaves invs
            // untouched.
            List<string> zoneIds = areaDetails.Where(n => n.AREA_ID == areaId).Select(n => n.ZONE_ID).Distinct().ToList();
            return tempInvs.Where(n => zoneIds.Contains(n.ZONE_ID)).ToList();
        }

        public void Stockup()
        {
            // The first lock is keyed by vehicle number and bound to the warehouse id before Lock;
            // the using declaration disposes it when Stockup exits, also on exceptions.
            using var locker = QuantumLockManagerProxy.GetQuantumLockManager("Stockup", vehicleNumber);
            // Recreated per call, so results from a previous run are dropped.
            processResult = new List<SyncResult>();

            locker.SetWhId(unity.GetWhGid());
            locker.Lock();

            // 取到对应的出库单
            SetVorder();

            // 判断出库单信息
            CheckOrder();

            // 初始化备货规则
            SetStockupRule();

            //  判断备货规则信息
            CheckStockupRule();

            // 获取备货的追踪明细
            GetTrackFields();

            // Ids of all selected orders; they also go to the background check at the end,
            // including orders that fail.
            List<string> orderIds = vorders.Select(n => n.SHIPPING_ORDER_ID).ToList();

            using var locker1 = QuantumLockManagerProxy.GetQuantumLockManager("Stockup");

            // 上锁
            foreach (var id in orderIds)
            {
                locker.Init(id);
                locker.Lock();
            }

            List<shipping_order> vorderaList = new List<shipping_order>();
            List<shipping_process> processs = new List<shipping_process>();
            List<shipping_process_list> processs_list = new List<shipping_process_list>();
            List<shipping_order_detail> order_details = new List<shipping_order_detail>();
            // Fill loads headers, processes, process lists and detail lines for all orders into
            // the lists passed in.
            relatedData.Fill(orderIds, vorderaList, processs, processs_list, order_details);

            // SKU data is cached per owner before the later steps run.
            CacheSkuInfo(order_details);

            // 缓存出库单备货信息
            CacheStockupInfo(order_details);

            // 拦截订单，出库单会标记状态
            InterceptOrder(order_details);

            // 获取明细取到对应的可用库存，直接缓存进行使用，也不用重新计算。
            CacheInvs(order_details);

            // 汇总数据后进行最后的过滤
            FilterInvs();

            // 判断库存是否未空
            CheckInv();

            // Demand per owner/SKU is built once inventory is final and before PreData, which
            // decrements it.
            BuildStockupMap(order_details);

            // Stock already claimed by unfinished stockup lines is deducted before any planning.
            GetAvailableInvs();

            PreData(order_details);

            // 缓存库位内容
            CacheLocs();

            // 初始化并设置处理选项
            var processOption = new ShippingOrderOptions
            {
                IsNotReloadDetail = true,
                IsNewUpdateOrder = true, // 这里很重要，设置完才能保存明细
                ProhibitWarningStatus = true,
                IsCreateStockupDetail = true // 多单备货同时执行时，备货状态可能受其他出库单备货影响，须显式指定创建备货明细
            };
            // 查询当前登陆人信息
            DTO_LOGIN_USER_INFO login = Utility.GetLoginUser();

            // 设置处理基础配置
            process.SetOptions(processOption);

            // The processor reads order data through relatedData, which the loop below repoints to
            // each order.
            process.SetRelatedData(relatedData);

            // Only orders with an entry in processData are processed; orders dropped by the
            // shortage rule already have their failure result.
            foreach (var skipItem in processData)
            {
                var orderId = skipItem.Key;
                try
                {
                    // 预先缓存的出库单
                    var shippingOrders = order_details.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList();

                    // Commits stay blocked during the order's processor steps and are released by
                    // ResetCommit just before Commit.
                    unitOfWorkWrap.ProhibitCommit();
                    process.DisabledAutoCommit();

                    // 缓存出库单
                    relatedData.Register(orderId);

                    relatedData.SetData(vorderaList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        processs.FirstOrDefault(n => n.ORDER_ID == orderId),
                        processs_list.Where(n => n.ORDER_ID == orderId).ToList(),
                        shippingOrders);

                    process.Init(orderId);
                    var stockups = skipItem.Value;
                    // An order with no planned lines is skipped without a result entry.
                    if (stockups == null || !stockups.Any())
                    {
                        continue;
                    }
                    process.SetProcessData(stockups);
                    process.Exceute(orderId);
                    // 准备将区域放到出库单订单的表头
                    UpdateOrderUdf(orderId, stockups.Select(n => n.LOC).Distinct().ToList());
                    var order = new ShippingOrderEditDTO();
                    // The event log entry is the order's list row mapped to the edit DTO and
                    // serialized as JSON.
                    WmsAutoMapper.Mapper.Map(vorders.FirstOrDefault(x => x.SHIPPING_ORDER_ID == orderId), order);
                    // 处理成功的订单保存备货日志
                    MessageTool.SaveEventLogToWms("WMS", "出库单备货", JsonSerializer.Serialize(order), login, unity, null, null, orderId);
                    // Commit runs once per order, after its execution, header update and log entry
                    // have all been done.
                    unitOfWorkWrap.ResetCommit();
                    unitOfWorkWrap.Commit();
                    processResult.Add(new SyncResult() { DATA_ID = orderId, IS_OK = "Y" });
                }
                catch (System.Exception ex)
                {
                    // A failing order is recorded with its stack trace as the message, and the
                    // loop moves on to the next order.
                    processResult.Add(new SyncResult() { DATA_ID = orderId, IS_OK = "N", ERROR_MSG = ex.StackTrace });
                    LogEx.LogError($"{orderId},备货失败,{ex}");
                }

            }

            // 异步检查
            new TaskContextWithWh(unity).RunAsync(wcx =>
             {
                 // 检查有缺陷的备货单
                 new DistributionCheckProcess(wcx).HungUpFaultyStockupDetailsAfterStockup(string.Join(",", orderIds));
             });
        }

        /// <summary>
        /// 更新出库单表头信息
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="locIds"></param>
        private void UpdateOrderUdf(string orderId, List<string> locIds)
        {
            // Points relatedData at the order so GetUdf returns that order's header UDF record.
            relatedData.Register(orderId);
            var udf = relatedData.GetUdf();
            // The first location whose cached area has a non-empty id sets SO_UDF11; the locations
            // were registered in locationData by CacheLocs beforehand.
            foreach (var loc in locIds)
            {
                locationData.Register(loc);
                var areaId = locationData.GetArea()?.AREA_ID;
                if (areaId.IsNotNullOrEmpty())
                {
                    udf.SO_UDF11 = areaId;
                    break;
                }
            }

        }

        public List<SyncResult> GetProcessResult()
        {
            // Null before the first Stockup call.
            return processResult;
        }

        /// <summary>
        /// 预解析并初始化货主的一些sku相关信息
        /// </summary>
        /// <param name="details"></param>
        private void CacheSkuInfo(List<shipping_order_detail> details)
        {
            // One cache call per owner, with that owner's distinct SKU ids.
            var customerSkuData = details.GroupBy(n => n.OWNER_ID);

            foreach (var item in customerSkuData)
            {
                string[] ownerSkuIds = item.Select(n => n.SKU_ID)
                                         .Distinct()
                                         .ToArray();

                ownerInfo.CacheOutboundSkuInfoWithReps(item.Key, ownerSkuIds);
            }
        }

        /// <summary>
        /// Failed entries only; null when Stockup has not run yet.
        /// </summary>
        public List<SyncResult> FailResults { get => this.processResult?.Where(n => n.IS_OK == "N").ToList(); }

        /// <summary>
        /// 缓存备货信息: per owner and SKU, the unfinished stockup lines (status 10/20 with an
        /// unpicked quantity) of the lines' SKUs, as the wave order stockup strategy caches them.
        /// </summary>
        private void CacheStockupInfo(List<shipping_order_detail> details)
        {
            // Rebuilt per run. Each owner's inner map holds only SKUs that have such lines.
            this.stockupeds = new Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>>();
            foreach (var propItem in details.GroupBy(n => n.OWNER_ID))
            {
                var ownerId = propItem.Key;
                var skuIds = propItem.Select(n => n.SKU_ID).Distinct().ToArray();
                this.stockupeds.Add(ownerId, this.repo.GetByQuery<shipping_stockup_detail>(n => n.OWNER_ID == ownerId
                && skuIds.Contains(n.SKU_ID) && new[] { 10, 20 }.Contains(n.STOCKUP_STATUS_SC)
                && (n.STOCKUP_QTY - n.PICKED_QTY) > (decimal?)0, true, true).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }
        }

        /// <summary>
        /// 获取明细对应的可用库存: the available stock of the lines' owners and SKUs.
        /// </summary>
        private void CacheInvs(List<shipping_order_detail> details)
        {
            // One query per owner; only rows with AVAILABLE_QTY above zero are loaded.
            invs = new List<vinventory>();
            foreach (var propItem in details.GroupBy(n => n.OWNER_ID))
            {
                var ownerId = propItem.Key;
                var skuIds = propItem.Select(n => n.SKU_ID).Distinct().ToList();
                invs.AddRange(this.repo.GetByQuery<vinventory>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID) && n.AVAILABLE_QTY > 0, true));
            }
        }

        /// <summary>
        /// 设置备货必须条件
        /// </summary>
        private void FilterInvs()
        {
            // Empty stock skips the location query; CheckInv then throws.
            if (invs.IsEmpty())
            {
                return;
            }
            List<string> locIds = invs.Select(x => x.LOC).Distinct().ToList();
            // Keeps only rows whose location has LOC_FLAG = OK.
            locIds = repo.GetByQuery<location>(x => locIds.Contains(x.LOC) && x.LOC_FLAG == "OK").Select(x => x.LOC).ToList();
            invs = invs.Where(x => locIds.Contains(x.LOC)).ToList();
        }

        private void CacheLocs()
        {
            // 获取订单明细里的库位
            var ids = processData.SelectMany(n => n.Value).Select(n => n.LOC).Distinct().ToList();
            // Registers every location used by a planned line so UpdateOrderUdf can read its area.
            locationData.RegisterIds(ids);
        }


        /// <summary>
        /// 验证库存是否足够
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckInv()
        {
            // Raised after location filtering and before any demand is built, so a run with no
            // usable stock stops here.
            if (invs == null || !invs.Any())
            {
                throw new BusinessException("无库存");
            }
        }
        private void GetTrackFields()
        {
            // Fields whose values must agree between a stock row and a stockup line.
            stockupTrackFields = stockupRuleDetails.Where(n => n.IS_STOCKUP_TRACKING == "Y")
                .Select(n => n.FIELD_ID).ToArray();
        }

        private void BuildStockupMap(List<shipping_order_detail> details)
        {
            stockupedMap = details.GroupBy(n => new { n.OWNER_ID, n.SKU_ID })
                .ToDictionary(n => n.Key.OWNER_ID + "|" + n.Key.SKU_ID, n => n.Sum(n => n.ORDER_QTY - n.STOCKUP_QTY).GetValueOrDefault());
        }

        private void BuildInvMap(List<vinventory> tempInvs)
        {
            // Available stock per the same key, rebuilt on each CheckInvs call from the pool being
            // checked.
            invMap = tempInvs.GroupBy(n => new { n.OWNER_ID, n.SKU_ID })
                .ToDictionary(n => n.Key.OWNER_ID + "|" + n.Key.SKU_ID, n => n.Sum(p => p.AVAILABLE_QTY).GetValueOrDefault());
        }


        /// <summary>
        /// 取出当前有调用者的库存
        /// </summary>
        /// <returns></returns>
        public void GetAvailableInvs()
        {
            // Groups rows by their tracking-field key, then lets each unfinished stockup line with
            // a location consume its unpicked quantity from rows of the same key, in list
            // sequence. Example: 8 unpicked against rows of 5 and 10 leaves 0 and 7.
            Dictionary<string, List<vinventory>> groupedInvs = new Dictionary<string, List<vinventory>>();
            foreach (var inv in invs)
            {
                // Construct a unique key based on the tracking fields
                string key = inv.GenerateUniqueKey(stockupTrackFields);
                if (!groupedInvs.ContainsKey(key))
                {
                    groupedInvs.Add(key, new List<vinventory>());
                }
                groupedInvs[key].Add(inv);
            }
            // Lines without a LOC do not consume stock here.
            var orders = stockupeds.SelectMany(n => n.Value).SelectMany(n => n.Value).Where(n => !string.IsNullOrEmpty(n.LOC));

            foreach (var order in orders.ToList())
            {
                // 取出明细，这些明细不缺库存
                var key = order.GenerateUniqueKey(stockupTrackFields);
                if (groupedInvs.ContainsKey(key))
                {
                    decimal needQty = CommonMethod.GetDecReduce(order.STOCKUP_QTY, order.PICKED_QTY);

                    if (needQty == 0)
                    {
                        continue;
                    }

                    foreach (var item in groupedInvs[key].Where(n => n.AVAILABLE_QTY > 0))
                    {
                        if (needQty > item.AVAILABLE_QTY)
                        {
                            needQty -= item.AVAILABLE_QTY.GetValueOrDefault();
                            item.AVAILABLE_QTY = 0;
                        }
                        else
                        {
                            item.AVAILABLE_QTY = CommonMethod.GetDecReduce(item.AVAILABLE_QTY, needQty);
                            needQty = 0;
                            break;
                        }
                    }
                }
            }

            // Fully claimed rows are dropped; the rest keep their reduced AVAILABLE_QTY.
            invs = groupedInvs.SelectMany(n => n.Value).Where(n => n.AVAILABLE_QTY > 0).ToList();
        }
        private bool CheckInvs(List<vinventory> tempInvs)
        {

            // Returns true only when every key in stockupedMap has pool stock at least equal to
            // its remaining demand; a key missing from the pool fails even when its remaining
            // demand is zero.
            BuildInvMap(tempInvs);
            foreach (var item in stockupedMap)
            {
                var key = item.Key;

                if (!invMap.ContainsKey(key) || item.Value > invMap[key])
                {
                    return false;
                }
            }


            return true;
        }

        public List<v_shipping_list> GetVOrders()
        {
            // Null if SetVorder has not loaded any orders.
            return vorders;
        }
    }
}
