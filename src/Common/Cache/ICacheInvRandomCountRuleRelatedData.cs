/*
 * Register takes a random count rule id; Get returns that rule.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheInvRandomCountRuleRelatedData
    {
        void Register(string ruleId);

        inv_random_count_rule Get();
    }
}
