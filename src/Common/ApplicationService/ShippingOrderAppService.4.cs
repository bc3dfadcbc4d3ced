using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.AllocationRuleDesign;
using Quantum.Framework.Core;
using Quantum.Framework.Extension.QuantumLock;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.IApplicationService;
using SCM.ContractLibrary.Common;
using SCM.WMS7.DTO.CommandType;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Db;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Enum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Message;
using SCM.WMS7.Service.Processor.AllocationRule;
using SCM.WMS7.Service.Service.Common.ApplicationService;
using SCM.WMS7.Service.Service.Inbound.Abstract;
using SCM.WMS7.Service.Service.Inbound.ApplicationService;
using SCM.WMS7.Service.Service.Inventory.ApplicationService;
using SCM.WMS7.Service.Service.Outbound.ApplicationService.ApplicationSer;
using SCM.WMS7.Service.Service.Utility;
using SCM.ContractLibrary.Common.Messages.Message;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ShippingOrderAppService : IAppService
    {
        /// <summary>
        /// Allocates the given lines of one order and, depending on processMaxStatus, also picks
        /// and ships them, with all of it committed together. processData maps LINE_ID to the
        /// quantity to process.
        /// </summary>
        public void ManualProcessShippingOrder(
            string shippingOrderId,
            Dictionary<decimal, decimal?> processData,
            int processMaxStatus,
            List<shipping_pick_detail> pickDatas = null,
            bool isWavePickTask = false,
            List<ShippingPickDetailQueryDTO> pickDtoDatas = null,
            bool isCheckAllocatedQty = true)
        {
            // Disposing the locker at the end of this block ends the hold on the order.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId))
            {
                // 30 * 60 * 1000 ms is 30 minutes.
                locker.SetExpireTime(30 * 60 * 1000);
                locker.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var item in processData.Keys)
                {
                    // Each requested line gets its own lock under the order id, so two calls on
                    // different lines of one order do not block each other.
                    locker.Init(shippingOrderId, item, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                    locker.Lock();
                }
                var lineIds = processData.Keys;

                var AllocationProcessor = unity.Resolve<AllocationProcessor>();
                var PickProcessor = unity.Resolve<PickProcessor>();
                var ShippingProcessor = unity.Resolve<ShippingProcessor>();

                AllocationProcessor.SetRuleData(unity.Resolve<CacheRuleInfo>());

                CacheShippingOrderRelatedData cache = unity.Resolve<CacheShippingOrderRelatedData>();
                // Only the requested lines of this order are loaded. An empty processData loads
                // nothing and fails the check below.
                cache.Fill(new List<string>() { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>()
                    , new List<shipping_order_detail>(), null, null, null, null, null, null, null , n => n.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(n.LINE_ID));
                cache.Register(shippingOrderId);

                var details = cache.GetDetails();

                if (!details.Any())
                {
                    throw new BusinessException("数据不存在或已删除");
                }

                var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed }; //无效单据状态
                foreach (var item in processData)
                {
                    // Every requested line must be among the loaded details, or the whole call
                    // fails before anything is processed.
                    var detail = details.FirstOrDefault(n => n.LINE_ID == item.Key);
                    if (detail == null)
                    {
                        throw new BusinessException(string.Format("行号{0}，数据不存在或已删除", item.Key));
                    }

                    if (invalidStatus.Contains(detail.ORDER_STATUS_SC))
                    {
                        throw new BusinessException(string.Format("行号{0}，状态不允许操作", item.Key));
                    }

                    if (isCheckAllocatedQty)
                    {
                        var qty = item.Value;
                        // Remaining is ORDER - ALLOCATED - PICKED - SHIPPED; e.g. 10 - 3 - 2 - 1 =
                        // 4, so 5 is rejected. A null qty compares false and passes.
                        if (qty > (detail.ORDER_QTY - detail.ALLOCATED_QTY - detail.PICKED_QTY - detail.SHIPPED_QTY))
                        {
                            throw new BusinessException(string.Format("行号{0}，数量有误", item.Key));
                        }
                    }
                }

                // No processor commits on its own. Their combined work is committed once by
                // AppServiceCommon.Commit below.
                AllocationProcessor.DisabledAutoCommit();
                PickProcessor.DisabledAutoCommit();
                ShippingProcessor.DisabledAutoCommit();

                AllocationProcessor.SkipStep = OrderOptionStep.Pick;
                AllocationProcessor.IsUsedNewUpdateOrder = true;
                ((OutboundFlowAbstratorProcessor)AllocationProcessor).SetOptions(new ShippingOrderOptions() { IsCheckOrderStatus = false });
                AllocationProcessor.SetWavePickTask(isWavePickTask);

                // Pick and ship reuse the filled cache, and IsNotReloadDetail keeps them on these
                // details.
                PickProcessor.SetRelatedData(cache);
                PickProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                PickProcessor.SkipStep = OrderOptionStep.Pick;
                PickProcessor.SetIsProcessIgnoreStatus(true);
                PickProcessor.IsUsedNewUpdateOrder = true;

                ShippingProcessor.SetRelatedData(cache);
                ShippingProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                ShippingProcessor.SkipStep = OrderOptionStep.Shipping;
                ShippingProcessor.SetIsProcessIgnoreStatus(true);
                ShippingProcessor.IsUsedNewUpdateOrder = true;

                AllocationProcessor.SetProcessData(processData);
                if (pickDatas != null)
                {
                    // Pick data, when given, is passed after the line quantities.
                    AllocationProcessor.SetProcessData(pickDatas);
                }

                if (pickDtoDatas != null)
                {
                    AllocationProcessor.SetProcessData(pickDtoDatas);
                }

                AllocationProcessor.Exceute(shippingOrderId);

                // Pick works on the pick details that allocation produced.
                if (processMaxStatus >= OrderStatus.Picked)
                {
                    PickProcessor.SetProcessData(AllocationProcessor.PickDetails);
                    PickProcessor.Exceute(shippingOrderId);
                }

                if (processMaxStatus >= OrderStatus.Shipped)
                {
                    // Shipping is fed from PickProcessor.PickDetails, so it depends on the pick
                    // step above having run.
                    ShippingProcessor.SetProcessData(PickProcessor.PickDetails);
                    ShippingProcessor.Exceute(shippingOrderId);
                }

                // Gets the pick details from pick when it ran, otherwise from allocation.
                shippingAdditionalProcess?.Exceute(processMaxStatus >= OrderStatus.Picked ? PickProcessor.PickDetails : AllocationProcessor.PickDetails);

                // Messages and the wave refresh follow the commit, so a failure before it sends
                // nothing.
                AppServiceCommon.Commit(this, "分-拣-发");
                AppServiceCommon.SendMessage(Unity);
                UpdateWave(cache.GetOrder());
            }
        }

        /// <summary>
        /// Processes every open line of the order in full, with the same allocate, pick and ship
        /// chain as the manual call.
        /// </summary>
        public void AutoProcessShippingOrder(
            string shippingOrderId,
            int processMaxStatus
            )
        {
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId))
            {
                locker.SetExpireTime(30 * 60 * 1000);
                locker.SetWhId(CommonMethod.GetWhGid(unity));
                // One lock on the whole order, with no per-line Init.
                locker.Lock();

                var AllocationProcessor = unity.Resolve<AllocationProcessor>(); //订单分配
                var PickProcessor = unity.Resolve<PickProcessor>(); //订单拣货
                var ShippingProcessor = unity.Resolve<ShippingProcessor>(); //订单发货

                AllocationProcessor.SetRuleData(unity.Resolve<CacheRuleInfo>());

                CacheShippingOrderRelatedData cache = unity.Resolve<CacheShippingOrderRelatedData>();
                var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed }; //无效单据状态
                // Loads only lines that are neither cancelled nor closed and still have quantity
                // left.
                cache.Fill(new List<string>() { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>()
                    , new List<shipping_order_detail>(), null, null, null, null, null, null, null, n => n.SHIPPING_ORDER_ID == shippingOrderId && !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.ORDER_QTY > n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY);
                cache.Register(shippingOrderId);

                var details = cache.GetDetails();

                if (!details.Any())
                {
                    // Thrown when no line has anything left to process.
                    throw new BusinessException("没有需要处理的数据");
                }

                var processData = details.GroupBy(n => n.LINE_ID).ToDictionary(n => n.Key, n => n.Sum(p => p.ORDER_QTY - p.ALLOCATED_QTY - p.PICKED_QTY - p.SHIPPED_QTY));

                AllocationProcessor.DisabledAutoCommit();
                PickProcessor.DisabledAutoCommit();
                ShippingProcessor.DisabledAutoCommit();

                AllocationProcessor.SkipStep = OrderOptionStep.Pick;
                AllocationProcessor.IsUsedNewUpdateOrder = true;
                ((OutboundFlowAbstratorProcessor)AllocationProcessor).SetOptions(new ShippingOrderOptions() { IsCheckOrderStatus = false });

                PickProcessor.SetRelatedData(cache);
                PickProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                PickProcessor.SkipStep = OrderOptionStep.Pick;
                PickProcessor.SetIsProcessIgnoreStatus(true);
                PickProcessor.IsUsedNewUpdateOrder = true;

                ShippingProcessor.SetRelatedData(cache);
                ShippingProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                ShippingProcessor.SkipStep = OrderOptionStep.Shipping;
                ShippingProcessor.SetIsProcessIgnoreStatus(true);
                ShippingProcessor.IsUsedNewUpdateOrder = true;

                AllocationProcessor.SetProcessData(processData);
                AllocationProcessor.Exceute(shippingOrderId);

                if (processMaxStatus >= OrderStatus.Picked)
                {
                    PickProcessor.SetProcessData(AllocationProcessor.PickDetails);
                    PickProcessor.Exceute(shippingOrderId);
                }

                if (processMaxStatus >= OrderStatus.Shipped)
                {
                    ShippingProcessor.SetProcessData(PickProcessor.PickDetails);
                    ShippingProcessor.Exceute(shippingOrderId);
                }
                // Allocation, pick and ship are committed here as one step.
                AppServiceCommon.Commit(this, "分-拣-发");

                AppServiceCommon.SendMessage(Unity);
                UpdateWave(cache.GetOrder());
            }
        }
        /// <summary>
        /// 单据整单从发货中退回到新建，作用是单据要先撤销已分配，撤销已拣货，之后可全部发货
        /// </summary>
        public void WholeOrderCancelToNew(string shippingOrderId)
        {
            List<SyncResult> syncResults = WholeOrderCancelToNew(new List<string> { shippingOrderId }, false);
            if (syncResults.Count > 0)
            {
                // Only the first failed result's message is raised. An empty result list returns
                // without error.
                if (syncResults.Any(n => n.IS_OK == "N"))
                {
                    throw new BusinessException(syncResults.First(n => n.IS_OK == "N").ERROR_MSG);
                }
            }
        }
    }
}
