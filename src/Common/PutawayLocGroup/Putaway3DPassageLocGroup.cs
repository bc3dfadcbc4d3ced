/*
 * Produces one location group per passage, in round-robin order starting just after the last
 * passage used, so successive putaways spread across passages. Init clears the cached rule
 * passages, builds the order, runs task-limit processing and finally moves any priority passage to
 * the front. Init must run before enumeration, because GetGroupRuleProviders reads the passage
 * list Init builds.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using System;
    using Quantum.Framework;
    using Quantum.Framework.Core;
    using Quantum.Framework.Infrastructure;
    using Quantum.FrameWorkCore.Log;
    using StringExtension;

    /// <summary>
    /// 上架规则的3D组策略
    /// </summary>
    public partial class Putaway3DPassageLocGroup : PutawayLocGroupBase
    {
        private List<int> passages;
        private int? maxPassage;

        /// <summary>
        /// Computed on first use and then cached for the instance's lifetime, so later Init calls
        /// reuse the first value.
        /// </summary>
        private int MaxPassage
        {
            get
            {
                if (!maxPassage.HasValue)
                {
                    maxPassage = GetLocMaxPassage();
                }
                return maxPassage.Value;
            } 
        }

        public Putaway3DPassageLocGroup(IWmsWorkContext unity)
            : base(unity)
        {
            
        }

        protected override PutawayLocGroupProvider[] GetGroupRuleProviders()
        {
            // Each passage becomes an SQL fragment plus an identifier, e.g. passage 4 gives " AND
            // LOCATION.PASSAGE=4 " and ",|4".
            return passages.Select(n => new PutawayLocGroupProvider()
                                            {
                                                RuleCondition = $" AND LOCATION.PASSAGE={n} ",
                                                GroupIdentify = ",|" + n
                                            }).ToArray();
        }

        public override void Init()
        {
            rulePassages = null;
            this.CalcPassage();
            this.PassagesTaskLimitProcess();
            this.SetPriorityPassage();
        }

        /// <summary>
        /// Example with MaxPassage 5 and last passage 3: start is 4, giving 4, 5, 1, 2, 3. If there
        /// is no last passage, or it is 5 or more, start stays 1, giving 1 to 5. Rule passages then
        /// filter this list while keeping its order.
        /// </summary>
        private void CalcPassage()
        {
            passages = new List<int>();
            // With no passages the list stays empty and no groups are produced.
            if (this.MaxPassage == 0)
            {
                return;
            }
            var lastPassage = this.GetLastPassage();
            LogEx.LogInfo($"上一个上架任务上架巷道{lastPassage}");
            int start = 1;
            if (lastPassage.HasValue)
            {
                int lpValue = Convert.ToInt32(lastPassage.Value);
                if (lpValue < MaxPassage)
                {
                    start = lpValue + 1;
                }
            }
            for (int i = start; i <= MaxPassage; i++)
            {
                passages.Add(i);
            }
            for (int i = 1; i < start; i++)
            {
                passages.Add(i);
            }
            if (RulePassages != null)
            {
                passages = passages.Where(x => RulePassages.Contains(x)).ToList();
            }
            
        }

        private decimal? GetLastPassage()
        {
            return GetPutawayPassage().GetLastPassage();
        }

        /// <summary>
        /// Virtual so a subclass can attach extra conditions to the reader before it is used.
        /// </summary>
        protected virtual IPutawayPassage GetPutawayPassage()
        {
            PutawayPassageFactory factory = new PutawayPassageFactory(this.unity);
            return factory.CreatePutawayPassage(this.ptOptions?.PutawayType);
        }

        /// <summary>
        /// Remove then Insert puts the priority passage first. This happens even if it was not in
        /// the list, including when the rule filter removed it.
        /// </summary>
        private void SetPriorityPassage()
        {
            if (ptOptions != null)
            {
                if (ptOptions.PriorityPassage > 0)
                {
                    passages.Remove(ptOptions.PriorityPassage);
                    passages.Insert(0, ptOptions.PriorityPassage);
                }
            }
        }
    }
}
