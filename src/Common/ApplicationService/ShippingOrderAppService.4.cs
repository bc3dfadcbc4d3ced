/*
 * Runs one shipping order through allocation and then, depending on processMaxStatus, picking and
 * shipping, all inside a named lock keyed by the order id. The order's still-open detail lines are
 * loaded into a shared cache, and each line's remaining quantity is passed to the allocation
 * processor. Each later processor takes the previous processor's PickDetails as input and reuses
 * the same cache. Auto-commit is disabled on all three processors, so one commit covers the whole
 * chain, after which a message is sent and the wave is updated.
 */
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
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Processor.AllocationRule;
using SCM.ContractLibrary.Common.Messages.Message;
using System;
using System.Collections.Generic;
using System.Linq;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ShippingOrderAppService : IAppService
    {

        /// <summary>
        /// processMaxStatus sets how far the chain goes: allocation always runs, picking runs only
        /// when it is at least OrderStatus.Picked, and shipping runs only when it is at least
        /// OrderStatus.Shipped.
        /// </summary>
        public void AutoProcessShippingOrder(
            string shippingOrderId,
            int processMaxStatus
            )
        {
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId))
            {
                // The lock expires after 30 * 60 * 1000 ms, which is 30 minutes.
                locker.SetExpireTime(30 * 60 * 1000);
                locker.SetWhId(CommonMethod.GetWhGid(unity));
                locker.Lock();

                var AllocationProcessor = unity.Resolve<AllocationProcessor>(); //订单分配
                var PickProcessor = unity.Resolve<PickProcessor>(); //订单拣货
                var ShippingProcessor = unity.Resolve<ShippingProcessor>(); //订单发货

                AllocationProcessor.SetRuleData(unity.Resolve<CacheRuleInfo>());

                CacheShippingOrderRelatedData cache = unity.Resolve<CacheShippingOrderRelatedData>();
                var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed }; //无效单据状态
                // The detail filter keeps rows of this order that are neither cancelled nor closed
                // and still have unprocessed quantity, meaning ORDER_QTY exceeds ALLOCATED_QTY +
                // PICKED_QTY + SHIPPED_QTY.
                cache.Fill(new List<string>() { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>()
                    , new List<shipping_order_detail>(), null, null, null, null, null, null, null, n => n.SHIPPING_ORDER_ID == shippingOrderId && !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.ORDER_QTY > n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY);
                cache.Register(shippingOrderId);

                var details = cache.GetDetails();

                // An order with no qualifying detail rows stops here with a business exception,
                // before any processor runs.
                if (!details.Any())
                {
                    throw new BusinessException("没有需要处理的数据");
                }

                // Remaining quantity is summed per LINE_ID, for example rows 10-3-2-0 and 4-0-0-1
                // on the same line give 5 + 3 = 8.
                var processData = details.GroupBy(n => n.LINE_ID).ToDictionary(n => n.Key, n => n.Sum(p => p.ORDER_QTY - p.ALLOCATED_QTY - p.PICKED_QTY - p.SHIPPED_QTY));

                // With auto-commit off, the single Commit after the last step covers allocation,
                // picking and shipping together.
                AllocationProcessor.DisabledAutoCommit();
                PickProcessor.DisabledAutoCommit();
                ShippingProcessor.DisabledAutoCommit();

                AllocationProcessor.SkipStep = OrderOptionStep.Pick;
                AllocationProcessor.IsUsedNewUpdateOrder = true;
                ((OutboundFlowAbstratorProcessor)AllocationProcessor).SetOptions(new ShippingOrderOptions() { IsCheckOrderStatus = false });

                // Picking and shipping share the cache filled above and are told not to reload
                // details, so they work on the same loaded rows.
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
                    // Allocation's PickDetails become the picking input, and picking's PickDetails
                    // in turn feed shipping.
                    PickProcessor.SetProcessData(AllocationProcessor.PickDetails);
                    PickProcessor.Exceute(shippingOrderId);
                }

                if (processMaxStatus >= OrderStatus.Shipped)
                {
                    ShippingProcessor.SetProcessData(PickProcessor.PickDetails);
                    ShippingProcessor.Exceute(shippingOrderId);
                }
                // Messages and the wave update run only once the commit has been reached, so an
                // exception in any step skips them.
                AppServiceCommon.Commit(this, "分-拣-发");

                AppServiceCommon.SendMessage(Unity);
                UpdateWave(cache.GetOrder());
            }
        }
    }
}
