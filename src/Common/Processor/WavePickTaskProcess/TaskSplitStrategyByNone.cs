/*
 * Leaves tasks unsplit. Split returns a single bundle that wraps the given list itself, with no
 * container type, and does not use the rule or the pre-processor. Empty input still yields one
 * bundle.
 */
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    public class TaskSplitStrategyByNone : TaskSplitStrategyBase
    {
        public TaskSplitStrategyByNone(IWmsWorkContext unity) : base(unity)
        { }

        public override List<WavePickTaskInfo> Split(List<WavePickTaskReturn> details)
        {
            return new List<WavePickTaskInfo>
            {
                new WavePickTaskInfo{  details =  details }
            };
        }
    }
}
