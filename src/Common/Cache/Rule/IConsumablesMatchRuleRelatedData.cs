/*
 * Extends the rule-data contract for consumables match rules and details with GetSettings, whose
 * expression filter is optional and defaults to null.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    public interface IConsumablesMatchRuleRelatedData : IRuleRelatedData<consumables_match_rule, consumables_match_rule_detail>
    {
        List<consumables_match_rule_setting> GetSettings(Expression<Func<consumables_match_rule_setting, bool>> settingFitler = null);
    }
}
