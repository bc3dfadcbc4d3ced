/*
 * Builds an IInvGroup from the inv_filter_component record it is given.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Group
{
    public interface IInvGroupFactory
    {
        IInvGroup CreateGroup(inv_filter_component compontent);
    }
}
