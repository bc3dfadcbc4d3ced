/*
 * Holds state shared by the location-group strategies: the work context, the repository, the
 * putaway options and the lazily resolved rule passages. Enumerating a group calls the subclass's
 * GetGroupRuleProviders again each time. SetPTOptions should be called before Init and
 * enumeration, since the rule passages are read from those options.
 */
using System.Collections;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using System.Collections.Generic;
    using System.Data;
    using Quantum.Framework;
    using System.Linq;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using SCM.WMS7.Model.Models;
    using StringExtension;

    public abstract partial class PutawayLocGroupBase : IPutawayLocGroup
    {
        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repo;

        protected PutawayOptions ptOptions;

        /// <summary>
        /// Null means no passage restriction and an empty list means no passage is allowed. The
        /// value is cached until Init sets it back to null.
        /// </summary>
        protected List<int> rulePassages;

        public abstract void Init();

        protected abstract PutawayLocGroupProvider[] GetGroupRuleProviders();

        public void SetPTOptions(PutawayOptions options)
        {
            this.ptOptions = options;
        }
        
        protected List<int> RulePassages
        {
            get
            {
                if (rulePassages == null)
                {
                    rulePassages = GetRulePassages();
                }
                return rulePassages;
            }
        }

        /// <summary>
        /// An explicit PriorityPassageList wins over the rule's PASSAGE text, e.g. "1,3" gives 1
        /// and 3. If PASSAGE_STATUS is set, the result is narrowed to passages with one of those
        /// statuses, or, with no list, becomes every passage having such a status.
        /// </summary>
        private List<int> GetRulePassages()
        {
            List<decimal> passages = null;
            if (ptOptions?.PriorityPassageList != null && ptOptions?.PriorityPassageList.Count() > 0)
            {
                passages = ptOptions.PriorityPassageList;
            }
            else if (!string.IsNullOrEmpty(ptOptions?.Rule?.PASSAGE))
            {
                passages = ptOptions.Rule.PASSAGE.Split(",").Select(x=> x.ToDecimal()).ToList();
            }

            if (!string.IsNullOrEmpty(ptOptions?.Rule?.PASSAGE_STATUS))
            {
                var status = ptOptions.Rule.PASSAGE_STATUS.Split(",").ToList();
                var query = repo.GetQueryableByQuery<passage>(x => status.Contains(x.STATUS));
                if (passages != null)
                {
                    query = query.Where(x => passages.Contains(x.PASSAGE_ID));
                }
                passages = query.Select(x => x.PASSAGE_ID).ToList();
            }

            // Decimal ids are converted to int. Null is passed through as "no restriction".
            return passages?.Select(x => x.ToIntNum()).ToList();
        }

        #region 相关接口实现
        /// <summary>
        /// Lazy iterator, so providers are only built once enumeration starts.
        /// </summary>
        public IEnumerator<PutawayLocGroupProvider> GetEnumerator()
        {
            foreach (var item in this.GetGroupRuleProviders())
                yield return item;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion
    }
}
