/*
 * Declares a factory that builds an IFilterMode for one inv_filter_component.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode
{
    public interface IFilterModeFactory
    {
        IFilterMode CreateMode(inv_filter_component component);
    }
}
