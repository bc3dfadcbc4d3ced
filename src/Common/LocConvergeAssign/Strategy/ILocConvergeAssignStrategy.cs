/*
 * Strategy initialized from a rule detail that works on one location converge assignment result.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Strategy
{
    public interface ILocConvergeAssignStrategy
    {
        void Init(location_converge_rule_detail rule);

        void Calculator(AssignLocConvergeResult assign);
    }
}
