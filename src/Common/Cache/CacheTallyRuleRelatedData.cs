/*
 * Caches one tally rule and its detail rows for the registered rule id, loading each lazily
 * through the repository on first request. Register stores the current id and drops both cached
 * values when the id changes, so the next Get and GetDetails calls query for the new rule.
 * Registering the same id again keeps the cache.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 理货规则数据
    /// </summary>
    public class CacheTallyRuleRelatedData : ICacheTallyRuleRelatedData
    {
        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheTallyRuleRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        private string ruleId;
        private tally_rule rule;
        private List<tally_rule_detail> details;
        /// <summary>
        /// 是否已经初始化
        /// </summary>
        private bool IsRegistered { get { return !string.IsNullOrEmpty(ruleId); } }

        /// <summary>
        /// 提前注册数据
        /// </summary>
        /// <param name="ruleId"></param>
        public void Register(string ruleId)
        {
            // A null or empty id always resets and leaves the object unregistered, so Get and
            // GetDetails then return null without querying.
            if (string.IsNullOrEmpty(ruleId) || ruleId != this.ruleId)
            {
                this.ruleId = ruleId;
                Reset();
            }
        }

        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            rule = null;
            details = null;
        }

        /// <summary>
        /// 获取理货规则
        /// </summary>
        /// <returns></returns>
        public tally_rule Get()
        {
            if (rule != null)
                return rule;
            // When no active rule matches, rule stays null and the next call queries again.
            if (IsRegistered)
            {
                rule = repo.Get<tally_rule>(x => x.TALLY_RULES_ID == ruleId && x.IS_ACTIVE == "Y");
            }
            return rule;
        }

        /// <summary>
        /// 获取理货规则明细
        /// </summary>
        /// <returns></returns>
        public List<tally_rule_detail> GetDetails()
        {
            if (details != null)
                return details;
            if (IsRegistered)
            {
                // Unlike the rule itself, the detail rows are not filtered by IS_ACTIVE.
                details = repo.GetByQuery<tally_rule_detail>(n => n.TALLY_RULES_ID == ruleId);
            }
            return details;
        }

    }
}
