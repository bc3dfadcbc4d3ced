/*
 * Declares a factory that creates an inventory sort strategy from one allocate component record.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.SortStrategy;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Sort
{
    public interface ISortStrategyFactory
    {
        ISortStrategy CreateStrategy(allocate_component component);
    }
}
