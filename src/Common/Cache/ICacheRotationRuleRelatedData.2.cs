/*
 * Declares a rotation_rule cache that is registered by rule id and exposes both that id and the
 * record.
 */
using SCM.WMS7.DTO.Other;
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
