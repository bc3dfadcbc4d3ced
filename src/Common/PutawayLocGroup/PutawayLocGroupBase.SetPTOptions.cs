/*
 * Shared base for putaway location groups: it holds the work context, a repository, the options
 * given by SetPTOptions and a lazily computed list of rule passages. Subclasses supply Init and
 * the provider array, and enumeration walks that array. Callers therefore set the options, call
 * Init and then enumerate.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.RuleManage;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    public abstract class PutawayLocGroupBase : IPutawayLocGroup
    {
        protected Quantum.Framework.IWmsWorkContext unity;
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        protected PutawayOptions ptOptions;
        protected List<int> rulePassages;
        public PutawayLocGroupBase(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();

        }

        public void SetPTOptions(PutawayOptions options)
        {
            ptOptions = options;
        }

        /// <summary>
        /// Computed on first use and kept until a subclass resets the field; a null result is not
        /// cached, so it is recomputed on every read.
        /// </summary>
        protected List<int> RulePassages
        {
            get
            {
                if (this.rulePassages == null)
                {
                    this.rulePassages = GetRulePassages();
                }
                return rulePassages;
            }
        }

        private List<int> GetRulePassages()
        {
            List<decimal> passages = null;
            // An explicit priority passage list in the options wins over the rule's
            // comma-separated PASSAGE text.
            if (ptOptions?.PriorityPassageList != null && ptOptions.PriorityPassageList.Any())
            {
                passages = ptOptions.PriorityPassageList;
            }
            else if (!string.IsNullOrEmpty(ptOptions?.Rule?.PASSAGE))
            {
                passages = ptOptions.Rule.PASSAGE.Split(",").Select(x => x.ToDecimal()).ToList();
            }
            // PASSAGE_STATUS keeps passages whose STATUS is listed, intersected with any list
            // found above; with no earlier list, every passage with a matching status is taken.
            if (!string.IsNullOrEmpty(ptOptions?.Rule?.PASSAGE_STATUS))
            {
                var status = ptOptions.Rule.PASSAGE_STATUS.Split(",").ToList();
                var t = repo.GetQueryableByQuery<passage>(x => status.Contains(x.STATUS));
                if (passages != null)
                {
                    t = t.Where(x => passages.Contains(x.PASSAGE_ID));
                }
                passages = t.Select(x => x.PASSAGE_ID).ToList();
            }

            // Null means neither the options nor the rule name any passages, and subclasses treat
            // it as no restriction.
            return passages?.Select(x => x.ToIntNum()).ToList();
        }

        public abstract void Init();



        /// <summary>
        /// Being an iterator, it fetches the providers only when enumeration starts, so they
        /// reflect the state left by Init.
        /// </summary>
        public IEnumerator<PutawayLocGroupProvider> GetEnumerator()
        {
            foreach (var rule in GetGroupRuleProviders())
            {
                yield return rule;
            }
        }

        protected abstract PutawayLocGroupProvider[] GetGroupRuleProviders();

#pragma warning disable CS0108
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #pragma warning restore CS0108
    }
}
