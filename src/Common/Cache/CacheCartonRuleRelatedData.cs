/*
 * Holds one carton rule and its detail rows for the id passed to Register, reading each from the
 * repository on first request. Both are kept until a different, null or empty id is registered.
 * The rule lookup only matches rows whose IS_ACTIVE is Y, so an inactive or missing rule makes Get
 * return null and query again on the next call.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheCartonRuleRelatedData : ICacheCartonRuleRelatedData
    {
        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheCartonRuleRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        string ruleId;
        carton_rule rule;
        List<carton_rule_detail> details;

        bool IsRegistered
        {
            get
            {
                return !string.IsNullOrEmpty(ruleId);
            }
        }

        public void Register(string ruleId)
        {
            if (string.IsNullOrEmpty(ruleId) || ruleId != this.ruleId)
            {
                this.ruleId = ruleId;
                Reset();
            }
        }

        private void Reset()
        {
            rule = null;
            details = null;
        }

        public carton_rule Get()
        {
            if (rule != null)
            {
                return rule;
            }

            if (IsRegistered)
            {
                rule = repo.Get<carton_rule>(x => (x.CARTON_RULE_ID == ruleId && x.IS_ACTIVE == "Y"), false);
            }

            return rule;
        }

        /// <summary>
        /// Returns null, not an empty list, when nothing is registered.
        /// </summary>
        public List<carton_rule_detail> GetDetails()
        {
            if (details != null)
            {
                return details;
            }

            if (IsRegistered)
            {
                details = repo.GetByQuery<carton_rule_detail>(n => n.CARTON_RULE_ID == ruleId, true, false);
            }

            return details;
        }
    }
}
