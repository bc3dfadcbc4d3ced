/*
 * Stocks up shipping orders automatically by finding, for each order, one pallet (LPN) whose
 * inventory holds the order's SKUs at the ordered quantities. It then turns that inventory into
 * stockup detail rows for the stockup processor. JqAutoStockup turns comma-separated filters into
 * search conditions, picks order IDs oldest first and passes them to Stockup. Stockup takes a
 * warehouse-scoped no-wait lock, fills one shared CacheShippingOrderRelatedData for all orders and
 * then works through the orders one by one. For each order it gets candidate inventory from
 * GetAllocateInventoryDatas, builds rows with GenerateStockupDatas, executes the processor with
 * auto-commit disabled, and commits. A failing order resets the unit of work and the loop moves
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Inv.InvProvide;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using FunctionStatusProxyService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Processor;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class brisanixService : AppServiceBase
    {
        /// <summary>
        /// Used by GenerateStockupDatas to load stockup rule details in one query.
        /// </summary>
        private CrudRepositoryBase _repo;
        private CacheShippingOrderRelatedData _shippingRelatedData;
        /// <summary>
        /// Supplies the SKU-level and owner-level stockup rules, and is handed to the processor as
        /// owner data.
        /// </summary>
        private CacheOwnerInfo _ownerInfo;

        public brisanixService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork
            , UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // Dependencies come from the work context passed to the constructor, so they share its
            // scope.
            _repo = unity.Resolve<CrudRepositoryBase>();
            _shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        #region 属性

        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return Utility.GetLoginUser();
            }
        }

        #endregion 属性


        #region 缓存

        /// <summary>
        /// Warms the owner cache once per owner before the per-order loop. Example: lines for owner
        /// O1 with SKUs A, A and B make one call for O1 with [A, B].
        /// </summary>
        private void CacheSkuInfo(List<shipping_order_detail> details)
        {
            var _cacheOwner = Unity.Resolve<CacheOwnerInfo>();

            foreach (var group in details.GroupBy(n => n.OWNER_ID))
            {
                var skuIds = group.Select(n => n.SKU_ID).Distinct().ToArray();
                _cacheOwner.CacheOutboundSkuInfoWithReps(group.Key, skuIds);
            }
        }


        #endregion


        /// <summary>
        /// 自动备货
        /// </summary>
        /// <param name="ownerIds">货主ID</param>
        /// <param name="orderTypes">单据类型</param>
        /// <param name="orderCount">传入的单据量</param>
        /// <param name="execDays">执行几天内的单据</param>
        /// <param name="orderIds">订单ID</param>
        /// <param name="orderSearchWhere">订单查询条件</param>
        public void JqAutoStockup(string ownerIds, string orderTypes, int orderCount, int execDays, string orderIds, string orderSearchWhere, StockupOptions options)
        {
            //指定状态才可以备货，并且要指定货主，指定单据类型
            var orderTypeScs = orderTypes?.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            // Null or blank inputs give a null or empty list, and the matching condition is then
            // left out.
            var ownerIdAry = ownerIds?.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            // Only orders in New or Processing stockup status are picked when searching by
            // filters.
            var statusScList = new List<int>() { ProcessStatus.New, ProcessStatus.Processing };

            // Non-positive arguments fall back to defaults: 7 days and 100 orders.
            if (execDays <= 0)
            {
                execDays = 7;
            }

            if (orderCount <= 0)
            {
                orderCount = 100;
            }

            var dayTime = DateTime.Now;
            dayTime = Convert.ToDateTime(dayTime.ToString("yyyy-MM-dd 00:00:00"));

            var dayTimeMin = dayTime.AddDays(-1 * execDays);
            var orderIdAry = orderIds?.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();

            var search = new List<ConditionItem>();
            // Explicit order IDs replace every other filter: the date, type, owner and status
            // conditions are only built when no IDs are given.
            if (orderIdAry != null && orderIdAry.Any())
            {
                search.Add(new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.In,
                    Value = orderIdAry.ToArray()
                });
            }
            else
            {
                search.Add(new ConditionItem() { Field = "CREATED_DATE", Method = QueryMethod.GreaterThanOrEqual, Value = dayTimeMin });
                if (orderTypeScs != null && orderTypeScs.Any())
                {
                    search.Add(new ConditionItem()
                    {
                        Field = "ORDER_TYPE_SC",
                        Method = QueryMethod.In,
                        Value = orderTypeScs.ToArray()
                    });
                }
                if (ownerIdAry != null && ownerIdAry.Any())
                {
                    search.Add(new ConditionItem()
                    {
                        Field = "OWNER_ID",
                        Method = QueryMethod.In,
                        Value = ownerIdAry.ToArray()
                    });
                }
                // statusScList is always non-empty, so the status condition is always added in
                // this branch.
                if (statusScList != null && statusScList.Any())
                {
                    search.Add(new ConditionItem()
                    {
                        Field = "STOCKUP_STATUS_SC",
                        Method = QueryMethod.In,
                        Value = statusScList.ToArray()
                    });
                }
            }
            // Rows come oldest first with the order ID as tie-breaker, and orderSearchWhere is
            // passed as an extra condition or as an empty string when blank. Take caps the fetched
            // list to orderCount in memory.
            var databaseRecommendShippingOrderIds = CommonMethod.FetchAllData<v_shipping_list>(Unity, search, "CREATED_DATE ASC,SHIPPING_ORDER_ID ASC", 1000, true, !string.IsNullOrWhiteSpace(orderSearchWhere) ? orderSearchWhere : "").Select(s => s.SHIPPING_ORDER_ID).Take(orderCount).ToList();
            LogEx.LogInfo($"本次处理单据量，{databaseRecommendShippingOrderIds.Count}");
            // Stockup returns at once for an empty list, so no lock is taken when nothing matched.
            Stockup(databaseRecommendShippingOrderIds, options);
        }

        /// <summary>
        /// 备货
        /// </summary>
        /// <param name="shippingOrderIds">出库单IDs</param>
        private void Stockup(List<string> shippingOrderIds, StockupOptions options)
        {
            if (shippingOrderIds.Count == 0)
            {
                return;
            }

            // A null options argument becomes a default instance, so rule and device-task
            // overrides then come from its defaults.
            options = options ?? new StockupOptions();
            var shippingOrderProcessor = Unity.Resolve<StockupProcessor>();
            // The processor is told to create stockup detail rows from the data set on it later.
            shippingOrderProcessor.SetOptions(new ShippingOrderOptions() { IsCreateStockupDetail = true });
            var relatedData = Unity.Resolve<CacheShippingOrderRelatedData>();

            // The lock named "Stockup" is requested with NoWait. SetWhId scopes it to the current
            // warehouse and must run before Lock, and the using block releases it after all
            // orders.
            using (var nowelock = QuantumLockManagerProxy.GetQuantumLockManager("Stockup", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                nowelock.SetWhId(CommonMethod.GetWhGid(Unity));
                nowelock.Lock();

                var orders = new List<shipping_order>();
                var processes = new List<shipping_process>();
                var processLists = new List<shipping_process_list>();
                var details = new List<shipping_order_detail>();
                var vDetails = new List<v_shipping_detail_list>();
                // All orders are loaded into the shared cache in one call; each loop pass then
                // works on one of them.
                relatedData.Fill(shippingOrderIds, orders, orderProcess: processes, process: processLists
                   , details: details, vdetails: vDetails);

                // Owner SKU info is cached before any order is processed.
                CacheSkuInfo(details);

                foreach (var item in orders)
                {
                    try
                    {
                    // The details read below come from relatedData after this order is registered.
                    // An order with no detail lines makes First throw, which the catch logs.
                    relatedData.Register(item.SHIPPING_ORDER_ID);
                    var nowFirstDetail = relatedData.GetDetails().OrderBy(o => o.LINE_ID).First();

                    // Lines are summed per SKU with null quantities counted as 0. Example: A 2, A
                    // 3 and B 4 become {A, 5} and {B, 4}. The LPN filter compares inventory
                    // against these anonymous values by equality.
                    var nowDetails = relatedData.GetDetails().GroupBy(g => g.SKU_ID).Select(s => new
                    {
                        SKU_ID = s.Key,
                        ORDER_QTY = s.Sum(s1 => s1.ORDER_QTY ?? 0)
                    }).ToList();

                    //取 出库单的定量
                    var invDatas = GetAllocateInventoryDatas(relatedData, nowFirstDetail.LINE_ID, nowDetails.Sum(s => s.ORDER_QTY), options);
                    // With no candidate inventory the order is only logged and skipped; nothing is
                    // executed or committed for it.
                    if (invDatas == null || !invDatas.Any())
                    {
                        LogEx.LogInfo($"{C.R("SHIPPING_ORDER_ID")}:{item.SHIPPING_ORDER_ID},{C.R("Outbound_000203")},库存查询结果为空");
                        continue;
                    }

                    //获取匹配完全匹配SKU行的LPN，这里的算法，其实是建立在一个库区内，同一SKU只会出现在一个LPN上才能得到正确结果
                    var filterLpnInvs = invDatas.GroupBy(g => new { g.LPN_ID, g.SKU_ID })//先根据LPN、SKU分组，检测库存SKU和出库SKU能不能匹配
                                                .Where(w => nowDetails.Contains(new { SKU_ID = w.Key.SKU_ID, ORDER_QTY = w.Sum(s1 => s1.INV_QTY) }))
                                                .SelectMany(g => g.ToList()).ToList()
                                                .GroupBy(g => g.LPN_ID);//再以LPN聚合，是不是分配到同一托盘，且数量要相底
                    // An LPN is taken only when its kept inventory rows cover as many distinct SKUs
                    // as the order has, so every SKU of the order sits on that pallet
                    // with exactly the ordered total. Example: the order needs A×5 and B×3; an LPN
                    // holding A 5 and B 3 covers 2 SKUs and matches, while an LPN holding only A 5
                    // covers 1 SKU and is skipped. Only the first matching LPN is used.
                    if (filterLpnInvs.Any(w => w.Select(s => s.SKU_ID).Distinct().Count() == nowDetails.Count))
                    {
                        //筛选出产到了同一LPN上的
                        var filterInvs = filterLpnInvs.First(f => f.Select(s => s.SKU_ID).Distinct().Count() == nowDetails.Count).ToList();

                        //这里的LPN还有库存，先分配相应数量
                        var lstShippingStockupDetails = GenerateStockupDatas(relatedData, filterInvs, options);

                        // The one processor instance is reused for every order, so its data is set
                        // again before each Exceute. Auto-commit is off, so the writes wait for
                        // the Commit call below.
                        shippingOrderProcessor.SetRelatedData(relatedData);
                        shippingOrderProcessor.SetOwnerData(_ownerInfo);
                        shippingOrderProcessor.DisabledAutoCommit();
                        shippingOrderProcessor.SetProcessData(lstShippingStockupDetails);
                        shippingOrderProcessor.Exceute(item.SHIPPING_ORDER_ID);
                        // Each detail line of the order gets the same TRANSACTION_ID built from
                        // the first line. Example: order SO1 whose lowest line is 1 gets "SO1-1".
                        relatedData.GetDetails().ForEach(f => { f.TRANSACTION_ID = $"{nowFirstDetail.SHIPPING_ORDER_ID}-{nowFirstDetail.LINE_ID}"; });
                    }
                    else
                    {
                        // Orders whose inventory has no pallet covering all their SKUs are logged
                        // and skipped.
                        LogEx.LogInfo($"{C.R("SHIPPING_ORDER_ID")}:{item.SHIPPING_ORDER_ID},{C.R("Outbound_000203")},没有匹配的托盘库存");
                        continue;
                    }
                        // The event log is sent from the callback passed to Commit, on a task that
                        // receives its own work context.
                        this.Commit(() =>
                        {
                            MultiTaskFactory.RunTask(Unity, (taskUnity) =>
                            {
                                SendOrderStockupedMessage(taskUnity, new List<string>() { item.SHIPPING_ORDER_ID });
                            });
                        });
                    }
                    catch (Exception ex)
                    {
                        // The shared unit of work is reset, then the exception and the order ID
                        // are logged, and the loop goes on with the next order.
                        UnitOfWorkWrap.Reset();
                        LogEx.LogError(ex);
                        LogEx.LogError($"{C.R("SHIPPING_ORDER_ID")}:{item.SHIPPING_ORDER_ID},{C.R("备货")}{C.R("失败")}，{C.R("FAILED_INFO")}：{ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the orders from v_shipping_list by ID and maps them to edit DTOs. Each DTO is
        /// serialized to JSON and paired with its order ID, and the pairs are saved as "出库单备货"
        /// event logs with the current user, session and warehouse.
        /// </summary>
        private void SendOrderStockupedMessage(IWmsWorkContext unity, List<string> shippingOrderIds)
        {
            DTO_LOGIN_USER_INFO userInfo = Utility.GetLoginUser();
            string sessionId = Utility.GetUserSessionID();
            string wh_gid = CommonMethod.GetWhGid(unity);

            // The repository is resolved from the task's context passed in, not taken from the
            // field, so queries go through that context.
            var _repo = unity.Resolve<CrudRepositoryBase>();

            List<Tuple<string, string>> logData = WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<ShippingOrderEditDTO>>(_repo.GetByIDs((Expression<Func<v_shipping_list, string>>)((x) => x.SHIPPING_ORDER_ID), shippingOrderIds.ToList()))
                                                              .Select(x => new Tuple<string, string>(Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(x), x.SHIPPING_ORDER_ID)).ToList();
            MessageTool.SaveEventLogs("WMS", "出库单备货", logData, userInfo, sessionId, null, null, wh_gid, CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// 生成备货详细，这里的备货逻辑是根据
        /// 1. 先判断分配集合中库存的数量是否和订单数量总和一致，如果一直，表示可以匹配
        /// 2. 根据分配结果，匹配LPN和出库SKU完全匹配的行集合
        /// 3. 生成备货详细
        /// </summary>
        private List<shipping_stockup_detail> GenerateStockupDatas(CacheShippingOrderRelatedData relatedData, List<vinventory> invDatas, StockupOptions options)
        {
            var lstDatas = new List<shipping_stockup_detail>();
            var orderDetails = relatedData.GetDetails();
            // The stockup rule for each owner and SKU pair is taken in this order: the rule in
            // options, then the SKU rule, then the owner rule. It may end up null.
            var skuStockupRuleDatas = orderDetails.GroupBy(g => new { g.OWNER_ID, g.SKU_ID }).ToDictionary(k => k.Key, v => options?.StockupRuleId ??
                _ownerInfo.GetSkuRule(v.Key.OWNER_ID, v.Key.SKU_ID)?.STOCKUP_RULE_ID ??
                _ownerInfo.GetOwner(v.Key.OWNER_ID)?.STOCKUP_RULE_ID);
            var stockupRuleIds = skuStockupRuleDatas.Values.Distinct().ToList();

            // All detail rows of the rules in use are loaded in one query; .Result blocks until it
            // finishes.
            var stockupRuleDetails = _repo.GetByQueryAsync<stockup_rule_detail>(q => stockupRuleIds.Contains(q.STOCKUP_RULE_ID)).Result;
            foreach (var item in orderDetails)
            {
                var skuInvDatas = invDatas.Where(w => w.SKU_ID == item.SKU_ID).ToList();
                // The tracking fields are the FIELD_IDs of this line's rule details marked
                // IS_STOCKUP_TRACKING "Y". Only those fields are copied from inventory on the next
                // Extend calls.
                var stockupRuleFields = stockupRuleDetails.Where(w => w.STOCKUP_RULE_ID == skuStockupRuleDatas.First(f => f.Key.OWNER_ID == item.OWNER_ID && f.Key.SKU_ID == item.SKU_ID).Value && w.IS_STOCKUP_TRACKING == "Y").Select(s => s.FIELD_ID).ToList();
                // The sequence restarts for each order line and makes the suffix of LINE_ID.
                var line = 1;
                foreach (var inv in skuInvDatas.Where(w => w.AVAILABLE_QTY > 0))
                {
                    var data = new shipping_stockup_detail();
                    data.Extend(item);
                    data.Extend(inv, includeFields: stockupRuleFields.ToArray());
                    data.ORDER_LINE_ID = item.LINE_ID;
                    data.LINE_ID = (item.LINE_ID * 10000) + (line++);
                    // Example: ordered 5 against 8 available gives STOCKUP_QTY 5.
                    data.STOCKUP_QTY = Math.Min(item.ORDER_QTY ?? 0, inv.AVAILABLE_QTY ?? 0);

                    // The device-task flag is set only when the options ask for it.
                    if (options?.IsGenerateDeviceTask is true)
                    {
                        data.IS_CREATE_DEVICE_TASK = "Y";
                    }

                    // The shared inventory object is reduced, so later order lines of the same SKU
                    // see only what is left. Example: lines A 2 and A 3 on a row of 5 take 2, then
                    // 3.
                    inv.AVAILABLE_QTY = (inv.AVAILABLE_QTY) - (data.STOCKUP_QTY);
                    lstDatas.Add(data);
                }
            }
            return lstDatas;
        }

        /// <summary>
        /// 取库存信息
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="lineId">出库行ID：SHIPPING_ORDER_ID与 LINE_ID都进行查询</param>
        /// <returns></returns>
        private List<vinventory> GetAllocateInventoryDatas(CacheShippingOrderRelatedData relatedData, decimal lineId, decimal Surplus, StockupOptions options)
        {
            // All lookups use the view detail of the order's lowest line. The allocation rule in
            // options overrides the line's rule, while the rotation rule always comes from the
            // line.
            var detail = relatedData.GetVDetail(lineId);
            var allocate_rule_id = options?.AllocateRuleId ?? detail.ALLOCATE_RULE_ID;
            var rotation_rule_id = detail.ROTATION_RULE_ID;

            var _OutboundCommonMethod = Unity.Resolve<OutboundCommonMethod>();
            var _OutboundFunction = Unity.Resolve<OutboundFunction>();
            // The rotation rule is set on the common method before the allocation call that uses
            // it.
            _OutboundCommonMethod.SetAssignRotationRule(detail.ROTATION_RULE_ID);
            var loginUser = UserContext.GetLoginUser();
            // Allocation messages are collected under the key "orderId-lineId" and written out at
            // the end.
            var logId = $"{detail.SHIPPING_ORDER_ID}-{detail.LINE_ID}";
            Dictionary<string, List<string>> logs = new Dictionary<string, List<string>>();
            logs.Add(logId, new List<string>());

            var details = relatedData.GetDetails();
            List<string> skuIds = details.Select(s => s.SKU_ID).Distinct().ToList();
            var outboundOrderQtys = details.Select(s => s.ORDER_QTY).Distinct().ToList();
            // Candidate inventory is limited to rows whose quantity equals one of the order's line
            // quantities. Example: quantities 5, 3 and 5 give " AND INV_LOT_LOC_LPN_CASE.INV_QTY
            // IN (5,3)".
            var skulpnsWhere = string.Format(" AND INV_LOT_LOC_LPN_CASE.INV_QTY IN ({0})",string.Join(",", outboundOrderQtys.ToArray()));

            // Surplus is the total ordered quantity of the whole order. A result that is not this
            // dictionary type becomes null through the cast, and an empty list is returned.
            Dictionary<allocate_rule_detail, string> backdatas = _OutboundCommonMethod.PublicAllocateFunc(allocate_rule_id, detail, Surplus, Unity, UnitOfWork, loginUser.UserID, logs, logId, "", "Allocate", null, skuIds, skulpnsWhere) as Dictionary<allocate_rule_detail, string>;
            List<vinventory> lstInvs = new List<vinventory>();
            if (backdatas != null)
            {
                // The provider is built for this line from the allocation result, with allocation
                // switched off, and its inventory groups are flattened into one list.
                lstInvs = Unity.Resolve<IShippingOrderDetailAllocateInvProvideFactory>().Init(relatedData.GetDetail(lineId)).SetAllocateInfoList(backdatas, rotation_rule_id, detail.PACK_ID, Surplus).SetOutboundFunctionService(_OutboundFunction).SetOutboundCommonMethod(_OutboundCommonMethod)
                                                                     .SetLogList(logs[logId]).SetAllocateInv(false).Build().GetInvs().SelectMany(s => s).ToList();
            }
            // Collected messages are logged whether or not any inventory was found.
            var logInfos = logs.Values.SelectMany(s => s).ToList();
            AddLogs(logInfos);
            return lstInvs;
        }

        /// <summary>
        /// Writes each message as an info log, and does nothing for a null or empty list.
        /// </summary>
        private void AddLogs(List<string> logs)
        {
            if (logs == null || !logs.Any())
            {
                return;
            }
            logs.ForEach(f =>
            {
                LogEx.LogInfo(f);
            });
        }
    }
}
