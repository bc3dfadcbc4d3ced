/*
 * Declares a factory that creates an allocation strategy from one allocate component record.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateStrategy
{
    public interface IAllocateStrategyFactory
    {
        IAllocateStrategy CreateStrategy(allocate_component component);
    }
}
