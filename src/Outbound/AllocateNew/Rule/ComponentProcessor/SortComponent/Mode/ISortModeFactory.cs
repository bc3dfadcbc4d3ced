/*
 * Maps an inv_sort_component record to the ISortMode that sorts inventory for it.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Mode
{
    public interface ISortModeFactory
    {
        ISortMode CreateSortMode(inv_sort_component component);
    }
}
