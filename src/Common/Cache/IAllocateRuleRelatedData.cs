/*
 * Per-rule cache: Register takes an allocation rule id, then Get, GetFlow and GetComponentCode
 * read that rule's data.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IAllocateRuleRelatedData
    {
        string RuleId { get; }
        void Register(string ruleId);
        allocate_rule Get();
        ComponentRelationDTO GetFlow();
        string GetComponentCode(string id);
    }
}
