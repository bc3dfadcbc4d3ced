/*
 * Undoes what a wave pick task did to assembly orders. The constructor groups the task lines by
 * the order id each line carries and stores the result in processDataIds. Cancel and CancelTask
 * both read that list. Cancel reverses the allocation of each order's lines through
 * AssemblyService. CancelTask sets IS_GENERATED_TASK back to "N" on the matching
 * assembly_pick_detail rows, so those lines can have tasks generated again.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AsmDtc;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Filter;

namespace SCM.WMS7.Service.TaskPerformance.WavePickTask
{
	public class AssemblyOrderProcess : WavePickTaskRelatedOrderProcess
	{
		protected AssemblyService assemblyService;
		private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

	    /// <summary>The services its fields hold and the task lines' assembly orders (CancelWavePickTaskFactory makes it with the work context and the lines).</summary>
	    public AssemblyOrderProcess(Quantum.Framework.IWmsWorkContext unity, List<wave_pick_task_detail> details) : base(unity)
	    {
	        this.unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
	        assemblyService = unity.Resolve<AssemblyService>();
	        // The grouping is done once, here, so Cancel and CancelTask always work on the same
	        // order and line sets.
	        processDataIds = GenerateOrderIdInfos(details);
	    }

        public override void Cancel()
        {
            // With no task lines there is nothing to reverse, so the method returns before
            // touching the service.
            if (StringHelper.IsEmpty(processDataIds))
            {
                return;
            }
            foreach (var assemblyId in processDataIds)
            {
                // One CancelAllocate call is made per order, with that order's line ids and the
                // unitOfWorkWrap resolved in the constructor.
                assemblyService.CancelAllocate(assemblyId.OrderId, assemblyId.LineIds, unitOfWorkWrap);
            }
        }
        public override void CancelTask()
        {
            foreach (var assemblyId in processDataIds)
            {
                // Each order gets its own query, which matches rows with that ASSEMBLY_ID and any
                // of its LINE_IDs.
                var query = new QueryModel();
                query.Items.Add(new ConditionItem
                {
                    Field = "ASSEMBLY_ID",
                    Method = QueryMethod.Equal,
                    Value = assemblyId.OrderId
                });
                query.Items.Add(new ConditionItem
                {
                    Field = "LINE_ID",
                    Method = QueryMethod.In,
                    Value = assemblyId.LineIds
                });
                unitOfWorkWrap.BatchUpdate<Model.Models.assembly_pick_detail>(query, X => new Model.Models.assembly_pick_detail { IS_GENERATED_TASK = "N" });
            }
        }
        /// <summary>
        /// Lines (A, 1), (A, 2) and (B, 1) become [{A, [1, 2]}, {B, [1]}]. A null ORDER_LINE_ID
        /// turns into the type's default value, and duplicate lines are kept.
        /// </summary>
        private List<OrderIdInfo> GenerateOrderIdInfos(List<wave_pick_task_detail> details)
        {
            return details.Select(s => new { s.SHIPPING_ORDER_ID, s.ORDER_LINE_ID })
                .GroupBy(g => g.SHIPPING_ORDER_ID)
                .Select(s => new OrderIdInfo()
                {
                    OrderId = s.Key,
                    LineIds = s.Select(a => a.ORDER_LINE_ID.GetValueOrDefault()).ToList()
                }).ToList();
        }
    }
}
