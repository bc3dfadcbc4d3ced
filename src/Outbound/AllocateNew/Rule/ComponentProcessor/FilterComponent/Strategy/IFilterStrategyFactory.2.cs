/*
 * Declares a factory that maps an inv_filter_component to an IFilterStrategy from the inventory
 * filter strategy namespace.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.FilterStrategy;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Strategy
{
    public interface IFilterStrategyFactory
    {
        IFilterStrategy CreateStrategy(inv_filter_component component);
    }
}
