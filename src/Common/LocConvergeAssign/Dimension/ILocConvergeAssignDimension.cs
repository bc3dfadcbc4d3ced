/*
 * Init takes a converge rule detail, and Group turns order id strings into AssignLocConvergeResult
 * items. The factory creates a dimension from a rule detail.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Dimension
{
    public interface ILocConvergeAssignDimension
    {
        void Init(location_converge_rule_detail rule);
        List<AssignLocConvergeResult> Group(List<string> orderIds);
    }
    
    public interface ILocConvergeAssignDimensionFactory
    {
        ILocConvergeAssignDimension Create(location_converge_rule_detail rule);
    }
}
