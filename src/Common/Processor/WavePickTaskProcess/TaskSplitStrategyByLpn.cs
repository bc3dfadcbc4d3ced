/*
 * Splits tasks by LPN: TaskSplitStrategyGroup gets each task's LPN_ID as the grouping key.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using System;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    public class TaskSplitStrategyByLpn : TaskSplitStrategyGroup
    {
        public TaskSplitStrategyByLpn(IWmsWorkContext unity) : base(unity) { }

        protected override Func<WavePickTaskReturn, string> Group => n => n.LPN_ID;
    }
}
