/*
 * Caches one random count rule by ID, loading it lazily and only when it is active ('Y'); Register
 * decides when the cached rule is dropped.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.DataBaseContext;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheInvRandomCountRuleRelatedData : ICacheInvRandomCountRuleRelatedData
    {
        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheInvRandomCountRuleRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        #region sync

        private string ruleId;

        private bool IsRegistered
        {
            get
            {
                return !string.IsNullOrEmpty(ruleId);
            }
        }

        public void Register(string ruleId)
        {
            // Re-registering the same ID keeps the cached rule; a new ID, or a null or empty one,
            // replaces the ID and clears the rule.
            if (string.IsNullOrEmpty(ruleId) || ruleId != this.ruleId)
            {
                this.ruleId = ruleId;
                Reset();
            }
        }

        private void Reset()
        {
            rule = null;
        }

        private inv_random_count_rule rule;
        /// <summary>
        /// Returns null when unregistered or when no active rule matches; a null result is not
        /// cached, so each call then queries again.
        /// </summary>
        public inv_random_count_rule Get()
        {
            if (rule != null)
            {
                return rule;
            }
            if (IsRegistered)
            {
                rule = repo.Get<inv_random_count_rule>(x => x.INV_RANDOM_COUNT_RULE_ID == ruleId && x.IS_ACTIVE == "Y");
            }

            return rule;
        }

        #endregion
    }
}
