/*
 * Turns a condition_component record into the IConditionMode that handles it.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode
{
    public interface IConditionModeFactory
    {
        IConditionMode CreateMode(condition_component component);
    }
}
