/*
 * Caches the setting rows of the registered consumables match rule, ordered by LINE_ID, beside the
 * rule and detail rows that the base class handles. Reset drops the cached settings together with
 * the base data, so the next read queries again. The cache subclass adds nothing of its own.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    /// <summary>
    /// 耗材匹配规则
    /// </summary>
    public class ConsumablesMatchRuleRelatedData : RuleRelatedDataBase<consumables_match_rule, consumables_match_rule_detail>, IConsumablesMatchRuleRelatedData
    {
        public ConsumablesMatchRuleRelatedData(CrudRepositoryBase repo) : base(repo) { }

        protected override string RuleIdField => "CONSUMABLES_MATCH_RULE_ID";

        private List<consumables_match_rule_setting> settings;
        private consumables_match_rule rule;
        private List<consumables_match_rule_detail> ruleDetails;
        
        public List<consumables_match_rule_setting> GetSettings(System.Linq.Expressions.Expression<System.Func<consumables_match_rule_setting, bool>> settingFitler = null)
        {
            // The first load decides the contents: once the list is cached, later calls return the
            // same list whatever filter they pass, until Reset clears it.
            if (settings!=null)
            {
                return settings;
            }
            var query = aizu.GetQueryableByQuery<consumables_match_rule_setting>(w => w.CONSUMABLES_MATCH_RULE_ID == RuleId, false);
            if (settingFitler!=null)
            {
                // The filter narrows the rows matched by rule id before they are ordered.
                query = query.Where(settingFitler);
            }
            settings = query.OrderBy(n=>n.LINE_ID).ToList();
            return settings;
        }

        protected override void Reset()
        {
            base.Reset();
            settings = null;
        }
    }

    public class CacheConsumablesMatchRuleRelatedData : ConsumablesMatchRuleRelatedData
    {
        public CacheConsumablesMatchRuleRelatedData(CrudRepositoryBase repo) : base(repo)
        {

        }
    }
}
