/*
 * Init takes a rule detail, and Calculator takes one AssignLocConvergeResult, the item type
 * ILocConvergeAssignDimension.Group returns. The factory builds a strategy from a rule detail.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Strategy
{
    public interface ILocConvergeAssignStrategy
    {
        void Init(location_converge_rule_detail rule);
        void Calculator(AssignLocConvergeResult assign);
    }

    public interface ILocConvergeAssignStrategyFactory
    {
        ILocConvergeAssignStrategy Create(location_converge_rule_detail rule);
    }
}
