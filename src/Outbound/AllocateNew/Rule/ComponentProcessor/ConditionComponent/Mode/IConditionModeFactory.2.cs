/*
 * Declares a factory that creates a condition mode from one condition component.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode
{
    public interface IConditionModeFactory
    {
        IConditionMode CreateMode(condition_component component);
    }
}
