/*
 * Register takes a carton rule id; Get and GetDetails return that rule and its detail rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheCartonRuleRelatedData
    {
        void Register(string ruleId);

        carton_rule Get();

        List<carton_rule_detail> GetDetails();
    }
}
