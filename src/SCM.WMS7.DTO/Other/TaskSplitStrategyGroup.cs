using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    /// <summary>A split strategy that makes one task bundle per group key of the pick tasks (the key is the subclass's Group).</summary>
    public abstract class TaskSplitStrategyGroup : TaskSplitStrategyBase
    {
        protected TaskSplitStrategyGroup(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>The group key of a pick task.</summary>
        protected abstract Func<WavePickTaskReturn, string> Group { get; }

        public override List<WavePickTaskInfo> Split(List<WavePickTaskReturn> details)
        {
            preProcess?.Exceute(details);
            return details.GroupBy(Group).Select(g => new WavePickTaskInfo { details = g.ToList() }).ToList();
        }
    }
}
