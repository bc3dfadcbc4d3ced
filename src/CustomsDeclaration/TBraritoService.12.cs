/*
 * Ranks customer consolidation areas for a shipping container, allocates stockup rows into pick
 * details for their shipping orders, and validates a return-receipt LPN. GetLocationConvergeIds
 * loads the container's orders and the free customer areas, then calls RuleFilter to test each
 * area's filter rules against those orders. StockupAllocate runs its checks, builds stockup pick
 * info and locks each order for the SKU. It then generates pick details per order line before
 * opening a transaction, and runs both processors per order inside it. After commit it starts a
 * wave update. CheckYLAllocateAndPick is a standalone guard on an order detail's state and on an
 * existing pick with the same udf1.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.WebWork;

using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Dapper;
using SCM.WMS7.Service.Common.Ajax;
using SCM.WMS7.Service.Common;
using Quantum.Log.ILog;
using SCM.WMS7.Proxy.ThirdParty;
using Quantum.Framework;
using System.Linq.Dynamic.Core;
using Quantum.FrameWorkCore.QtCloud;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.Proxy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Transactions;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Proxy.Mobile;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Printing;
using Quantum.FrameWorkCore.Log;
using Quantum.Message;
using SCM.WMS7.DTO.API.Bwms_Log;
using Quantum.Framework.Core;
using SCM.WMS7.DTO.ChargeSave;
using SCM.WMS7.DTO.API.TMS7;
using SCM.WMS7.Resource.WMSService;
using Pipelines.Sockets.Unofficial;
using SCM.WMS7.DTO.FtpIntf;
using SCM.WMS7.DTO.Mqtt;
using SCM.WMS7.Proxy.WES;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DataAccess;
using SCM.WMS7.Service.Job.WaitPrepareDetail;
using Object = System.Object;
using SCM.WMS7.Service.Common.BusinessService;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.StockupProcessor;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        /// <summary>
        /// Supplies the database context on which StockupAllocate begins its transaction.
        /// </summary>
        private UnitOfWork<Model.Models.scmwmsContext> _unitOfWork;

        /// <summary>
        /// 取得集貨區標籤
        /// </summary>
        /// <param name="containerId">容器號</param>
        /// <returns></returns>
        public List<string> GetLocationConvergeIds(string containerId)
        {
            // An unknown container returns an empty list, not the default ranking of areas.
            shipping_container container = _repo.GetByID<shipping_container>(containerId);
            if (container == null)
                return new List<string>();

            //根據容器明細取得出貨單訂單號
            List<string> orderIds = _repo.GetQueryableByQuery<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == containerId).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();

            //有效狀態以時間倒序獲取集貨區
            string locConvergeMode = LocConvergeStyle.Customer.ToString();//只有客戶集貨區才匹配
            // Only free, active, customer-mode areas are candidates. Their
            // CARGO_ORDER-then-LOC_CONVERGE order is the ranking returned when nothing matches.
            List<location_converge> activeLocConverges = _repo.GetQueryableByQuery<location_converge>(x => x.LOC_CONVERGE_Mode == locConvergeMode && x.LOC_CONVERGE_STATUS == LocConvergeStatus.Free && x.IS_ACTIVE == "Y").OrderBy(x => x.CARGO_ORDER).ThenBy(x => x.LOC_CONVERGE).ToList();
            //获取LOC_CONVERGE 可以排重
            List<string> locConverges = activeLocConverges.Select(x => x.LOC_CONVERGE).Distinct().ToList();

            // Filters and order views stay null when the container has no detail rows. The loop
            // then judges areas by customer alone.
            List<location_converge_order_filter> converge_Order_Filters = null;
            List<v_shipping_list> vOrders = null;
            if (orderIds.Any())
            {
                // Filters for every candidate area are fetched in one query and split per area
                // inside the loop.
                converge_Order_Filters = _repo.GetByIDs<location_converge_order_filter>(x => x.LOC_CONVERGE, locConverges);//筛选条件明细,获取过滤条件的时候不排除条件为空的情况
                vOrders = _repo.GetByIDs<v_shipping_list>(x => x.SHIPPING_ORDER_ID, orderIds);//出貨訂單資訊

            }

            List<location_converge> matchResult = new List<location_converge>();

            //先將客戶為空或與容器客戶一致的集貨區加入匹配
            List<location_converge> customerMatchLocConverges = activeLocConverges.Where(x => string.IsNullOrWhiteSpace(x.CUSTOMER_ID) || (x.CUSTOMER_ID == container.CUSTOMER_ID)).ToList();

            // An area that has filters is decided only by RuleFilter. An area without filters is
            // preferred only if it names a customer, which by the query above equals the
            // container's. A blank-customer area without filters is never preferred.
            foreach (var item in customerMatchLocConverges)
            {
                if (converge_Order_Filters != null && converge_Order_Filters.Any())
                {
                    //檢視該集貨區過濾器
                    List<location_converge_order_filter> currentFilters = converge_Order_Filters.Where(x => x.LOC_CONVERGE == item.LOC_CONVERGE).ToList();

                    //過濾器不為空
                    if (currentFilters.Any())
                    {
                        //過濾器匹配,視爲其容納範圍
                        if (RuleFilter(currentFilters, vOrders))
                        {
                            matchResult.Add(item);
                        }
                        // Skipping the customer check means a failed filter excludes the area even
                        // when its customer matches.
                        continue;
                    }
                }
                if (!string.IsNullOrWhiteSpace(item.CUSTOMER_ID))//在客戶匹配時如果集貨區有明確指定客戶會有首選
                {
                    matchResult.Add(item);
                }
            }

            // Example: locConverges is [A, B, C] and B and C match with CARGO_ORDER 2 and 1. C is
            // chosen and the result is [C, A, B].
            if (matchResult.Any())
            {
                //其餘集貨區排序
                string converge = matchResult.OrderBy(x => x.CARGO_ORDER).ThenBy(x => x.LOC_CONVERGE).First().LOC_CONVERGE;
                // Removing before inserting keeps the chosen area from appearing twice.
                locConverges.Remove(converge);
                //匹配到的集貨區放第一位
                locConverges.Insert(0, converge);
            }

            return locConverges;
        }

        /// <summary>
        /// 集貨區匹配過濾器判斷出貨單集貨區邏輯
        /// </summary>
        /// <param name="filterlist">過濾器數組</param>
        /// <param name="vorderlsit">出貨訂單</param>
        /// <returns></returns>
        private bool RuleFilter(List<location_converge_order_filter> filterlist, List<v_shipping_list> vorderlsit)
        {
            // Each filter row becomes a RuleSetValue with SEQ_NO as its sort position. The built
            // where-string is applied as a Dynamic LINQ predicate.
            var ruleString = QtRuleSet.BuildSqlWhereByRule(filterlist.Select(s => new RuleSetValue { SortId = Convert.ToInt32(s.SEQ_NO), FiledValue = s.FILTER_FIELD, Group = s.GROUP, Logic = s.LOGIC, Op = s.OPERATOR, Val = s.FILTER_VALUE }).ToList()).ToString();
            // With an empty rule string no filtering happens. The result then depends only on
            // whether any orders were loaded.
            if (!string.IsNullOrEmpty(ruleString))
            {
                //過濾器匹配出貨單
                vorderlsit = vorderlsit.AsQueryable().Where(ruleString).ToList();
            }

            // True when at least one of the container's orders satisfies the rules. An empty or
            // null order list gives false.
            if (vorderlsit == null || vorderlsit.Count <= 0) return false;
            else return true;
        }

        /// <summary>
        /// 揀貨單分配和揀貨
        /// </summary>
        /// <param name="orderDetail">出庫單明細</param>
        /// <param name="udf1">标识符</param>
        private void CheckYLAllocateAndPick(shipping_order_detail orderDetail,string udf1)
        {
            // The detail must exist and still be in New status before allocation and picking.
            if (orderDetail == null)
            {
                throw new BusinessException("出庫明細不存在");
            }
            if (orderDetail.ORDER_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException("出庫明細不是開放狀態 ");
            }

            // When udf1 is given, an existing pick detail for the same order with that PICK_UDF1
            // means the task already ran. The repeat is rejected rather than picked again.
            if (!String.IsNullOrWhiteSpace(udf1))
            {
                var pickList = _repo.Get<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID && x.PICK_UDF1 == udf1);
                if (pickList != null)
                {
                    throw new BusinessException("該任務已執行");
                }
            }
        }

        /// <summary>
        /// 備貨單分配
        /// </summary>
        /// <param name="stockups">生成備貨單通訊類部份參數</param>
        /// <param name="pickedQty">面單數量</param>
        private void StockupAllocate(List<shipping_stockup_detail> stockups, decimal pickedQty)
        {
            // Both checks run before any data is loaded or any order is locked.
            CheckSkuUnique(stockups);
            CheckStockupQty(stockups, pickedQty);
            // The generated rows carry SHIPPING_ORDER_ID and ORDER_LINE_ID, which drive the
            // two-level grouping below.
            var stockupDataList = GenerateStockupPickInfo(stockups, null, pickedQty, null);
            var stockupGroup = stockupDataList.GroupBy(n => n.SHIPPING_ORDER_ID).ToArray();
            var orderIds = stockupGroup.Select(n => n.Key).ToList();
            // The SKU comes from the first stockup row. Order details are loaded for this SKU
            // only, so lines of other SKUs are not found.
            var skuId = stockups.First().SKU_ID;
            var processor = _unity.Resolve<StockupProcessor>();
            var allocProcessor = _unity.Resolve<AllocationProcessor>();
            var outData = _unity.Resolve<ShippingOrderRelatedData>();
            var outPrepare = new OutboundDataPrepare(_unity);
            var orders = new List<shipping_order>();
            var processes = new List<shipping_process>();
            var processesList = new List<Model.Models.shipping_process_list>();
            var partners = new List<shipping_trade_partner>();
            var transports = new List<shipping_transport>();
            var udfs = new List<Model.Models.shipping_udf>();
            var orderDetails = _repo.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.SKU_ID == skuId);
            // The empty lists are passed to Init and later searched per order when related data is
            // registered in the transaction loop.
            outPrepare.Init(orderIds, orders, processes, processesList, partners, transports, udfs, null, null, null, null, null, null);

            allocProcessor.SetRelatedData(outData);
            allocProcessor.BatchOperations();
            allocProcessor.SkipStep = OrderOptionStep.Allocate;
            allocProcessor.IsUsedNewUpdateOrder = true;
            // The lock is scoped to allocation for this SKU. Every order is initialised and locked
            // before any pick detail is generated, and the using releases the manager at method
            // end.
            using var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FunctionUnify.Allocate,
                skuId: skuId);
            lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
            foreach (var id in orderIds)
            {
                lockManager.Init(id, skuId: skuId);
                lockManager.Lock();
            }

            // Pick details are generated for all orders before the transaction opens. A missing
            // line therefore fails before anything is written.
            var allocations = new Dictionary<string, List<ShippingPickDetailQueryDTO>>();
            foreach (var stockupOrder in stockupGroup)
            {
                // get data
                var orderId = stockupOrder.Key;
                // Grouping by ORDER_LINE_ID ties each subset of stockup rows to a single order
                // detail line.
                var stockup = stockupOrder.GroupBy(n => n.ORDER_LINE_ID); // 以出貨單明細來拆分備貨單明細數據

                var allocation = new List<ShippingPickDetailQueryDTO>();
                foreach (var stockupLine in stockup)
                {
                    var lineId = stockupLine.Key;
                    var orderDetail = orderDetails.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId && n.LINE_ID == lineId);
                    if (orderDetail == null)
                    {
                        throw new NullReferenceException(C.R($"{orderId},{lineId}出库明细不存在"));
                    }

                    processor.SetProcessData(orderDetail);

                    allocation.AddRange(processor.GeneratePickDetail(stockupLine.ToList()));
                }

                allocations.Add(orderId, allocation);
            }

            // All per-order allocation and stockup processing commits or rolls back as one unit.
            using var trans = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var allocation in allocations)
                {
                    // get data
                    var orderId = allocation.Key;
                    var data = allocation.Value;
                    outData.Register(orderId);
                    outData.SetData(orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        processes.FirstOrDefault(n => n.ORDER_ID == orderId),
                        processesList.Where(n => n.ORDER_ID == orderId).ToList(), null, null, null, null,
                        partners.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        transports.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        udfs.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId)
                    );

                    // process
                    allocProcessor.SetProcessData(data);
                    // For each order, allocation runs on its pick details first. The stockup
                    // processor then runs with the order's stockup rows.
                    allocProcessor.Exceute(orderId);
                    var currentGroup = stockupGroup.First(x => x.Key == orderId).ToList();// 當前訂單的備貨單對象集合
                    processor.SetStockup(currentGroup);
                    // The quantity is the sum of PICKED_QTY over the order's rows. Nulls are
                    // ignored, so 3 and null give 3. If every value is null the sum is null and 0
                    // is passed.
                    processor.Exceute(currentGroup.Sum(x=>x.PICKED_QTY) ?? 0);// 手動分配數量
                }

                // Batch mode was enabled above, so the collected operations run once for all
                // orders here, still inside the transaction and before commit.
                allocProcessor.Operations();
                trans.Commit();
            }
            catch (Exception e)
            {
                // A failing rollback is only logged, so the original exception is still the one
                // rethrown.
                try
                {
                    trans.Rollback();
                }
                catch (Exception rollbackEx)
                {
                    LogEx.LogDebug(rollbackEx.Message);
                }

                LogExExt.LogError(e);
                // A bare throw keeps the original stack trace for the caller.
                throw; // 向上返回給客戶端
            }

            // Distinct non-empty wave ids of the processed orders are collected only after a
            // successful commit. Their update is started through a warehouse-scoped task context.
            var waveIds = orders.Where(n => !string.IsNullOrEmpty(n.WAVE_ID)).Select(n => n.WAVE_ID).Distinct().ToArray();
            new TaskContextWithWh(_unity).RunAsync((ids, taskUnity) => UpdateWave(ids as IEnumerable<string>), waveIds);
        }

        /// <summary>
        /// 退貨屬性驗證
        /// </summary>
        /// <param name="lpnId"></param>
        public void ValidateReturnReceiptLpnId(string lpnId)
        {
            // Validation is delegated entirely to the configuration client's shared instance.
            SCMConfigrationClinet.GetInstance().ValidateReturnReceipt(lpnId);
        }
    }
}
