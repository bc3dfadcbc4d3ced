/*
 * Early-warning rule cache: Register takes the rule id, Get returns the rule, GetDetails and
 * GetNotices return its child rows, and GetDetail or GetNotice returns one row by guid.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheEarlyWarningRuleRelatedData
    {
        string RuleId { get; }
        void Register(string ruleId);
        early_warning_rule Get();
        early_warning_rule_detail GetDetail(string guid);
        early_warning_rule_notice GetNotice(string guid);
        List<early_warning_rule_detail> GetDetails();
        List<early_warning_rule_notice> GetNotices();
    }
}
