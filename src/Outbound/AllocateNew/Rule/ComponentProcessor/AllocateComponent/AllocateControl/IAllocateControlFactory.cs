/*
 * Declares a factory that creates an allocation control from one allocate component record.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl
{
    public interface IAllocateControlFactory
    {
        IAllocateControl Create(allocate_component component);
    }
}
