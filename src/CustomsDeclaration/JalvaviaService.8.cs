/*
 * Builds pick details from stockup reservation lines and pick requests, one shipping order at a
 * time, while each order is locked. Requests are grouped by shipping order. Header-level rows for
 * all orders are loaded once through OutboundDataPrepare, then registered order by order in one
 * related-data context that the stockup, allocation and pick processors share. For each order that
 * still has open detail lines, the stockup processor turns inventory into allocation input, the
 * allocation processor runs on it, and the pick processor consumes the allocation's pick details.
 * Both processors run batched with auto-commit disabled, so their work is written only by the
 * Operations calls after the loop.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.Framework;

using SCM.WMS7.DTO;
using SCM.WMS7.App;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.DataPrepare;
using Quantum.FrameWorkCore.Expression;
using SCM.WMS7.Repositories.Extensions;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Mobile.Destination;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JalvaviaService : BaseService, IService.IJalvaviaService
    {
        /// <summary>
        /// Returns the pick details of the orders that were processed. Orders that are skipped or
        /// fail generation add nothing, and their failure rows go to generatePickDetailBySkuResult.
        /// An empty stockupPicks list makes First throw before any lock is taken.
        /// </summary>
        public List<shipping_pick_detail> StockupPickByLpn(List<shipping_stockup_detail> stockups, List<ShippingWaveStockupDTO> stockupPicks, List<vinventory> invs) 
        {
            // Every log line measures from this start time, so the logged timings are cumulative
            // rather than per step.
            DateTime now =DateTime.Now;
            var picks = new List<shipping_pick_detail>();
            var stockupPickGroups = stockupPicks.GroupBy(n => n.SHIPPING_ORDER_ID).ToArray();
            var orderIds = stockupPickGroups.Select(n => n.Key).ToList();
            var ownerId = stockupPicks.First().OWNER_ID;

            var qlm = QuantumLockManagerProxy.GetQuantumLockManager(QuantumLockManagerProxy.LockArgsKeys.ShippingStockupConfirmPick.ToString());
            try
            {
                qlm.SetWhId(Common.CommonMethod.GetWhGid(_unity));

                foreach (var orderId in orderIds)
                {
                    // Every order id is initialised and locked before any data is read; the
                    // finally block disposes the lock manager whether the work succeeds or throws.
                    qlm.Init(orderId);
                    qlm.Lock();
                }
                var skuIds = stockupPicks.Select(n => n.SKU_ID).Distinct().ToList();

                stockups = StockupSortByPackLevel(stockups);

                var allocationProcessor = _unity.Resolve<AllocationProcessor>();
                var pickProcessor = _unity.Resolve<PickProcessor>();
                var shippingOrderRelatedData = _unity.Resolve<ShippingOrderRelatedData>(); //每个订单独立初始化数据上下文,防止重复插入主表
                var outboundDataPrepare = new OutboundDataPrepare(_unity);
                var shippingOrders = new List<shipping_order>();
                var shippingPickDetails = new List<shipping_pick_detail>();
                var shippingProcesses = new List<shipping_process>();
                var shippingProcessLists = new List<shipping_process_list>();
                var shippingTradePartners = new List<shipping_trade_partner>();
                var shippingTransports = new List<shipping_transport>();
                var shippingUdfs = new List<shipping_udf>();

                // Detail lines are limited to these orders and to the SKUs that appear in the pick
                // requests.
                var orderDetailData = _repo.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && skuIds.Contains(n.SKU_ID));
                // The lists passed here are the ones the loop below reads per-order rows from; the
                // null arguments are not used by this call.
                outboundDataPrepare.Init(orderIds, shippingOrders, shippingProcesses, shippingProcessLists, shippingTradePartners,
                    shippingTransports, shippingUdfs, shippingPickDetails, null, null, null, null, null);

                // Open quantity is ORDER_QTY - ALLOCATED_QTY - PICKED_QTY - SHIPPED_QTY. For
                // example, 10, 4, 3, 0 leaves 3 and the line is kept, while 10, 6, 4, 0 leaves 0
                // and the line is dropped. Closed lines are dropped whatever their quantity.
                var orderDetails = orderDetailData.Where(q => (q.ORDER_QTY - q.ALLOCATED_QTY - q.PICKED_QTY - q.SHIPPED_QTY) > 0 && q.ORDER_STATUS_SC != CommonStatus.Closed)
                    .GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToArray());


                LogEx.LogInfo($"StockupPickByLpn初始化数据，耗时:{(DateTime.Now - now).TotalMilliseconds}ms");

                // One options object is shared by all three processors, so a change here affects
                // allocation, picking and stockup alike.
                var opts = new ShippingOrderOptions();
                opts.IsNotReloadDetail = true;
                opts.IsIgnoreLpnId = true;
                allocationProcessor.SetOptions(opts);

                // Because of batch mode and disabled auto-commit, each Exceute only queues work;
                // nothing is written until Operations runs after the loop.
                allocationProcessor.DisabledAutoCommit();
                allocationProcessor.SetRelatedData(shippingOrderRelatedData);
                allocationProcessor.BatchOperations();
                allocationProcessor.SkipStep = OrderOptionStep.Pick;
                allocationProcessor.IsUsedNewUpdateOrder = true;

                pickProcessor.DisabledAutoCommit();
                pickProcessor.SetRelatedData(shippingOrderRelatedData);
                pickProcessor.BatchOperations();
                pickProcessor.SetOptions(opts);
                pickProcessor.SkipStep = OrderOptionStep.Pick;
                pickProcessor.SetIsProcessIgnoreStatus(true);
                pickProcessor.IsUsedNewUpdateOrder = true;

                var stockupProcessor = _unity.Resolve<StockupProcessor>();
                stockupProcessor.SetOptions(opts);

                LogEx.LogInfo($"StockupPickByLpn服务构造，耗时:{(DateTime.Now - now).TotalMilliseconds}ms");
                foreach (var eachOrder in stockupPickGroups)
                {
                    var orderId = eachOrder.Key;
                    // Register and SetData point the shared context at this order; FirstOrDefault
                    // passes null when the order has no row of that kind.
                    shippingOrderRelatedData.Register(orderId);
                    shippingOrderRelatedData.SetData(shippingOrders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        shippingProcesses.FirstOrDefault(n => n.ORDER_ID == orderId),
                        shippingProcessLists.Where(n => n.ORDER_ID == orderId).ToList(),
                        null,
                        null,
                        null,
                        null,
                        shippingTradePartners.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        shippingTransports.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                        shippingUdfs.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId));


                    // An order with no detail line left after the open-quantity filter, for example
                    // when every matching line is closed or fully allocated, is skipped.
                    if (!orderDetails.TryGetValue(orderId, out var openLines))
                    {
                        LogEx.LogInfo($"StockupPickByLpn跳过订单{orderId}");
                        continue;
                    }
                    var orderLineIds = openLines.Select(n => n.LINE_ID).Distinct().ToList();
                    stockupProcessor.SetRelatedData(shippingOrderRelatedData);
                    // Only this order's stockup lines whose ORDER_LINE_ID is among its open lines
                    // are passed in. For such a line, ORDER_LINE_ID.Value throws if it has no line
                    // id.
                    var processDatas = stockupProcessor.GeneratePickDetailByInv(stockups.Where(n => n.SHIPPING_ORDER_ID == orderId && orderLineIds.Contains(n.ORDER_LINE_ID.Value)).ToList(), // 预占信息
                       eachOrder.ToList(), // 配货清单
                        invs, true);

                    // A single result row marked N skips the whole order: no allocation, no
                    // picking, and no pick details are returned for it.
                    if(stockupProcessor.GetGeneratePickDetailResult().Any(n=>n.IS_OK=="N"))
                    {
                        generatePickDetailBySkuResult.AddRange(stockupProcessor.GetGeneratePickDetailResult());
                        continue;
                    }

                    #region 增加长表数据和短黑名单
                    // This receives all of the order's stockup lines, including those whose order
                    // line was filtered out above.
                    ProcessInvShort(stockups.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList());
                    #endregion

                    LogEx.LogInfo($"StockupPickByLpn构造分配明细，耗时:{(DateTime.Now - now).TotalMilliseconds}ms");

                    allocationProcessor.SetProcessData(processDatas);
                    allocationProcessor.Exceute(orderId);

                    LogEx.LogInfo($"StockupPickByLpn分配，耗时:{(DateTime.Now - now).TotalMilliseconds}ms");

                    // Allocation must run first, because its pick details become the pick
                    // processor's input together with this order's pick requests.
                    pickProcessor.SetStockups(stockupPickGroups.First(n => n.Key == orderId).ToList());
                    pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                    pickProcessor.Exceute(orderId);

                    LogEx.LogInfo($"StockupPickByLpn拣货，耗时:{(DateTime.Now - now).TotalMilliseconds}ms");

                    picks.AddRange(pickProcessor.PickDetails);
                }

                // All queued allocation work is written before any pick work, and only once every
                // order has been handled. An exception inside the loop means neither call is
                // reached.
                allocationProcessor.Operations();
                pickProcessor.Operations();
            }
            finally
            {
                qlm?.Dispose();
            }

            LogEx.LogInfo($"StockupPickByLpn完成，耗时:{(DateTime.Now - now).TotalMilliseconds}ms");

            return picks;
        }

        private void ExecuteSql(string sql)
        {
            // ExecuteSqlRaw runs the given text unchanged, with no parameters, on the unit of
            // work's data context.
            _unitOfWork.DataContext.Database.ExecuteSqlRaw(sql);
        }
    }
}
