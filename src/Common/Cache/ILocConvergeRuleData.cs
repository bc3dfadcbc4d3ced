/*
 * Location converge rule cache on the generic rule-and-detail contract; it adds order and customer
 * constraint lookups that take a detail row, not a line id.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocConvergeRuleData
        :IRuleRelatedData<location_converge_rule,location_converge_rule_detail>
    {
        List<constraints_detail> GetDetailOrderConstraints(location_converge_rule_detail detail);
        List<constraints_detail> GetDetaiCustomerConstraints(location_converge_rule_detail detail);
    }
}
