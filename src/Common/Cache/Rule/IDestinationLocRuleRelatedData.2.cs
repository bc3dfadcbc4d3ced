/*
 * Extends the rule-and-details cache for destination location rules with a detail lookup by guid
 * and with sort rows, either for all details or for one line id.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    /// <summary>
    /// 目的库位规则
    /// </summary>
    public interface IDestinationLocRuleRelatedData : IRuleRelatedData<destination_loc_rule, destination_loc_rule_detail>
    {
        destination_loc_rule_detail GetDetail(string guId);

        List<destination_loc_rule_sort> GetDetailSorts();

        List<destination_loc_rule_sort> GetDetailSorts(decimal lineId);
    }
}
