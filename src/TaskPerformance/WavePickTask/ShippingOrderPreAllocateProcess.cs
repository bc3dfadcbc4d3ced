/*
 * Undoes the shipping-order pre-allocation behind wave pick task lines. The constructor groups the
 * lines by shipping order and collects each order's PREALLOCATE_IDs. Cancel prepares the
 * PreAllocationProcessor once, with the generated-task check turned off. For each order it then
 * registers the order in relatedData, passes the matching pre-allocate details to the processor
 * and cancels. CancelTask sets IS_GENERATED_TASK to "N" on all collected pre-allocate rows with a
 * single batch update.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.CustomerLocConverge;
using SCM.WMS7.Service.RulesFlow;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.TaskPerformance.WavePickTask
{
    public class ShippingOrderPreAllocateProcess : WavePickTaskRelatedOrderProcess
	{
        protected PreAllocationProcessor preAllocationProcessor;

        public ShippingOrderPreAllocateProcess(Quantum.Framework.IWmsWorkContext unity, List<wave_pick_task_detail> details) : base(unity)
        {
            preAllocationProcessor = unity.Resolve<PreAllocationProcessor>();
            processDataIds = GenerateOrderIdInfos(details);
        }

        public override void Cancel()
        {
            if (StringHelper.IsEmpty(processDataIds))
            {
                return;
            }

            preAllocationProcessor.Prepare(new ShippingOrderOptions
            {
                IsCheckIsGeneratedWavePickTask = false
            });
            // Prepare and this flag are set once, before the loop. The same processor instance
            // then handles every order.
            preAllocationProcessor.IsUsedNewUpdateOrder = true;
            foreach (var orderIdInfo in processDataIds)
            {
                // Register has to run before SetRelatedData and GetPreAllocateDetails, so the
                // processor and the detail filter see the current order.
                relatedData.Register(orderIdInfo.OrderId);
                preAllocationProcessor.SetRelatedData(relatedData);
                // Only the details whose PREALLOCATE_ID came from this order's task lines are
                // passed on, not the order's other pre-allocations.
                var processData = relatedData.GetPreAllocateDetails(w => orderIdInfo.GuIds.Contains(w.PREALLOCATE_ID));
                preAllocationProcessor.SetShippingPreallocateDetail(processData);
                preAllocationProcessor.Cancel(orderIdInfo.OrderId);
            }
        }

        public override void CancelTask()
        {
            if (StringHelper.IsEmpty(processDataIds))
            {
                return;
            }
            // The ids are flattened across orders. For example, {A, [p1, p2]} and {B, [p3]} become
            // [p1, p2, p3] in one In condition.
            var preAllocateIds = processDataIds.SelectMany(s => s.GuIds).ToList();
            var query = new QueryModel();
            query.Items.Add(new ConditionItem
            {
                Field = "PREALLOCATE_ID",
                Method = QueryMethod.In,
                Value = preAllocateIds
            });
            unitOfWorkWrap.BatchUpdate<shipping_preallocate_detail>(query, n => new shipping_preallocate_detail { IS_GENERATED_TASK = "N" });
        }

        /// <summary>
        /// Lines (A, p1), (A, p2) and (B, p3) become [{A, [p1, p2]}, {B, [p3]}]. Duplicate
        /// PREALLOCATE_IDs are kept.
        /// </summary>
        private List<OrderIdInfo> GenerateOrderIdInfos(List<wave_pick_task_detail> details) {
            return details.Select(s => new { s.SHIPPING_ORDER_ID, s.PREALLOCATE_ID })
                .GroupBy(g => g.SHIPPING_ORDER_ID)
                .Select(s => new OrderIdInfo()
                {
                    OrderId = s.Key,
                    GuIds = s.Select(a => a.PREALLOCATE_ID).ToList()
                }).ToList();
        }
    }
}
