/*
 * Adds to the rule-and-details cache for consumables match rules a settings lookup that takes an
 * optional filter expression on setting rows.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    public interface IConsumablesMatchRuleRelatedData : IRuleRelatedData<consumables_match_rule, consumables_match_rule_detail>
    {
        List<consumables_match_rule_setting> GetSettings(Expression<Func<consumables_match_rule_setting, bool>> settingFitler = null);
    }
}
