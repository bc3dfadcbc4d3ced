/*
 * Maps an inv_filter_component record to the IFilterMode that filters inventory for it.
 */
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode
{
    public interface IFilterModeFactory
    {
        IFilterMode CreateMode(inv_filter_component component);
    }
}
