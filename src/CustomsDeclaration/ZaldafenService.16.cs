/*
 * Performs manual stock-up for a batch of outbound orders while holding a warehouse-scoped
 * distributed lock. Stockup loads the orders, processes, process lists and detail lines into a
 * shared ShippingOrderRelatedData and caches owner SKU data. It then runs the stock-up processor
 * on one order at a time, setting that order's owner-specific stocked-up map and stock-up rule
 * before each run. The collected stock-up details are turned into stock-up tasks inside one
 * commit, and the affected waves are refreshed while the lock is still held. After the lock is
 * released, an event log per order is written from a background task.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using AutoMapper;
using FluentFTP.Helpers;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Result;
using Quantum.FrameWorkCore.ServiceProxyFactory.Contract.API.WebApi.ServiceProxy;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.Common.Enum;
using SCM.Contract.Configration.Api.API;
using SCM.Contract.Configration.Api.DTO.mdData;
using SCM.Contract.Log.DTO.logSystemEvent;
using SCM.Contract.Message.API.DTO.Message;
using SCM.Contract.Message.Enum;
using SCM.Contract.RoleManage.API.API;
using SCM.Contract.TMS7.API;
using SCM.Contract.WebApi.Helper;
using SCM.Contract.WMS7.API;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.DTO.Api;
using SCM.Contract.WMS7.DTO.Enum;
using SCM.Contract.WMS7.DTO.Request.AdditionalOperateWork;
using SCM.Contract.WMS7.DTO.Request.AttachmentFile;
using SCM.Contract.WMS7.DTO.Request.BoxType;
using SCM.Contract.WMS7.DTO.Request.BoxTypeSku;
using SCM.Contract.WMS7.DTO.Request.CarTypeCarrierGroup;
using SCM.Contract.WMS7.DTO.Request.Device;
using SCM.Contract.WMS7.DTO.Request.DeviceConnection;
using SCM.Contract.WMS7.DTO.Request.DeviceOther;
using SCM.Contract.Mobile.API;
using SCM.Contract.Mobile.DTO.Mota;
using SCM.Contract.Tms.Api.API;
using SCM.Contract.Tms.Api.DTO.TmsFeign;
using SCM.WMS7.DTO.Enum.AdditionalOperateWork;
using SCM.WMS7.DTO.JiraParam;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Target;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.VisView.ReportTemplateAddItem;
using SCM.WMS7.Model.Models.VisView.ReportTemplateAddItem.Multiple;
using SCM.WMS7.Model.Models.VisView.ReportTemplateAddItem.Olshop;
using SCM.WMS7.Model.Models.VisView.SortCenterReport;
using SCM.WMS7.Model.Models.VisView.PeldetroLogistic;
using SCM.WMS7.Repo.DBEx;
using SCM.WMS7.Repo.IService;
using SCM.WMS7.Service.CarrierStatement;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.LoadProcessor.ForceLoadRule;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.BeforeStockProcessor;
using SCM.WMS7.Service.Ids4;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ODOrderFactory;
using SCM.WMS7.Service.PrintingCenter;
using SCM.WMS7.Service.ShippingAdvice;
using SCM.WMS7.Service.Suggested;
using SCM.WMS7.Service.SystemConfig;
using SCM.WMS7.Service.SystemConfig.HandOver;
using SCM.WMS7.Service.SystemConfig.MobileConfig;
using SCM.WMS7.Service.SystemConfig.RequestNumberCenter.Request;
using SCM.WMS7.Service.Temp;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.ErrorProof.H5;
using SCM.WMS7.Service.Tools.ErrorProof.H5.Processor;
using SCM.WMS7.Service.Tools.ErrorProof.H5.Processor.OrderProcessor;
using SCM.WMS7.Service.Tools.Ftp;
using SCM.WMS7.Service.Tools.RedisEventBus;
using SCM.WMS7.Service.Tools.ShippingOutStock;
using SCM.WMS7.Service.Tools.ShippingOutStock.Deal;
using SCM.WMS7.Service.WarehouseCore;
using SCM.WMS7.Service.WebApi.Utility;
using SCM.WMS7.Service.WorkOrder;
using SCM.WMS7.StorageProxys;
using SCM.WebWork.Api.API.PlatformManagement.category;
using Service.Coi.API.API.ProductCenter.Preorder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {
        /// <summary>
        /// 出库单备货人工备货
        /// </summary>
        /// <param name="shippingOrderIds">出库单Ids</param>
        /// <param name="options">备货选项</param>
        /// <exception cref="QuantumException"></exception>
        public void Stockup(List<string> shippingOrderIds, StockupOptions options)
        {
            // An empty id list returns before any lock is taken or data is loaded.
            if (shippingOrderIds.Count == 0)
                return;

            if (options == null)
                options = new StockupOptions();

            //备货执行器
            var stockup = _unity.Resolve<Common.Processor.OrderProcessor.StockupProcessor>();
            //相关数据
            var relatedData = _unity.Resolve<ShippingOrderRelatedData>();
            // 启用分布式锁
            using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Stockup", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
            {
                // The warehouse id is set before Lock so the "Stockup" lock applies to the current
                // warehouse; the using block covers everything up to and including the wave
                // refresh.
                quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManagerProxy.Lock();
                // These lists are filled in place by relatedData.Fill and then sliced per order
                // inside the loop.
                var orders_all = new List<shipping_order>();
                var processes_all = new List<shipping_process>();
                var processLists_all = new List<shipping_process_list>();
                var details_all = new List<shipping_order_detail>();

                // Only orders whose STOCKUP_STATUS_SC is 10 or 20 and whose order status is
                // neither closed nor cancelled pass the Fill filter; ids that fail it produce no
                // order row.
                var stockupStatus = new List<int> { 10, 20 };
                var exceptStatus = new List<int> { CommonStatus.Closed, CommonStatus.Cancelled };

                // 填充相关数据相关属性
                relatedData.Fill(shippingOrderIds, orders_all, processes_all, processLists_all, details_all,
                    null, null, null, null, null, null, null, null,
                    q => !exceptStatus.Contains(q.ORDER_STATUS_SC) && stockupStatus.Contains(q.STOCKUP_STATUS_SC.Value));
                // 设置缓存
                CacheSkuInfo(details_all);
                // 获取已备货的数据
                var stockupeds = GetStockupeds(details_all);
                //设置选项
                stockup.SetOptions(options);
                //设置相关数据
                stockup.SetRelatedData(relatedData);
                //设置非自动提交
                stockup.SetIsAutoCommit(false);
                //取消自动取消备货
                stockup.SetAutoStockup();

                // 获取货主相关数据
                var _ownerIds = orders_all.Select(c => c.OWNER_ID).Distinct().ToList();
                // Owners and rules are read once for the whole batch with AsNoTracking, so the
                // loop looks them up in memory.
                var owners = _unitofWork.DataContext.owners.Where(c => _ownerIds.Contains(c.OWNER_ID)).AsNoTracking().ToList();
                var _stockRuleIds = owners.Select(c => c.STOCKUP_RULE_ID).Distinct().ToList();
                if (!string.IsNullOrWhiteSpace(options?.StockupRuleId))
                {
                    // The caller's rule id is added to the owner rule ids so that rule is in
                    // stockupRules when it overrides an owner's rule below.
                    _stockRuleIds.Add(options.StockupRuleId);
                }
                var stockupRules = _unitofWork.DataContext.stockup_rule.Where(c => _stockRuleIds.Contains(c.STOCKUP_RULE_ID)).AsNoTracking().ToList();
                // Maps each order id to the stock-up details its run produced, for task assignment
                // after the loop.
                var processDic = new Dictionary<string, List<shipping_stockup_detail>>();
                // The caller's value is captured here because the loop overwrites
                // options.IsAllStockuped for each order.
                var isAllStockuped = options.IsAllStockuped;
                foreach (var shippingOrderId in shippingOrderIds)
                {
                    //获取出库明细数据
                    var detailsAll = details_all.Where(n => n.SHIPPING_ORDER_ID == shippingOrderId).ToList();
                    // Register switches relatedData to this order so SetData and GetOrder work on
                    // its slice of the batch.
                    relatedData.Register(shippingOrderId);
                    relatedData.SetData(order: orders_all.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId),
                     process: processes_all.FirstOrDefault(n => n.ORDER_ID == shippingOrderId),
                     processLists: processLists_all.Where(n => n.ORDER_ID == shippingOrderId).ToList(),
                     orderDetails: detailsAll);
                    // 更新备货规则
                    var shippingOrder = relatedData.GetOrder();
                    // When the order was filtered out by status, no rule or stocked-up map is set
                    // for it and the processor keeps the settings from the previous order.
                    if (shippingOrder != null)
                    {
                        var ownerId = shippingOrder.OWNER_ID;
                        if (!stockupeds.ContainsKey(ownerId))
                        {
                            stockupeds.Add(ownerId, new Dictionary<string, List<shipping_stockup_detail>>());
                        }
                        // One dictionary per owner is shared by every order of that owner, so
                        // stock-up results recorded for one order are visible to later orders of
                        // the same owner.
                        stockup.SetSkuStockupeds(stockupeds[ownerId]);
                        var stockupRuleId = string.Empty;
                        var owner = owners.FirstOrDefault(c => c.OWNER_ID == ownerId);
                        if (owner != null)
                        {
                            stockupRuleId = owner.STOCKUP_RULE_ID;
                        }
                        // A rule id in options takes precedence over the owner's own
                        // STOCKUP_RULE_ID.
                        if (!string.IsNullOrWhiteSpace(options?.StockupRuleId))
                        {
                            stockupRuleId = options?.StockupRuleId;
                        }
                        var stockupRule = stockupRules.FirstOrDefault(c => c.STOCKUP_RULE_ID == stockupRuleId);
                        // IsAllStockuped is set for each order from its own rule, unless the caller
                        // already requested whole-order stocking; the caller's value is restored
                        // after the loop.
                        if (options != null && !isAllStockuped)
                        {
                            // Example: with the caller's value false, an order whose rule has
                            // IS_WHOLE_ORDER_STOCK "Y" runs with true and the next order, whose
                            // rule is missing or "N", runs with false; with the caller's value
                            // true, every order runs with true.
                            options.IsAllStockuped = stockupRule != null && stockupRule.IS_WHOLE_ORDER_STOCK == "Y";
                        }

                        // Options are passed again so the processor sees this order's
                        // IsAllStockuped value.
                        stockup.SetOptions(options);
                    }
                    // The view fixes the processing order: lines sorted by SKU_ID, then SOD_UDF4.
                    var shipingDetails = _repo.GetByQuery<v_shipping_detail_list>(n => n.SHIPPING_ORDER_ID == shippingOrderId).OrderBy(n => n.SKU_ID).ThenBy(n => n.SOD_UDF4).ToList();
                    var processDetails = new List<shipping_order_detail>();
                    foreach (var detail in shipingDetails)
                    {
                        // Only view lines that match a loaded detail by LINE_ID are passed on, so
                        // a filtered-out order gets an empty detail list.
                        var orderDetail = detailsAll.FirstOrDefault(n => n.LINE_ID == detail.LINE_ID);
                        if (orderDetail != null)
                        {
                            processDetails.Add(orderDetail);
                        }
                    }
                    stockup.SetProcessOrderDetail(processDetails);
                    // Auto-commit was turned off before the loop; the tasks for these results are
                    // assigned later inside this.Commit.
                    stockup.Exceute(shippingOrderId);
                    if (stockup.StockupDetails.Any())
                    {
                        // Orders with no stock-up details are left out; a repeated order id that
                        // produces details again makes Add throw.
                        processDic.Add(shippingOrderId, stockup.StockupDetails);
                    }
                }
                // Restores the caller's IsAllStockuped after the per-order changes.
                options.IsAllStockuped = isAllStockuped;

                var stockProcessAfterService = _unity.Resolve<ShippingStockupService>();

                this.Commit(() =>
                {
                    foreach (var kv in processDic)
                    {
                        // Stock-up tasks are assigned order by order from the details collected in
                        // the loop, all within the same commit.
                        stockProcessAfterService.AutoAssignOrderStockupTask(kv.Value);
                    }
                });
                // 备货完成修改波次状态
                UpdateWave(orders_all.Select(s => s.WAVE_ID).Distinct().ToList().RemoveNull());
            }

            // 我自己的线程
            new TaskContextWithWh(_unity).RunAsync((orderIds, taskUnity) => SendOrderStockupedMessage(taskUnity, orderIds as IEnumerable<string>), shippingOrderIds);
        }

        /// <summary>
        /// 更新一批波次状态（根据波次内所有出库单的状态）
        /// </summary>
        /// <param name="waveIds"></param>
        /// <summary>Loads the outbound SKU data of the lines' SKUs, per owner, into the owner cache of this work context (as AutoStockup.CacheSkuInfo does).</summary>
        private void CacheSkuInfo(List<shipping_order_detail> details)
        {
            // The cache is resolved from the work context, so the stock-up processor resolved from
            // the same context can read what is cached here.
            var ownerInfo = _unity.Resolve<CacheOwnerInfo>();
            foreach (var item in details.GroupBy(n => n.OWNER_ID))
            {
                // Each owner's distinct SKU ids are cached in a single call, e.g. three lines with
                // SKUs A, A, B give one call with [A, B].
                ownerInfo.CacheOutboundSkuInfoWithReps(item.Key, item.Select(n => n.SKU_ID).Distinct().ToArray());
            }
        }

        /// <summary>Refreshes the status of one wave from its orders (OutboundCommonMethod.UpdateWaveStatus on the wave id).</summary>
        protected void UpdateWave(string waveId)
        {
            // Only the wave id and the work context are passed; the other arguments are null.
            _unity.Resolve<global::SCM.WMS7.Service.Outbound.OutboundCommonMethod>().UpdateWaveStatus(null, waveId, null, _unity);
        }

        /// <summary>
        /// Refreshes each wave id in turn using the single-wave overload.
        /// </summary>
        protected void UpdateWave(IEnumerable<string> waveIds)
        {
            // A null sequence, or one that holds only null ids, returns without touching any wave.
            if (waveIds == null || !waveIds.RemoveNull().Any())
            {
                return;
            }

            foreach (var waveId in waveIds)
            {
                UpdateWave(waveId);
            }
        }
        /// <summary>
        /// 向消息中心发送消息
        /// </summary>
        /// <param name="_unity"></param>
        /// <param name="shippingOrderIds"></param>
        private void SendOrderStockupedMessage(IWmsWorkContext _unity, IEnumerable<string> shippingOrderIds)
        {
            // The user and session are read on the background thread and attached to the event
            // logs.
            DTO_LOGIN_USER_INFO user = Utility.GetLoginUser();
            var sessionDi = Utility.GetUserSessionID();
            string whgid = CommonMethod.GetWhGid(_unity);
            // One log entry is written per order under the "WMS" system; its payload is JSON
            // holding the order id and the warehouse id, paired with the order id itself.
            MessageTool.SaveEventLogs(
               "WMS",
               "出库单备货",
               shippingOrderIds.Select(shippingOrderId => new Tuple<string, string>(
                  new
                  {
                      orderId = shippingOrderId,
                      whid = whgid
                  }.JsonSerializer(), shippingOrderId)).ToList(), user, sessionDi, null, null, whgid, null);
        }

        /// <summary>
        /// Holds two load-related flags, ForceNewload and IsReviewGenLoad, as settable properties.
        /// </summary>
        private class PackingOptions
        {
            public bool ForceNewload { get; set; }

            public bool IsReviewGenLoad { get; set; }
        }
    }
}
