/*
 * Handles allocated pick lines for task generation, keyed on PICK_ID. FilterDetails drops lines
 * whose PICK_ID already appears in a wave_pick_task_detail row. SetCreateTasked sets
 * IS_GENERATED_TASK to "Y" on the matching shipping_pick_detail rows.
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
    public class ShippingOrderAllocatedDetailProcess : DetailProcessBase
    {
        public ShippingOrderAllocatedDetailProcess(IWmsWorkContext unity) : base(unity)
        {
        }

        public override List<WavePickTaskReturn> FilterDetails(List<WavePickTaskReturn> details)
        {
            var pickIds = details.Select(x => x.PICK_ID).ToList();
            // A single query loads the existing task lines for all of the PICK_IDs at once.
            List<string> existPickIds = unitOfWork.GetByQuery<wave_pick_task_detail>(x => pickIds.Contains(x.PICK_ID), null).Select(x => x.PICK_ID).ToList();
            // When nothing matches, the incoming list is returned as it is.
            if (existPickIds.Any())
            {
                details = details.Where(x => !existPickIds.Contains(x.PICK_ID)).ToList();
            }
            return details;
        }

        public override void SetCreateTasked(List<WavePickTaskReturn> details)
        {
            // Splits the PICK_IDs through BatchProcess with 1000 as the batch size, then issues
            // one IN update per batch until IsProcessEnd.
            var batchProcess = new BatchProcess<string>(details.Select(x => x.PICK_ID).ToList(), 1000);
            while (!batchProcess.IsProcessEnd)
            {
                var batchData = batchProcess.GetProcessData();
                var queryModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
                queryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "PICK_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                    Value = batchData
                });
                unitOfWork.BatchUpdate<shipping_pick_detail>(queryModel, x => new shipping_pick_detail
                {
                    IS_GENERATED_TASK = "Y"
                });
            }
        }
    }
}
