using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 中转规则缓存，同时也是一个IO代理
    /// </summary>
    public class CacheRotationRuleRelatedData : ICacheRotationRuleRelatedData
    {
        /// <summary>
        /// 中转规则id
        /// </summary>
        public string RuleId { get; private set; }

        /// <summary>
        /// 是否已经被注册
        /// </summary>
        private bool IsRegistered => !string.IsNullOrEmpty(RuleId);

        /// <summary>
        /// 被注册
        /// </summary>
        /// <param name="ruleId"></param>
        public void Register(string ruleId)
        {
            //如果没有赋值或者破坏了原来的值，则重置
            if (string.IsNullOrEmpty(ruleId) || ruleId != RuleId)
            {
                // Assigning before Reset keeps Get from reusing a rule loaded for the previous id.
                RuleId = ruleId;
                Reset();
            }
        }

        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            rule = null;
        }

        /// <summary>
        /// 仓储对象
        /// </summary>
        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheRotationRuleRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        private rotation_rule rule;
        /// <summary>
        /// 获取中转规则
        /// </summary>
        /// <returns></returns>
        public rotation_rule Get()
        {
            // Only a non-null rule is cached; when no rotation_rule matches, every call queries
            // again, and an unregistered instance returns null without using repo.
            if (rule != null) return rule;
            if (IsRegistered)
                rule = repo.Get<rotation_rule>(x => x.ROTATION_RULE_ID == RuleId, false);
            return rule;
        }
    }
}
