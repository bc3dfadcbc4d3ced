/*
 * Declares cached data for one allocate rule. Get and GetFlow take no id, so they read the rule
 * chosen by Register. GetComponentCode looks up a code by a given id.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IAllocateRuleRelatedData
    {
        /// <summary>
        /// 规则ID
        /// </summary>
        string RuleId { get; }

        /// <summary>
        /// 初始化操作
        /// </summary>
        /// <param name="ruleId"></param>
        void Register(string ruleId);

        allocate_rule Get();

        ComponentRelationDTO GetFlow();

        string GetComponentCode(string id);
    }
}
