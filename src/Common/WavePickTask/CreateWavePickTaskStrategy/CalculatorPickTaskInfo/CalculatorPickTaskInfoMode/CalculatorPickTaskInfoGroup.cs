/*
 * Wraps a list of pick calculation modes that run together as one group and checks that they agree
 * on the group-wide flags. The loop and sort-rule flags are taken from the first mode only after
 * confirming that every mode reports the same value. Init resets each mode before a run.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public class CalculatorPickTaskInfoGroup
    {
        /// <summary>
        /// The modes in their given order; Process hands out this same list.
        /// </summary>
        List<CalculatorPickTaskInfoModeAbstrator> groups;
        bool? isLoopGroup;
        bool? isGroupFollowInvSortRule;
        public CalculatorPickTaskInfoGroup(List<CalculatorPickTaskInfoModeAbstrator> groups)
        {
            this.groups = groups;
        }

        public bool IsLoopGroup
        {
            get
            {
                // Cached after the first read. An empty list also throws, because
                // Distinct().Count() is then 0, not 1.
                if (!this.isLoopGroup.HasValue)
                {
                    if (groups.Select(n => n.IsLoopGroup).Distinct().Count() != 1)
                        throw new ArgumentException($"{C.R("WavePickTask_CreateWavePickTaskStrategy_000027")}", nameof(groups));
                    this.isLoopGroup = groups.First().IsLoopGroup;
                }
                return this.isLoopGroup.Value;
            }
        }

        public bool IsLoopEnd
        {
            get
            {
                // Not cached, because a looping mode's end state changes between rounds, as when
                // the high-priority modes move on to their next location usage.
                if (groups.Select(n => n.IsLoopEnd).Distinct().Count() != 1)
                    throw new ArgumentException($"{C.R("WavePickTask_CreateWavePickTaskStrategy_000028")}", nameof(groups));
                return this.groups.First().IsLoopEnd;
            }
        }

        public virtual bool IsGroupFollowInvSortRule
        {
            get
            {
                // Cached like IsLoopGroup; mixed values across the modes throw ArgumentException.
                if (!this.isGroupFollowInvSortRule.HasValue)
                {
                    if (groups.Select(n => n.IsFollowInvSortRule).Distinct().Count() != 1)
                        throw new ArgumentException($"{C.R("WavePickTask_CreateWavePickTaskStrategy_000029")}", nameof(groups));
                    this.isGroupFollowInvSortRule = this.groups.First().IsFollowInvSortRule;
                }
                return this.isGroupFollowInvSortRule.Value;
            }
        }

        public List<CalculatorPickTaskInfoModeAbstrator> Process { get => groups; }

        public void Init()
        {
            // Reset clears each mode's per-run state, such as the high-priority usage list, so a
            // reused group starts over.
            foreach (var group in this.Process)
            {
                group.Reset();
            }
        }
    }
}
