/*
 * Extends the rule-data contract for destination location rules with a GetDetail lookup by guId
 * and two GetDetailSorts overloads, one unfiltered and one taking a decimal lineId.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    public interface IDestinationLocRuleRelatedData : IRuleRelatedData<destination_loc_rule, destination_loc_rule_detail>
    {
        destination_loc_rule_detail GetDetail(string guId);
        List<destination_loc_rule_sort> GetDetailSorts();
        List<destination_loc_rule_sort> GetDetailSorts(decimal lineId);
    }
}
