/*
 * Handles the pick lines of assembly orders during pick-task generation. FilterDetails drops lines
 * whose pick id already has a wave pick task detail, and SetCreateTasked marks the assembly pick
 * details of the given lines as having a generated task.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.BaseProcessor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    /// <summary>
    /// 分配已作业组装任务出库明细
    /// </summary>
    public class AssemblyOrderAllocatedDetailProcess : DetailProcessBase
    {
        public AssemblyOrderAllocatedDetailProcess(IWmsWorkContext unity) : base(unity)
        {
        }

        public override List<WavePickTaskReturn> FilterDetails(List<WavePickTaskReturn> details)
        {
            var pickIds = details.Select(x => x.PICK_ID).ToList();
            // One query fetches every existing task detail whose PICK_ID is among the incoming
            // ones; e.g. incoming P1, P2, P3 with P2 already tasked leaves P1 and P3.
            var existPickIds = unitOfWork.GetByQuery<wave_pick_task_detail>(x => pickIds.Contains(x.PICK_ID)).Select(x => x.PICK_ID).ToList();
            if (existPickIds.Any())
            {
                details = details.Where(x => !existPickIds.Contains(x.PICK_ID)).ToList();
            }

            return details;
        }

        public override void SetCreateTasked(List<WavePickTaskReturn> details)
        {
            // Pick ids go out in chunks of 1000, so each IN condition holds at most 1000 values;
            // the loop runs until the batch helper reports that every id has been handed out.
            var process = new BatchProcess<string>(details.Select(x => x.PICK_ID).ToList(), 1000);
            while (!process.IsProcessEnd)
            {
                var pickIds = process.GetProcessData();
                var condition = new QueryModel();
                condition.Items.Add(new ConditionItem()
                {
                    Field = "ASSEMBLY_PICK_ID",
                    Method = QueryMethod.In,
                    Value = pickIds,
                });
                unitOfWork.BatchUpdate<assembly_pick_detail>(condition, x => new assembly_pick_detail
                {
                    IS_GENERATED_TASK = ConstYesOrNo.Yes
                });
            }
        }
    }
}
