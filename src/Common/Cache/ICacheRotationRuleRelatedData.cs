/*
 * Register takes a rotation rule id, and Get returns that rotation rule.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheRotationRuleRelatedData
    {
        string RuleId { get; }

        void Register(string ruleId);

        rotation_rule Get();
    }
}
