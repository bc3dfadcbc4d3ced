/*
 * Register takes a tally rule id; Get and GetDetails return that rule and its detail rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheTallyRuleRelatedData
    {
        void Register(string ruleId);
        tally_rule Get();
        List<tally_rule_detail> GetDetails();
    }
}
