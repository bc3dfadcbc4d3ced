/*
 * Creates a location converge assignment strategy for a given rule detail.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Strategy
{
    public interface ILocConvergeAssignStrategyFactory
    {
        ILocConvergeAssignStrategy Create(location_converge_rule_detail rule);
    }
}
