/*
 * Declares a factory that builds an IInvGroup for one inv_filter_component.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Group
{
    public interface IInvGroupFactory
    {
        IInvGroup CreateGroup(inv_filter_component compontent);
    }
}
