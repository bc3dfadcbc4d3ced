/*
 * Declares a factory that maps an inv_sort_component to an ISortStrategy from the inventory sort
 * strategy namespace.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.SortStrategy;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Strategy
{
    public interface ISortStrategyFactory
    {
        ISortStrategy CreateStrategy(inv_sort_component component);
    }
}
