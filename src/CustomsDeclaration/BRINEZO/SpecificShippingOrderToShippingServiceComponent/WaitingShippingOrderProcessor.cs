/*
 * Ships one outbound order by matching its open lines to stock that related [工单叫料单] orders with
 * the same external order number have already shipped, then passing the result through allocation,
 * picking and shipping. Shipping registers the order in the shared related-data cache, and
 * ShippingHandler then splits the order lines into groups. Lines whose owner and SKU never appear
 * in those shipped picks ship from the hedge location. The rest ship from the product-line
 * location, grouped by owner, SKU and whichever lot fields are filled. Each group is turned into
 * pick details against inventory, and the positive allocations run through the allocation, pick
 * and shipping processors in that order, all sharing one cache.
 */
using Microsoft.EntityFrameworkCore;

using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO.SpecificShippingOrderToShippingServiceComponent
{
    /// <summary>
    /// 通用 -订单类型控制 -工单叫料单发货处理
    /// </summary>
    partial class WaitingShippingOrderProcessor : AppServiceBase
    {
        /// <summary>
        /// Resolves every collaborator from the work context. The three order processors are held
        /// as fields so that ShippingHandler can chain their outputs.
        /// </summary>
        public WaitingShippingOrderProcessor(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            unityContainer = unity;
            repository = unity.Resolve<CrudRepositoryBase>();
            dataContext = unitOfWork.DataContext;
            allocationProcessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor>();
            pickProcessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor>();
            shippingProcessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor>();
            orderStatusSysCodeSetting = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, unity);
            relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        private IWmsWorkContext unityContainer;
        private CrudRepositoryBase repository;
        /// <summary>
        /// Used directly only by GetShippedPickList. All other reads go through the repository.
        /// </summary>
        private scmwmsContext dataContext;
        private SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor allocationProcessor;
        private SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor pickProcessor;
        private SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor shippingProcessor;
        /// <summary>
        /// Maps a numeric shipping-order status code to its display name in GetOrderStatus.
        /// </summary>
        private SysCodeSetting orderStatusSysCodeSetting;
        /// <summary>
        /// Shared cache keyed by the shipping order. Shipping registers it before anything reads
        /// Order or hands the cache to the processors.
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;
        /// <summary>
        /// 发货通知单
        /// </summary>
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// 外部订单单号
        /// </summary>
        public string EXTERNAL_ORDER_ID { get; set; }
        /// <summary>
        /// 物料线
        /// </summary>
        public string PRODUCT_LINE { get; set; }
        /// <summary>
        /// 物料线仓位
        /// </summary>
        public string PRODUCT_LINE_LOC { get; set; }
        /// <summary>
        /// 倒冲仓位
        /// </summary>
        public string HEDGE_LOC { get; set; }
        /// <summary>
        /// 订单数据
        /// </summary>
        private List<v_shipping_detail_list> OrderDetailList
        {
            get
            {
                // Loaded once on first access. The grouping methods later reassign it to a
                // shrinking working list, so its contents depend on how far grouping has gone.
                if (orderDetailList == null)
                {
                    orderDetailList = GetOrderDetailList();
                }
                return orderDetailList;
            }
            set { orderDetailList = value; }
        }
        List<v_shipping_detail_list> orderDetailList;

        /// <summary>
        /// The order's lines that are not cancelled or closed.
        /// </summary>
        private List<v_shipping_detail_list> GetOrderDetailList()
        {
            // Cancelled and closed lines are excluded, so they never reach grouping or allocation.
            var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            return repository.GetByQueryAsync<v_shipping_detail_list>(q => q.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID && !invalidStatus.Contains(q.ORDER_STATUS_SC), true).Result;
        }
        /// <summary>
        /// 获取入库单号
        /// </summary>
        /// <returns></returns>
        private List<string> GetReceiptIds(List<string> orderIds)
        {
            // Only part-received or received receipts count. Inventory is later restricted to
            // these receipts so that only stock that came in from the source orders is used.
            List<int> status = new List<int> { (int)ReceiptStatus.PartReceived, (int)ReceiptStatus.Received };
            return repository.GetQueryableByQuery<receipt>(q => orderIds.Contains(q.EXTERNAL_RECEIPT_ID) && status.Contains(q.RECEIPT_STATUS_SC), true).Select(s => s.RECEIPT_ID).ToList();
        }
        /// <summary>
        /// 发货
        /// </summary>
        public void Shipping()
        {
            LogEx.LogInfo($"工单用量单-出库单号[{SHIPPING_ORDER_ID}]外部订单号[{EXTERNAL_ORDER_ID}]进行发货处理");
            try
            {
                // Must come before ShippingHandler, because Order and all three processors read
                // the order through this cache.
                relatedData.Register(SHIPPING_ORDER_ID);
                ShippingHandler();
                LogEx.LogInfo($"完成发货逻辑");
                // Status is read back from the database after the processors have run, so the log
                // shows the outcome they persisted.
                var status = GetOrderStatus();
                LogEx.LogInfo($"发货处理后订单[{SHIPPING_ORDER_ID}]状态变更为[{status}]");
            }
            catch (Exception ex)
            {
                LogEx.LogError($"发货失败:{ex.Message}");
                throw ex;
            }
        }
        /// <summary>
        /// 发货处理
        /// </summary>
        private void ShippingHandler()
        {
            // Each guard below ends the run with only a log entry. No exception is thrown, so the
            // caller cannot tell an empty run from a successful one.
            if (!OrderDetailList.Any())
            {
                LogEx.LogError("没有获取到出库明细");
                return;
            }
            // With no shipped [工单叫料单] picks, nothing can be matched. The hedge grouping is never
            // reached in that case.
            if (!ShippedPickList.Any())
            {
                LogEx.LogError("没有获取到对应[工单叫料单]的发货明细");
                return;
            }
            // Grouping also removes the lines it takes from OrderDetailList. Any lines left over
            // after all five groupings are not shipped in this run.
            var shippingDetailGroupList = GetShippingDetailGroupList();
            if (!shippingDetailGroupList.Any())
            {
                LogEx.LogError("没有查询到匹配的出库明细");
                return;
            }
            List<ShippingPickDetailQueryDTO> allocateds = new List<ShippingPickDetailQueryDTO>();
            // The allocation processor is initialised here but receives its data only after the
            // loop, once every group has been evaluated.
            allocationProcessor.SetRelatedData(relatedData);
            allocationProcessor.Init(SHIPPING_ORDER_ID);
            foreach (var orderGroup in shippingDetailGroupList)
            {
                if (orderGroup.ShippingOrderDetails.Any())
                {
                    List<ShippingPickDetailQueryDTO> pickDetailDTO = new List<ShippingPickDetailQueryDTO>();
                    decimal inventoryQTY = 0;

                    // A group with source picks is capped by what those picks shipped.
                    // Hedge-location groups never get ShippingOrdePickList, so they take the
                    // overload without source picks.
                    if (orderGroup.ShippingOrdePickList != null && orderGroup.ShippingOrdePickList.Any())
                    {
                        pickDetailDTO.AddRange(GenerateShippingPickDetails(orderGroup.ShippingOrderDetails, orderGroup.ShippingOrdePickList, orderGroup.ShippingLOC, out inventoryQTY));
                    }
                    else
                    {
                        pickDetailDTO.AddRange(GenerateShippingPickDetails(orderGroup.ShippingOrderDetails, orderGroup.ShippingLOC, out inventoryQTY));
                    }

                    if (pickDetailDTO.Any())
                    {
                        // Records every generated line, including those with zero allocation, and
                        // a null ORDER_LINE_ID becomes 0. Only positive allocations go on to the
                        // processors.
                        orderGroup.ShippingDetailLineAllocatedInfoList = pickDetailDTO.Select(x => new ShippingDetailLineAllocatedInfo { LineId = x.ORDER_LINE_ID ?? 0, AllocatedQty = x.ALLOCATED_QTY ?? 0 }).ToList();
                        allocateds.AddRange(pickDetailDTO.Where(x => x.ALLOCATED_QTY > 0));
                    }

                    // Total available stock found at the group's location, kept for the logged
                    // group data even when nothing was allocated.
                    orderGroup.InventoryQTY = inventoryQTY;
                }
            }
            LogEx.LogInfo($"发货数据");
            new { SHIPPING_ORDER_ID, EXTERNAL_ORDER_ID, shippingDetailGroupList }.LogObject();

            // If no group got a positive allocation, the run stops before any processor changes
            // data.
            if (!allocateds.Any())
            {
                LogEx.LogInfo($"当前出库单没有可发货的数据");
                return;
            }
            LogEx.LogInfo($"开始分配");
            // The three processors run as a chain. The PickDetails from allocation feed picking,
            // and the PickDetails from picking feed shipping, so their order cannot change.
            allocationProcessor.SetProcessData(allocateds);
            allocationProcessor.Exceute(SHIPPING_ORDER_ID);

            LogEx.LogInfo($"开始拣货");
            pickProcessor.SetRelatedData(relatedData);
            pickProcessor.Init(SHIPPING_ORDER_ID);
            pickProcessor.SetProcessData(allocationProcessor.PickDetails);
            pickProcessor.Exceute(SHIPPING_ORDER_ID);

            LogEx.LogInfo($"开始发货");
            shippingProcessor.SetRelatedData(relatedData);
            shippingProcessor.Init(SHIPPING_ORDER_ID);
            shippingProcessor.SetProcessData(pickProcessor.PickDetails);
            shippingProcessor.Exceute(SHIPPING_ORDER_ID);
        }

        /// <summary>
        /// 订单数据
        /// </summary>
        public shipping_order Order
        {
            get
            {
                // Valid only after relatedData.Register has run for this order in Shipping.
                return relatedData.GetOrder();
            }
        }

        public List<vinventory> NowInvDatas
        {
            get
            {
                // Created on first access and never reset. Positive-stock rows from every
                // GenerateShippingPickDetails call on this instance are added to it.
                if (nowInvDatas == null)
                {
                    nowInvDatas = new List<vinventory>();
                }
                return nowInvDatas;
            }
        }
        List<vinventory> nowInvDatas;
        /// <summary>
        /// 组织出库单拣货明细
        /// </summary>
        /// <param name="details"></param>
        /// <param name="fromPickDetails"></param>
        /// <param name="loc"></param>
        /// <param name="inventoryAvailableQty"></param>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GenerateShippingPickDetails(List<shipping_order_detail> details, List<v_shipping_pick_list> fromPickDetails, string loc, out decimal inventoryAvailableQty)
        {
            LogEx.LogInfo($"有来源拣货明细组织拣货信息");
            inventoryAvailableQty = 0;
            // This is a separate processor type from the allocationProcessor field, and the local
            // name hides that field. It is used only to work out each line's lot and to match
            // inventory.
            var allocationProcessor = Unity.Resolve<SCM.WMS7.Service.Common.Processor.AllocationProcessor>();
            List<ShippingPickDetailQueryDTO> results = new List<ShippingPickDetailQueryDTO>();
            // Sums the shipped quantity per owner, SKU, external lot and attribute 01. For
            // example, two source picks of 6 and 4 with the same key give 10, which is the most
            // that all lines together may take for that key.
            var fromPickDict = fromPickDetails.GroupBy(g => new { g.OWNER_ID, g.SKU_ID, g.EXTERNAL_LOT, g.LOT_ATTR01 }).ToDictionary(k => k.Key, v => v.Sum(s => s.SHIPPED_QTY));
            var ownerIds = fromPickDetails.Select(s => s.OWNER_ID).Distinct().ToList();
            var skuIds = fromPickDetails.Select(s => s.SKU_ID).Distinct().ToList();
            var extLots = fromPickDetails.Select(s => s.EXTERNAL_LOT).Distinct().ToList();
            var lotAttr01s = fromPickDetails.Select(s => s.LOT_ATTR01).Distinct().ToList();
            // Receipts are looked up by using the source shipping order IDs as external receipt
            // IDs.
            var receiptIds = GetReceiptIds(fromPickDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList());
            LogEx.LogInfo($"根据来料单据查询入库单：{receiptIds.JsonSerializer()}");
            // Inventory must match every key field, one of those receipts and the group's
            // location.
            var inventoryList = repository.GetByQueryAsync<vinventory>(q => ownerIds.Contains(q.OWNER_ID) && skuIds.Contains(q.SKU_ID) && extLots.Contains(q.EXTERNAL_LOT) && lotAttr01s.Contains(q.LOT_ATTR01) && receiptIds.Contains(q.RECEIPT_ID) && q.LOC == loc).Result;
            if (inventoryList == null || !inventoryList.Any())
            {
                return results;
            }

            // A null available quantity counts as 0. A total of 0 or less means nothing can be
            // picked, so an empty list is returned.
            inventoryAvailableQty = inventoryList.Sum(x => x.AVAILABLE_QTY.GetValueOrDefault());
            if (inventoryAvailableQty <= 0)
            {
                return results;
            }

            // Quantity already allocated per key across the lines of this call. It keeps later
            // lines from going over the shipped cap. It is local to the call, so the cap holds per
            // group only.
            Dictionary<string, decimal> alloatedDict = new Dictionary<string, decimal>();
            foreach (var d in details)
            {
                var detailData = WmsAutoMapper.Mapper.Map<shipping_order_detail, ShippingOrderDetailQueryDTO>(d);
                allocationProcessor.SetProcessData(d);
                // The lot comes from the allocation processor after SetProcessData, not directly
                // from the order line.
                var extLot = allocationProcessor.Lot.EXTERNAL_LOT;
                var lotAttr01 = allocationProcessor.Lot.LOT_ATTR01;
                detailData.Extend(allocationProcessor.Lot);
                LogEx.LogInfo($"订单明细：{detailData.JsonSerializer()}");
                // A blank lot or attribute on the line acts as a wildcard, so the line can draw
                // from any source key with the same owner and SKU. Keys with no shipped quantity
                // are dropped.
                var pickDict = fromPickDict.Where(w => w.Key.OWNER_ID == d.OWNER_ID && w.Key.SKU_ID == d.SKU_ID && (string.IsNullOrWhiteSpace(extLot) || w.Key.EXTERNAL_LOT == extLot) && (string.IsNullOrWhiteSpace(lotAttr01) || w.Key.LOT_ATTR01 == lotAttr01) && w.Value > 0).ToDictionary(k => k.Key, v => v.Value);
                LogEx.LogInfo($"拣货信息：{pickDict.JsonSerializer()}");
                if (pickDict.Any(a => a.Value > 0))
                {
                    // Open quantity still to allocate, built by CommonMethod.GetDecReduce from the
                    // line's order, allocated, picked and shipped quantities.
                    var detailActualQty = CommonMethod.GetDecReduce(d.ORDER_QTY, d.ALLOCATED_QTY, d.PICKED_QTY, d.SHIPPED_QTY);
                    foreach (var item in pickDict)
                    {
                        if (item.Value <= 0)
                        {
                            continue;
                        }
                        // The remaining cap for this key is the shipped total minus what earlier
                        // lines took. For example, shipped 10 with 4 already allocated leaves 6.
                        decimal inventoryQTY = item.Value;
                        var skuKey = CommonMethod.GenerateUniqueKey(item.Key.OWNER_ID, item.Key.SKU_ID, item.Key.EXTERNAL_LOT, item.Key.LOT_ATTR01);
                        if (alloatedDict.ContainsKey(skuKey))
                        {
                            inventoryQTY -= alloatedDict[skuKey];
                        }
                        // If the line still needs 8 and the cap is 6, then 6 is requested.
                        // MatchInventory receives this by ref and matches it against inventory
                        // rows with exactly this key.
                        decimal pickQTY = Math.Min(detailActualQty, inventoryQTY);
                        var matchResult = allocationProcessor.MatchInventory(inventoryList.Where(w => w.OWNER_ID == item.Key.OWNER_ID && w.SKU_ID == item.Key.SKU_ID && w.EXTERNAL_LOT == item.Key.EXTERNAL_LOT && w.LOT_ATTR01 == item.Key.LOT_ATTR01).ToList(), ref pickQTY);
                        LogEx.LogInfo($"组织返回拣货信息：{matchResult.JsonSerializer()}");
                        // The line's need and the key's running total both go down by what was
                        // actually allocated, which can be less than requested.
                        detailActualQty -= matchResult.Sum(s => s.ALLOCATED_QTY ?? 0);
                        if (alloatedDict.ContainsKey(skuKey))
                        {
                            alloatedDict[skuKey] += matchResult.Sum(s => s.ALLOCATED_QTY ?? 0);
                        }
                        else
                        {
                            alloatedDict.Add(skuKey, matchResult.Sum(s => s.ALLOCATED_QTY ?? 0));
                        }
                        results.AddRange(matchResult);
                        // Once the line is fully covered, the remaining source keys are left for
                        // later lines.
                        if (detailActualQty <= 0)
                        {
                            break;
                        }
                    }
                }
            }
            // Only rows that still show positive availability are kept in NowInvDatas.
            NowInvDatas.AddRange(inventoryList.Where(w => (w.AVAILABLE_QTY ?? 0) > 0));
            return results;
        }

        /// <summary>
        /// 组织出库单拣货明细
        /// </summary>
        /// <param name="details"></param>
        /// <param name="loc"></param>
        /// <param name="inventoryAvailableQty"></param>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GenerateShippingPickDetails(List<shipping_order_detail> details, string loc, out decimal inventoryAvailableQty)
        {
            LogEx.LogInfo($"无来源拣货明细组织拣货信息");
            inventoryAvailableQty = 0;
            // Works like the overload with source picks, but there is no shipped-quantity cap and
            // no receipt filter. Stock is limited only by owner, SKU, location and lot.
            var allocationProcessor = Unity.Resolve<SCM.WMS7.Service.Common.Processor.AllocationProcessor>();
            List<ShippingPickDetailQueryDTO> results = new List<ShippingPickDetailQueryDTO>();
            var orderIds = details.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            var lineIds = details.Select(s => s.LINE_ID).Distinct().ToList();


            // Lot and owner values are taken from a fresh view query for these lines, not from the
            // shipping_order_detail objects passed in.
            var orderDetailList = repository.GetByQueryAsync<v_shipping_detail_list>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID), true).Result;

            var ownerIds = orderDetailList.Select(s => s.OWNER_ID).Distinct().ToList();
            var skuIds = orderDetailList.Select(s => s.SKU_ID).Distinct().ToList();
            // Null lots are dropped. If any line has a blank lot, the lot filter is skipped entirely
            // so that line can draw on stock of any lot.
            var extLots = orderDetailList.Select(s => s.EXTERNAL_LOT).Distinct().RemoveNull().ToList();
            var lotAttr01s = orderDetailList.Select(s => s.LOT_ATTR01).Distinct().RemoveNull().ToList();
            var inventoryListQuery = repository.GetQueryableByQuery<vinventory>(
                q => ownerIds.Contains(q.OWNER_ID) &&
                skuIds.Contains(q.SKU_ID) &&
                 q.LOC == loc, true);
            if (extLots.Any() && !orderDetailList.Any(a => string.IsNullOrWhiteSpace(a.EXTERNAL_LOT)))
            {
                inventoryListQuery = inventoryListQuery.Where(w => extLots.Contains(w.EXTERNAL_LOT));
            }
            if (lotAttr01s.Any() && !orderDetailList.Any(a => string.IsNullOrWhiteSpace(a.LOT_ATTR01)))
            {
                inventoryListQuery = inventoryListQuery.Where(w => lotAttr01s.Contains(w.LOT_ATTR01));
            }
            var inventoryList = inventoryListQuery.ToListAsync().Result;

            if (inventoryList == null || !inventoryList.Any())
            {
                return results;
            }

            inventoryAvailableQty = inventoryList.Sum(x => x.AVAILABLE_QTY.GetValueOrDefault());
            if (inventoryAvailableQty <= 0)
            {
                return results;
            }

            foreach (var d in details)
            {
                var detailData = WmsAutoMapper.Mapper.Map<shipping_order_detail, ShippingOrderDetailQueryDTO>(d);
                allocationProcessor.SetProcessData(d);
                detailData.Extend(allocationProcessor.Lot);
                LogEx.LogInfo($"订单明细：{detailData.JsonSerializer()}");
                // No running total across lines here. Each line asks MatchInventory for its full
                // open quantity against the shared inventory list.
                var detailActualQty = CommonMethod.GetDecReduce(d.ORDER_QTY, d.ALLOCATED_QTY, d.PICKED_QTY, d.SHIPPED_QTY);

                // A blank lot or attribute on the line matches inventory of any value in that
                // field, just as in the query filters above.
                var matchResult = allocationProcessor.MatchInventory(inventoryList.Where(w => w.OWNER_ID == detailData.OWNER_ID && w.SKU_ID == detailData.SKU_ID && (string.IsNullOrWhiteSpace(detailData.EXTERNAL_LOT) || w.EXTERNAL_LOT == detailData.EXTERNAL_LOT) && (string.IsNullOrWhiteSpace(detailData.LOT_ATTR01) || w.LOT_ATTR01 == detailData.LOT_ATTR01)).ToList(), ref detailActualQty);
                LogEx.LogInfo($"组织返回拣货信息：{matchResult.JsonSerializer()}");
                results.AddRange(matchResult);
            }
            // Positive-stock rows go into the same NowInvDatas list as in the overload with source
            // picks.
            NowInvDatas.AddRange(inventoryList.Where(w => (w.AVAILABLE_QTY ?? 0) > 0).ToList());
            return results;
        }

        public string GetOrderStatus()
        {
            // FirstOrDefault returns the type's default if the order row is missing, and that
            // value is then looked up like any other code.
            var status = repository.GetQueryableByQuery<shipping_order>(x => x.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID, false)
               .Select(x => x.ORDER_STATUS_SC)
               .FirstOrDefault();

            return orderStatusSysCodeSetting.GetDetailName(status.ToString());
        }

        /// <summary>
        /// 获取发货组数据
        /// </summary>
        /// <returns></returns>
        private List<ShippingDetailGroupInfo> GetShippingDetailGroupList()
        {
            List<ShippingDetailGroupInfo> groups = new List<ShippingDetailGroupInfo>();
            // The hedge group is built first. It removes lines that have no shipped owner and SKU
            // match, so the lot groups below see only lines that have one.
            groups.AddRange(GetHedgeLocDetailGroup());

            LogEx.LogInfo($"外部批号和批次属性01都不为空都参与计算");
            // The four predicates split the remaining lines by whether the external lot and
            // attribute 01 are blank, so each line falls into exactly one of them. The line key
            // and the shipped-pick key use the same fields so that they can be compared.
            var group01 = GetDetailGroup(
                x => !string.IsNullOrWhiteSpace(x.EXTERNAL_LOT) && !string.IsNullOrWhiteSpace(x.LOT_ATTR01),
                x => new { x.OWNER_ID, x.SKU_ID, x.EXTERNAL_LOT, x.LOT_ATTR01 },
                x => new { x.OWNER_ID, x.SKU_ID, x.EXTERNAL_LOT, x.LOT_ATTR01 });
            groups.AddRange(group01);


            LogEx.LogInfo($"外部批号不为空,批次属性01为空,外部批号参与计算");
            var group02 = GetDetailGroup(
                x => !string.IsNullOrWhiteSpace(x.EXTERNAL_LOT) && string.IsNullOrWhiteSpace(x.LOT_ATTR01),
                x => new { x.OWNER_ID, x.SKU_ID, x.EXTERNAL_LOT },
                x => new { x.OWNER_ID, x.SKU_ID, x.EXTERNAL_LOT });
            groups.AddRange(group02);

            LogEx.LogInfo($"外部批号为空,批次属性01不为空,批次属性01参与计算");
            var group03 = GetDetailGroup(
                x => string.IsNullOrWhiteSpace(x.EXTERNAL_LOT) && !string.IsNullOrWhiteSpace(x.LOT_ATTR01),
                x => new { x.OWNER_ID, x.SKU_ID, x.LOT_ATTR01 },
                x => new { x.OWNER_ID, x.SKU_ID, x.LOT_ATTR01 });
            groups.AddRange(group03);

            LogEx.LogInfo($"外部批号为空,批次属性01为空,只有货品货主参与计算");
            // Lines with both lot fields blank are grouped only by owner and SKU, so they can
            // match shipped picks of any lot.
            var group04 = GetDetailGroup(
                x => string.IsNullOrWhiteSpace(x.EXTERNAL_LOT) && string.IsNullOrWhiteSpace(x.LOT_ATTR01),
                x => new { x.OWNER_ID, x.SKU_ID },
                x => new { x.OWNER_ID, x.SKU_ID });
            groups.AddRange(group04);

            return groups;
        }
        /// <summary>
        /// 获取倒冲库位组数据（没有被订单[工单叫料单]领的数据）
        /// </summary>
        /// <returns></returns>
        private List<ShippingDetailGroupInfo> GetHedgeLocDetailGroup()
        {
            List<ShippingDetailGroupInfo> results = new List<ShippingDetailGroupInfo>();
            if (!OrderDetailList.Any())
            {
                return results;
            }
            // A line goes here only when no shipped pick has its owner and SKU at all, whatever
            // the lot.
            var preDetailList = OrderDetailList.Where(x => !ShippedPickList.Any(n => n.OWNER_ID == x.OWNER_ID && n.SKU_ID == x.SKU_ID)).ToList();
            if (preDetailList.Any())
            {
                // These groups ship from HEDGE_LOC and carry no source picks, which sends them to
                // the overload without source picks later.
                results = preDetailList.GroupBy(x => new
                {
                    x.OWNER_ID,
                    x.SKU_ID
                })
                    .Select(x => new ShippingDetailGroupInfo
                    {
                        GroupKey = new ShippingDetailGroupKey(x.Key),
                        Description = x.Key.ToString() + $"没有在[工单叫料单]中发过货,统一在[倒冲库位{HEDGE_LOC}]货位发货",
                        ShippingLOC = HEDGE_LOC,
                        OrderQTY = x.Sum(n => n.ORDER_QTY ?? 0),
                        ShippingOrderDetailList = x.ToList()
                    }).ToList();

                // Takes the hedge lines out of the working list so that the lot groups do not
                // process them again.
                OrderDetailList = OrderDetailList.Except(preDetailList).ToList();
            }
            return results;
        }

        private List<ShippingDetailGroupInfo> GetDetailGroup
            (Func<v_shipping_detail_list, bool> findDetailFunc,
            Func<v_shipping_detail_list, object> buildShippingGroupKeyFunc,
            Func<v_shipping_pick_list, object> buildShippedGroupKeyFunc
            )
        {
            List<ShippingDetailGroupInfo> results = new List<ShippingDetailGroupInfo>();
            if (!OrderDetailList.Any())
            {
                return results;
            }
            // The predicate chooses which lines this lot case handles. The two key builders must
            // produce matching shapes for the Equals comparison below.
            var preDetailList = OrderDetailList.Where(x => findDetailFunc(x)).ToList();
            if (preDetailList.Any())
            {
                // Every group from this method ships at PRODUCT_LINE_LOC. Keys are wrapped in
                // ShippingDetailGroupKey through dynamic dispatch on the anonymous type.
                var shippingGroup = preDetailList.GroupBy(x => buildShippingGroupKeyFunc(x))
                    .Select(x => new ShippingDetailGroupInfo
                    {
                        GroupKey = new ShippingDetailGroupKey((dynamic)x.Key),
                        ShippingLOC = PRODUCT_LINE_LOC,
                        OrderQTY = x.Sum(n => n.ORDER_QTY ?? 0),
                        ShippingOrderDetailList = x.ToList()
                    }).ToList();

                // Shipped picks are grouped with the same fields, so a pick of any lot joins the
                // owner and SKU group when the line's lot fields are blank.
                var shippedGroup = ShippedPickList.GroupBy(x => buildShippedGroupKeyFunc(x))
                    .Select(x => new { GroupKey = new ShippingDetailGroupKey((dynamic)x.Key), PickDetails = x.ToList() }).ToList();

                foreach (var groupInfo in shippingGroup)
                {
                    // A line group with no matching shipped group is not added, and its lines stay
                    // in OrderDetailList without being shipped.
                    var sg = shippedGroup.FirstOrDefault(x => x.GroupKey.Equals(groupInfo.GroupKey));
                    LogEx.LogInfo("shippedGroup,"+sg.JsonSerializer());
                    // 有来源的
                    if (sg!=null&&sg.PickDetails!=null&&sg.PickDetails.Any())
                    {
                        // Only picks with a positive shipped quantity become sources, so a matched
                        // group can still end up with an empty source list.
                        groupInfo.ShippingOrdePickList = sg.PickDetails.Where(w => w.SHIPPED_QTY > 0).ToList();
                        // Matched lines are taken out of the working list. OrderDetailList is left
                        // holding only unmatched lines.
                        OrderDetailList = OrderDetailList.Except(groupInfo.ShippingOrderDetailList).ToList();
                        LogEx.LogInfo("groupInfo,"+groupInfo.JsonSerializer());
                        results.Add(groupInfo);
                    }
                }
            }
            return results;
        }
        /// <summary>
        /// 获取发货的工单拣货数据
        /// </summary>
        /// <returns></returns>
        private List<v_shipping_pick_list> GetShippedPickList()
        {
            // The order types that count as [工单叫料单] come from the GD order-type settings rather
            // than being fixed in code.
            OrderTypeSettingInfo orderType = new GDOrderTypeSetting(Unity).Get("工单叫料单");
            LogEx.LogInfo($"根据外部单号[{EXTERNAL_ORDER_ID}]查询状态为[部分发货、发货]且出库单类型为[{orderType.Types}]的工单叫料单发货明细");
            // Only orders that are part shipped or shipped count, so their SHIPPED_QTY is what
            // sets the cap per key.
            int[] orderStatus = { OrderStatus.PartShipped, OrderStatus.Shipped };
            // Read without change tracking and linked only by EXTERNAL_ORDER_ID, so picks from
            // several source orders can be mixed in here.
            var shippedPickList = dataContext.v_shipping_pick_list
                .AsNoTracking()
                .Where(pick => pick.EXTERNAL_ORDER_ID == EXTERNAL_ORDER_ID
                && orderStatus.Contains(pick.ORDER_STATUS_SC)
                && orderType.TypeList.Contains(pick.ORDER_TYPE_SC)).ToList();
            if (shippedPickList.Any())
            {
                shippedPickList.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList().LogObject();
            }
            return shippedPickList;
        }
        private List<v_shipping_pick_list> ShippedPickList
        {
            get
            {
                // Queried once and cached. ShippingHandler, the hedge grouping and every
                // GetDetailGroup call all reuse the same list.
                if (shippedPickList == null)
                {
                    shippedPickList = GetShippedPickList();
                }
                return shippedPickList;
            }
            set { shippedPickList = value; }
        }
        List<v_shipping_pick_list> shippedPickList;
    }
}
