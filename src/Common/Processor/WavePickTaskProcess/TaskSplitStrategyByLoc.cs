/*
 * Splits tasks by location: TaskSplitStrategyGroup gets each task's LOC as the grouping key.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using System;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    public class TaskSplitStrategyByLoc : TaskSplitStrategyGroup
    {
        public TaskSplitStrategyByLoc(IWmsWorkContext unity) : base(unity) { }
        protected override Func<WavePickTaskReturn, string> Group => n => n.LOC;
    }
}
