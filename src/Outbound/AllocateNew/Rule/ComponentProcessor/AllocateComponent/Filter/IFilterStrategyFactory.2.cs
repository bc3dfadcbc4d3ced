/*
 * Declares a factory that creates an inventory filter strategy from one allocate component record.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.FilterStrategy;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Filter
{
    public interface IFilterStrategyFactory
    {
        IFilterStrategy CreateStrategy(allocate_component component);
    }
}
