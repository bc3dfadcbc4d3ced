/*
 * Builds an ordered passage list for putaway and turns each passage into a location group provider
 * with a condition on LOCATION.PASSAGE. Init must run before enumeration. It clears the cached
 * rule passages, and CalcPassage then rotates passages 1..MaxPassage to start after the last
 * passage used, keeping only rule passages when a rule list exists. The task-limit strategy then
 * moves busy passages to the end, and a priority passage from the options goes to the front.
 * GetGroupRuleProviders emits one provider per passage in that final order.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.RuleManage;
using SCM.WMS7.DTO.Systems;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Linq;
using System.Collections.Generic;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    public class Putaway3DPassageLocGroup : PutawayLocGroupBase
    {
        List<int> passages;
        /// <summary>
        /// Filled on the first read of MaxPassage and kept for the life of this instance.
        /// </summary>
        int? maxPassage;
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

        private int GetLocMaxPassage()
        {
            SysCodeSetting sysCodeSetting = new SysCodeSetting(SysCodeSetting.LOC_GROUP_MODE, unity);
           
            var detail = sysCodeSetting.GetDetail(LocGroupMode.三维多巷道.ToString().TrimStart('_'));
            int maxPassage = 0;
            // SCD_UDF1 overrides the maximum only when it parses as an integer greater than 1;
            // otherwise the highest PASSAGE among locations that have one is used.
            if (detail != null && !string.IsNullOrEmpty(detail.SCD_UDF1) && int.TryParse(detail.SCD_UDF1, out maxPassage) && maxPassage > 1)
            {
                return maxPassage;
            }
            return Convert.ToInt32(repo.GetQueryableByQuery<location>(n => n.PASSAGE != null).Max(n => n.PASSAGE));
        }

        public Putaway3DPassageLocGroup(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override PutawayLocGroupProvider[] GetGroupRuleProviders()
        {
            // Needs Init to have run, since passages is null until CalcPassage creates it and
            // Select on null throws.
            return passages.Select(n => new PutawayLocGroupProvider()
            {
                RuleCondition = $" AND LOCATION.PASSAGE={n} ",
                GroupIdentify = ",|" + n
            }).ToArray();
        }

        public override void Init()
        {
            // Clearing the cache makes RulePassages re-read the current options during this Init.
            this.rulePassages = null;
            CalcPassage();
            PassagesTaskLimitProcess();
            SetPriorityPassage();
        }

        private void CalcPassage()
        {
            passages = new List<int>();
            // With a maximum of 0 the list stays empty, so no providers are produced.
            if (MaxPassage == 0)
            {
                return;
            }

            var lastPassage = GetLastPassage();
            LogEx.LogInfo(string.Format("上一个上架任务上架巷道{0}", lastPassage));
            int currentPassage = 1;
            
            if (lastPassage != null)
            {
                // E.g. MaxPassage 5 and last passage 3 give 4,5,1,2,3; a last passage of 5 or
                // more, or none at all, starts at 1 and gives 1..5.
                int currentLastPassage = Convert.ToInt32(lastPassage.Value);
                if (currentLastPassage < MaxPassage)
                {
                    currentPassage = currentLastPassage + 1;
                }
            }
            for (int i = currentPassage; i <= MaxPassage; i++)
            {
                passages.Add(i);
            }
            for (int i = 1; i < currentPassage; i++)
            {
                passages.Add(i);
            }
            if (RulePassages != null)
            {
                // The filter keeps the rotated order; an empty rule list leaves no passages.
                passages = passages.Where(x => RulePassages.Contains(x)).ToList();
            }
        }



        private decimal? GetLastPassage()
        {
            var putawayPassage = GetPutawayPassage();
            return putawayPassage.GetLastPassage();
        }

        protected virtual IPutawayPassage GetPutawayPassage()
        {
            return new PutawayPassageFactory(unity).CreatePutawayPassage(ptOptions?.PutawayType);
        }
        private void PassagesTaskLimitProcess()
        {
            unity.Resolve<PassagesTaskLimitProcessStrategy>().Process(passages);
        }

        private void SetPriorityPassage()
        {
            if (ptOptions != null && ptOptions.PriorityPassage > 0)
            {
                // Remove does nothing when the priority passage is absent, so Insert can still add
                // it at the front even if it lies outside the rule or the range.
                passages.Remove(ptOptions.PriorityPassage);
                passages.Insert(0, ptOptions.PriorityPassage);
            }
        }


    }
}
