/*
 * Declares a factory that creates an inventory grouper from one allocate component.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Group
{
    public interface IAllocateInvGroupFactory
    {
        IAllocateInvGroup Create(allocate_component component);
    }
}
