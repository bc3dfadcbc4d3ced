/*
 * Handles preallocated lines for task generation, keyed on PREALLOCATE_ID. FilterDetails checks
 * the ids against shipping_preallocate_detail. SetCreateTasked sets IS_GENERATED_TASK to "Y" on
 * the matching shipping_preallocate_detail rows, in batches.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    /// <summary>
    /// 任务明细 数据处理
    /// </summary>
    public class ShippingOrderPreAllocateDetailProcess : DetailProcessBase
    {
        public ShippingOrderPreAllocateDetailProcess(IWmsWorkContext unity) : base(unity)
        {
        }

        public override List<WavePickTaskReturn> FilterDetails(List<WavePickTaskReturn> details)
        {
            var ids = details.Select(x => x.PREALLOCATE_ID).ToList();
            // A single query fetches every matching PREALLOCATE_ID for the whole line set.
            List<string> existIds = unitOfWork.GetByQuery<shipping_preallocate_detail>(x => ids.Contains(x.PREALLOCATE_ID), null).Select(x => x.PREALLOCATE_ID).ToList();
            // When no ids match, the incoming list is returned as it is.
            if (existIds.Any())
            {
                details = details.Where(x => !existIds.Contains(x.PREALLOCATE_ID)).ToList();
            }
            return details;
        }

        public override void SetCreateTasked(List<WavePickTaskReturn> details)
        {
            // Splits the PREALLOCATE_IDs through BatchProcess with 1000 as the batch size, then
            // loops until IsProcessEnd.
            var batchProcess = new BatchProcess<string>(details.Select(x => x.PREALLOCATE_ID).ToList(), 1000);
            while (!batchProcess.IsProcessEnd)
            {
                var batchData = batchProcess.GetProcessData();
                var queryModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
                queryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "PREALLOCATE_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                    Value = batchData
                });
                // Each batch is one update of the rows whose PREALLOCATE_ID is in that batch.
                unitOfWork.BatchUpdate<shipping_preallocate_detail>(queryModel, x => new shipping_preallocate_detail
                {
                    IS_GENERATED_TASK = "Y"
                });
            }
        }
    }
}
