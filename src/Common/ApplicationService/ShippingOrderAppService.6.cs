/*
 * Stock-up for order details and the automatic shipping step that follows stock deduction.
 * BatchShippingStockup splits details by shipping order and runs each group through RunSkuStockup
 * in its own scoped task, then collects the results. CreateShippingIntransit moves an order into
 * shipping in-transit when its outbound flow's shipping processor is a ShippingProcessor, then
 * sends the event log in the background. RunSyncMethod loads one order's picks and matching lines,
 * tracks them and warms the SKU cache, then runs the ShippingProcessor taken from the processors
 * field and commits. It records the outcome in processResult and keeps the order's wave id.
 */
#pragma warning disable CS1591

namespace SCM.WMS7.Service.Common.ApplicationService
{
    using Newtonsoft.Json;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.Framework;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Inventory;
    using SCM.WMS7.DTO.Mq;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Outbound;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.Processor;
    using SCM.WMS7.Service.Common.Processor.OrderProcessor;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Inv;
    using SCM.WMS7.Service.Tools;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

    public partial class ShippingOrderAppService : IAppService
    {
        /// <summary>
        /// The wave's allocation pre-processor (whole-order allocation) handed over by the wave
        /// service; kept for the orders this service works on.
        /// </summary>
        public void SetPreProcess(Processor.AdditionalProcess.IWaveAllocatePreProcessor preProcess)
        {
            this.wavePreProcess = preProcess;
        }

        protected Processor.AdditionalProcess.IWaveAllocatePreProcessor wavePreProcess;

        /// <inheritdoc/>
        public List<SyncResult> BatchShippingStockup(List<shipping_order_detail> details, int[] exceptStatus, int[] stockupStatus, AssignInvDefault assignInv, List<shipping_order> orders, CacheOwnerInfo _cacheOwnerInfo, CacheRuleInfo _cacheRuleInfo, StockupOptions options = null)
        {
            // A null assignInv becomes AllInvalid, so every task gets a value.
            assignInv = assignInv ?? AssignInvDefault.AllInvalid;
            // The calling user is stamped on every detail before the work is split into tasks.
            details.ForEach(e => e.OPERATOR_USER = unity.UserId);

            // There is one task per shipping order, and .Result blocks until all of them finish.
            // For example, details for orders A, A and B give two tasks and two results, in group
            // order.
            return Task.WhenAll(details.GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => n.ToList()).Select(s =>
            {
                var nowOrderIds = s.Select(s1 => s1.SHIPPING_ORDER_ID).Distinct().ToList();
                // Each task is given only the order headers for its own group.
                return ScopedTask.Run(taskUnity => RunSkuStockup(taskUnity, s.ToList(), assignInv, orders.Where(w => nowOrderIds.Contains(w.SHIPPING_ORDER_ID)).ToList(), _cacheOwnerInfo, _cacheRuleInfo, options));
            })).Result.ToList();
        }

        /// <summary>
        /// 库存扣减后流转发货环节
        /// </summary>
        /// <param name="shippingOrderId"></param>
        private void CreateShippingIntransit(string shippingOrderId)
        {
            var processor = OutboundFlow.Get(unity, shippingOrderId).ShippingProc();
            // The `is` test also matches subclasses. Any other processor type skips in-transit
            // creation.
            if (processor is ShippingProcessor)
            {
                unity.Resolve<IShippingService>().CreateShippingIntransit(new List<string> { shippingOrderId }, false, true);
            }

            // The event log is sent in a separate task context whatever the processor type, and it
            // is not awaited.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity, null));
        }

        /// <summary>The flow processors of an automatic shipping run and its per-order results (read by RunSyncMethod).</summary>
        private List<OutboundFlowAbstratorProcessor> processors;
        private List<SyncResult> processResult;

        private SyncResult RunSyncMethod(IWmsWorkContext taskUnity, string shippingOrderId, List<shipping_pick_detail> details, int[] invalidStatus)
        {
            CacheShippingOrderRelatedData shippingRelatedData = new CacheShippingOrderRelatedData(unity);
            shippingRelatedData.Register(shippingOrderId);
            var picks = shippingRelatedData.GetPicks();
            if (!picks.Any())
            {
                throw new BusinessException("没有需要处理的订单数据");
            }

            var processLineIds = picks.Select(n => n.ORDER_LINE_ID).Distinct().ToList();
            shippingRelatedData.Register(shippingOrderId, n => processLineIds.Contains(n.LINE_ID));

            var detailSkuIds = shippingRelatedData.GetDetailSkuIds();
            string owner = null;
            if (shippingRelatedData.GetOrder() != null)
            {
                // The SKU owner is preferred, and the order owner is the fallback.
                owner = shippingRelatedData.GetOrder()?.SKU_OWNER_ID ?? shippingRelatedData.GetOrder()?.OWNER_ID;
            }

            // 非常重要：优化预热sku信息
            if (shippingRelatedData.GetOrder() != null)
            {
                var details2 = shippingRelatedData.GetDetails();
                // The details, picks and order are tracked before the processor changes them.
                UnitOfWorkWrap.Trackings(details2);
                UnitOfWorkWrap.Trackings(picks);

                TrackingOrder(shippingRelatedData);
                unity.Resolve<CacheOwnerInfo>().CacheOutboundSkuInfos(owner, detailSkuIds);
            }

            // The processor is matched by exact type, so a subclass of ShippingProcessor is not
            // picked here.
            var shippingProc = processors.Find(item => item.GetType() == typeof(ShippingProcessor)) as ShippingProcessor;
            // Auto-commit is off, so the processor's changes are saved only by the Commit below,
            // after the lock check.
            shippingProc.DisabledAutoCommit();
            shippingProc.SetProcessData(picks);
            shippingProc.Exceute(shippingOrderId);
            // If the lock has expired, the exception is thrown before Commit, so the shipment is
            // not saved.
            if (IsLockExpired) throw new BusinessException("自动发货超时");

            this.Commit();

            // The real result goes into processResult. The value returned below is an empty
            // SyncResult.
            processResult.Add(new SyncResult() { IS_OK = "Y", ShippingOrderId = shippingOrderId });
            // Each wave id is added only once.
            if (!string.IsNullOrEmpty(shippingProc.Order.WAVE_ID) && !waveIds.Contains(shippingProc.Order.WAVE_ID))
            {
                waveIds.Add(shippingProc.Order.WAVE_ID);
            }

            return new SyncResult();
        }
    }
}
