/*
 * Initialized with a rule detail, groups order ids into location converge assignment results.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Dimension
{
    public interface ILocConvergeAssignDimension
    {
        void Init(location_converge_rule_detail rule);

        List<AssignLocConvergeResult> Group(List<string> orderIds);
    }
}
