/*
 * Declares a factory that builds an ISortMode for one inv_sort_component.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Mode
{
    public interface ISortModeFactory
    {
        ISortMode CreateSortMode(inv_sort_component component);
    }
}
